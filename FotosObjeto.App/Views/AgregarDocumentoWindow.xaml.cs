/*
 * Dialog that binds its view model and closes itself, setting DialogResult, when the view model
 * raises SolicitudCierre.
 */
using FotosObjeto.App.ViewModels;
using System.Windows;

namespace FotosObjeto.App.Views;

public partial class AgregarDocumentoWindow : Window
{
    public AgregarDocumentoViewModel Vm { get; }

    public AgregarDocumentoWindow(AgregarDocumentoViewModel vm)
    {
        InitializeComponent();
        DataContext = Vm = vm;
        vm.SolicitudCierre += ok => { DialogResult = ok; Close(); };
    }
}

/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace FotosObjeto.App.Views;

public partial class DocumentosView : UserControl
{
    public DocumentosView()
    {
        InitializeComponent();
    }
}

/*
 * Help window that shows the assembly version in its footer, closes on Escape, and scrolls to a
 * section chosen by a button.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FotosObjeto.App.Views;

public partial class AyudaWindow : Window
{
    public AyudaWindow()
    {
        InitializeComponent();
        var v = Assembly.GetExecutingAssembly().GetName().Version;   // 2.4.0.0 -> "2.4.0"
        // If there is no version, only the app title is shown.
        PieVersion.Text = v is null
            ? "Fotos de Objetos"
            : $"Fotos de Objetos · versión {v.Major}.{v.Minor}.{v.Build}";
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void OnIrASeccion(object sender, RoutedEventArgs e)
    {
        // Each button stores the target element's name in Tag. An unknown name or a non-button
        // sender does nothing.
        if (sender is Button { Tag: string nombre }
            && FindName(nombre) is FrameworkElement destino)
        {
            destino.BringIntoView();
        }
    }
}

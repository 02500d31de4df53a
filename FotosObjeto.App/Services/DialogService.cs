/*
 * Puts the modal interactions the view models use behind IDialogService: file pickers, message
 * boxes, opening a file with the shell, and a custom add-document window. Each picker returns the
 * chosen path, or null on cancel, and the message boxes share one caption. PedirDocumento creates
 * its window through an injected factory and copies the fields of that window's view model into a
 * DocumentoCapturado.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using FotosObjeto.App.ViewModels;
using FotosObjeto.App.Views;

namespace FotosObjeto.App.Services;

public interface IDialogService
{
    string? SeleccionarImagen();
    string? SeleccionarArchivo(string filtro, string? titulo = null);
    string? GuardarComo(string nombreSugerido);
    void Aviso(string mensaje);
    void Error(string mensaje);
    bool Confirmar(string pregunta);
    void AbrirArchivoLocal(string ruta);
    DocumentoCapturado? PedirDocumento();
}

/// <summary>
/// Result of the add-document window: the file path, its description and optional comments.
/// </summary>
public sealed record DocumentoCapturado(string Ruta, string Descripcion, string? Comentarios);

public sealed class DialogService : IDialogService
{
    private const string Titulo = "Fotos de Objetos";
    /// <summary>
    /// Called on each PedirDocumento, so every request gets a new window, as a closed WPF window
    /// cannot be shown again.
    /// </summary>
    private readonly Func<AgregarDocumentoWindow> _agregarDocFactory;

    public DialogService(Func<AgregarDocumentoWindow> agregarDocFactory) => _agregarDocFactory = agregarDocFactory;

    public string? SeleccionarImagen()
    {
        var d = new OpenFileDialog { Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|Todos|*.*" };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? SeleccionarArchivo(string filtro, string? titulo = null)
    {
        var d = new OpenFileDialog { Filter = filtro };
        if (!string.IsNullOrWhiteSpace(titulo)) d.Title = titulo;
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public string? GuardarComo(string nombreSugerido)
    {
        var d = new SaveFileDialog { FileName = nombreSugerido, Filter = "Imagen|*.jpg;*.png;*.gif;*.bmp" };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public void Aviso(string mensaje) => MessageBox.Show(mensaje, Titulo, MessageBoxButton.OK, MessageBoxImage.Information);
    public void Error(string mensaje) => MessageBox.Show(mensaje, Titulo, MessageBoxButton.OK, MessageBoxImage.Error);
    public bool Confirmar(string pregunta) => MessageBox.Show(pregunta, Titulo, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// With UseShellExecute the OS opens the file in its associated application instead of trying
    /// to run it as a program.
    /// </summary>
    public void AbrirArchivoLocal(string ruta)
        => Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });

    public DocumentoCapturado? PedirDocumento()
    {
        var win = _agregarDocFactory();
        // The null-conditional leaves Owner null when there is no current Application.
        win.Owner = System.Windows.Application.Current?.MainWindow;
        // Cancelling, or confirming without a chosen file, both return null.
        if (win.ShowDialog() != true || win.Vm.RutaArchivo == null) return null;
        AgregarDocumentoViewModel vm = win.Vm;
        return new DocumentoCapturado(vm.RutaArchivo!, vm.Descripcion, vm.Comentarios);
    }
}

/*
 * Backs the dialog that attaches a file from disk. Examinar asks the dialog service for a path,
 * then fills the file name and, only when it is blank, the description. Guardar is enabled only
 * while both path and description are non-blank, and the two change hooks re-evaluate that.
 * Guardar and Cancelar raise SolicitudCierre with true or false so the view can close the dialog.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FotosObjeto.App.Services;

namespace FotosObjeto.App.ViewModels;

/// <summary>Diálogo «Agregar documento»: adjunta un PDF/Word/Excel desde el disco.</summary>
public sealed partial class AgregarDocumentoViewModel : ObservableObject
{
    private readonly IDialogService _dialogos;

    [ObservableProperty] private string? rutaArchivo;
    [ObservableProperty] private string nombreArchivo = "";
    [ObservableProperty] private string descripcion = "";
    [ObservableProperty] private string comentarios = "";

    /// <summary>true = guardar, false = cancelar (la vista cierra el diálogo).</summary>
    public event Action<bool>? SolicitudCierre;

    public AgregarDocumentoViewModel(IDialogService dialogos)
    {
        _dialogos = dialogos;
    }

    public bool PuedeGuardar => !string.IsNullOrWhiteSpace(RutaArchivo)
                                && !string.IsNullOrWhiteSpace(Descripcion);

    [RelayCommand]
    private void Examinar()
    {
        var ruta = _dialogos.SeleccionarArchivo(
            "Documentos|*.pdf;*.docx;*.doc;*.xlsx;*.xls;*.png;*.jpg;*.txt|Todos|*.*",
            "Elegir documento");
        if (ruta == null) return;
        RutaArchivo = ruta;
        NombreArchivo = Path.GetFileName(ruta);
        // The file name becomes the default description only when none was typed, so a user's own
        // text is never overwritten by a later browse.
        if (string.IsNullOrWhiteSpace(Descripcion)) Descripcion = Path.GetFileName(ruta);
    }

    [RelayCommand]
    private void Ver()
    {
        // Ver does nothing until a path has been chosen.
        if (string.IsNullOrWhiteSpace(RutaArchivo)) return;
        _dialogos.AbrirArchivoLocal(RutaArchivo);
    }

    [RelayCommand(CanExecute = nameof(PuedeGuardar))]
    private void Guardar() => SolicitudCierre?.Invoke(true);

    [RelayCommand]
    private void Cancelar() => SolicitudCierre?.Invoke(false);

    /// <summary>
    /// Without these notifications the Save button would keep the enabled state it had when the
    /// command was first queried.
    /// </summary>
    partial void OnRutaArchivoChanged(string? value) => GuardarCommand.NotifyCanExecuteChanged();
    partial void OnDescripcionChanged(string value) => GuardarCommand.NotifyCanExecuteChanged();
}

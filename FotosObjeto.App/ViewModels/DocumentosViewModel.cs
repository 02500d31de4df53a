/*
 * Shows and manages the documents attached to one record, identified by the launch arguments'
 * table and folio. DocumentoItemViewModel wraps each Documento with display text: badge, colour,
 * date and size. DocumentosViewModel loads the items from the repository. Changing the selection
 * starts a fire-and-forget preview or URL lookup against the blob store from the provider, and
 * each await checks the selection again. The add, download, open, print, copy-URL and delete
 * commands all reach the bytes through the same locator rule.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FotosObjeto.App.Services;
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Data;
using FotosObjeto.Core.Domain;

namespace FotosObjeto.App.ViewModels;

/// <summary>Item de la lista de documentos (binding-friendly).</summary>
public sealed class DocumentoItemViewModel
{
    // Meses en español (compartido estático, evita alocar un array por item)
    private static readonly string[] Mes = { "Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic" };

    public Documento Modelo { get; }
    public DocumentoItemViewModel(Documento modelo) => Modelo = modelo;

    public int Id => Modelo.Id;
    /// <summary>
    /// Tipo wins when it has text; otherwise the extension is used, so an empty Tipo with
    /// ExtNormalizada "pdf" shows "PDF".
    /// </summary>
    public string Badge => string.IsNullOrWhiteSpace(Modelo.Tipo) ? Modelo.ExtNormalizada.ToUpperInvariant() : Modelo.Tipo.ToUpperInvariant();
    public string Formato => Modelo.ExtNormalizada.ToUpperInvariant();
    public string Nombre => Modelo.Nombre;
    public string Autor => Modelo.Autor;
    public string Comentarios => Modelo.Comentarios;
    public string FechaTexto => FormatoFecha(Modelo.FechaAlta);
    /// <summary>
    /// Zero or negative sizes show nothing; N0 groups digits in the current culture, so 1234567
    /// becomes "1,234,567 bytes" in an English culture.
    /// </summary>
    public string TamanoTexto => Modelo.Tamano > 0 ? $"{Modelo.Tamano:N0} bytes" : "";

    /// <summary>
    /// The cases are lowercase literals matched against ExtNormalizada; any extension not listed
    /// gets the slate grey default.
    /// </summary>
    public string ColorBadge => Modelo.ExtNormalizada switch
    {
        "pdf" => "#E5484D",
        "doc" or "docx" => "#2563EB",
        "xls" or "xlsx" or "csv" => "#16A34A",
        "png" or "jpg" or "jpeg" or "gif" or "bmp" or "webp" => "#9333EA",
        "txt" => "#0891B2",
        _ => "#64748B",
    };

    /// <summary>
    /// Month runs 1–12, so Month - 1 indexes the 12-entry array; day 5 of month 3 gives "05 Mar"
    /// followed by the year.
    /// </summary>
    public static string FormatoFecha(DateTime d) => $"{d.Day:00} {Mes[d.Month - 1]} {d.Year}";
}

public sealed partial class DocumentosViewModel : ObservableObject
{
    private readonly IDocumentoRepository _repo;
    private readonly IAlmacenProvider _almacenProv;
    private readonly IDialogService _dialogos;
    private readonly LaunchArgs _launch;

    public ObservableCollection<DocumentoItemViewModel> Documentos { get; } = new();

    /// <summary>
    /// Setting this runs OnSeleccionadoChanged below, which drives the preview; the generated
    /// setter does nothing when the value is unchanged.
    /// </summary>
    [ObservableProperty] private DocumentoItemViewModel? seleccionado;
    [ObservableProperty] private Uri? previewUrl;
    [ObservableProperty] private string? urlDocumento;
    [ObservableProperty] private string mensajePreview = "Selecciona un documento.";
    /// <summary>
    /// SinDocumentos is notified too, so the empty-state text stays hidden while a load or an add
    /// is running.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SinDocumentos))] private bool cargando;
    [ObservableProperty] private bool estaActiva;

    public bool SinDocumentos => !Cargando && Documentos.Count == 0;

    public DocumentosViewModel(IDocumentoRepository repo, IAlmacenProvider almacen,
                               IDialogService dialogos, LaunchArgs launch)
    {
        _repo = repo;
        _almacenProv = almacen;
        _dialogos = dialogos;
        _launch = launch;
        // Count changes raise no notification for SinDocumentos on their own, so every add, remove
        // or clear re-evaluates it here.
        Documentos.CollectionChanged += (_, _) => OnPropertyChanged(nameof(SinDocumentos));
    }

    /// <summary>
    /// The store is requested again for every operation, always with the default token, so none of
    /// these calls can be cancelled.
    /// </summary>
    private Task<IAlmacenBlobs> AlmacenAsync(CancellationToken ct) => _almacenProv.ObtenerAsync(ct);

    /// <summary>Carga los documentos del objeto seleccionado.</summary>
    public async Task CargarAsync()
    {
        Cargando = true;
        try
        {
            // The list is emptied before the fetch, so it stays empty while the repository call
            // runs.
            Documentos.Clear();
            var lista = await _repo.TraeDocumentosAsync(_launch.Tabla, _launch.Folio);
            foreach (var d in lista) Documentos.Add(new DocumentoItemViewModel(d));
            // Selecting the first item starts its preview through OnSeleccionadoChanged; with no
            // items this is null, and the next line clears any message so only the empty state
            // shows.
            Seleccionado = Documentos.FirstOrDefault();
            if (Documentos.Count == 0) MensajePreview = "";
        }
        catch (Exception ex)
        {
            // A load failure is shown both in the preview area and in an error dialog.
            var msg = "No se pudieron cargar los documentos.\n" + ex.Message;
            MensajePreview = msg;
            _dialogos.Error(msg);
        }
        finally { Cargando = false; }
    }

    private async Task ResolverUrlAsync(DocumentoItemViewModel item)
    {
        try
        {
            var store = await AlmacenAsync(default);
            // A newer selection made during the await wins; if UrlPreview returns null,
            // UrlDocumento stays null and CopiarUrl does nothing.
            if (item != Seleccionado) return;
            UrlDocumento = store.UrlPreview(LocatorDe(item))?.ToString();
        }
        catch { UrlDocumento = null; }
    }

    private async Task MostrarPreviewAsync(DocumentoItemViewModel item)
    {
        try
        {
            var store = await AlmacenAsync(default);
            var locator = LocatorDe(item);
            var url = store.UrlPreview(locator);
            // A store that can give a URL is previewed directly; otherwise the bytes go to a temp
            // file that the preview loads. A selection made meanwhile wins over this one.
            if (item != Seleccionado) return;
            if (url != null)
            {
                PreviewUrl = url;
                UrlDocumento = url.ToString();
                MensajePreview = "";
                return;
            }
            var bytes = await store.DescargarAsync(locator);
            // The name depends only on Id and extension, so previewing the same document again
            // overwrites one file, for example doc_42.pdf in the temp folder.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"doc_{item.Id}.{item.Modelo.ExtNormalizada}");
            await System.IO.File.WriteAllBytesAsync(tmp, bytes);
            // Checked again because the download and the write were further awaits.
            if (item != Seleccionado) return;
            PreviewUrl = new Uri(tmp);
            MensajePreview = "";
        }
        catch (Exception ex)
        {
            // Preview failures go only to the preview area, not to a dialog.
            MensajePreview = "No se pudo mostrar la vista previa.\n" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task AgregarAsync()
    {
        var capturado = _dialogos.PedirDocumento();
        // A null result means the dialog was cancelled, and nothing is stored.
        if (capturado == null) return;
        Cargando = true;
        try
        {
            // Reading Length throws if the file is missing, before any row exists; the size is
            // later clamped, so a file above int.MaxValue bytes is stored as 2147483647.
            var info = new FileInfo(capturado.Ruta);
            // Extension keeps its case: ".PDF" gives "PDF". MimeDe lowercases it, but the key and
            // the stored extension keep it as typed.
            var ext = info.Extension.TrimStart('.');
            var etiqueta = FormatoDocumento.Etiqueta(ext);

            // Crear la fila maestro primero para obtener el Id.
            var nuevoId = await _repo.GuardaDocumentoAsync(_launch.Tabla, _launch.Folio,
                capturado.Descripcion, ext, etiqueta, _launch.Usuario.ToString(),
                capturado.Comentarios, (int)Math.Min(info.Length, int.MaxValue));

            try
            {
                // The key needs the new Id, which is why the row is written first; Id 42 with
                // "pdf" ends in "/42.pdf".
                var clave = $"{_launch.Tabla}/{_launch.Folio}/{nuevoId}.{ext}";
                var store = await AlmacenAsync(default);
                string locator;
                // The stream is disposed after the upload; what is saved is the locator the store
                // returns, not the key.
                await using (var fs = File.OpenRead(capturado.Ruta))
                    locator = await store.SubirAsync(fs, clave, MimeDe(ext), "documentos");
                await _repo.ActualizaUbicacionAsync(nuevoId, locator);
            }
            catch
            {
                // Si falla el storage, borrar el maestro para no dejar fila huérfana.
                try { await _repo.BorraDocumentoAsync(nuevoId); } catch { }
                // The rethrow sends the error to the outer dialog and skips the reload.
                throw;
            }
            // The reload selects the first item, which need not be the one just added.
            await CargarAsync();
        }
        catch (Exception ex)
        {
            _dialogos.Error("No se pudo agregar el documento:\n" + ex.Message);
        }
        finally { Cargando = false; }
    }

    // Locator para resolver el blob: UbicacionUrl o sintético sql:documentos:{id}.
    private static string LocatorDe(DocumentoItemViewModel item)
        => !string.IsNullOrWhiteSpace(item.Modelo.UbicacionUrl)
            ? item.Modelo.UbicacionUrl!
            : $"sql:documentos:{item.Id}";

    [RelayCommand]
    private async Task DescargarAsync()
    {
        // The selection is captured in a local, so a change during the awaits does not switch the
        // target.
        if (Seleccionado is not { } item) return;
        var destino = _dialogos.GuardarComo(item.Nombre);
        if (destino == null) return;
        try
        {
            var bytes = await ObtenerBytesAsync(item);
            await System.IO.File.WriteAllBytesAsync(destino, bytes);
        }
        catch (Exception ex) { _dialogos.Error("No se pudo descargar:\n" + ex.Message); }
    }

    [RelayCommand]
    private async Task AbrirAsync()
    {
        if (Seleccionado is not { } item) return;
        try
        {
            var bytes = await ObtenerBytesAsync(item);
            // The temp name comes from the document name plus the normalized extension: "Contrato
            // v2" with "pdf" gives "Contrato v2.pdf", and documents with the same name overwrite
            // each other's file.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(item.Nombre) + "." + item.Modelo.ExtNormalizada);
            await System.IO.File.WriteAllBytesAsync(tmp, bytes);
            // UseShellExecute hands the file to the application associated with its extension;
            // without it, .NET Core tries to run the file as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true });
        }
        catch (Exception ex) { _dialogos.Error("No se pudo abrir:\n" + ex.Message); }
    }

    [RelayCommand]
    private async Task ImprimirAsync()
    {
        if (Seleccionado is not { } item) return;
        try
        {
            var bytes = await ObtenerBytesAsync(item);
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileNameWithoutExtension(item.Nombre) + "." + item.Modelo.ExtNormalizada);
            await System.IO.File.WriteAllBytesAsync(tmp, bytes);
            // If no application registers a "print" verb for this extension, Process.Start throws
            // and the error dialog reports it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true, Verb = "print" });
        }
        catch (Exception ex) { _dialogos.Error("No se pudo imprimir:\n" + ex.Message); }
    }

    [RelayCommand]
    private void CopiarUrl()
    {
        // With no resolved URL, for example for a non-previewable document stored in SQL, the
        // command does nothing.
        if (string.IsNullOrWhiteSpace(UrlDocumento)) return;
        try { System.Windows.Clipboard.SetText(UrlDocumento); _dialogos.Aviso("URL copiada al portapapeles."); }
        catch (Exception ex) { _dialogos.Error("No se pudo copiar la URL:\n" + ex.Message); }
    }

    [RelayCommand]
    private async Task BorrarAsync()
    {
        if (Seleccionado is not { } item) return;
        if (!_dialogos.Confirmar($"¿Borrar el documento «{item.Nombre}»?")) return;
        try
        {
            var doc = item.Modelo;
            // The row is deleted first. If the blob delete fails, only an orphaned remote file
            // remains; a failure getting the store is reported even though the row is already
            // gone.
            await _repo.BorraDocumentoAsync(doc.Id);
            if (doc.EstaEnNube)
            {
                var store = await AlmacenAsync(default);
                try
                {
                    await store.BorrarAsync(doc.UbicacionUrl!);
                }
                catch { /* archivo remoto huérfano: tolerable */ }
            }
            await CargarAsync();
        }
        catch (Exception ex) { _dialogos.Error("No se pudo borrar:\n" + ex.Message); }
    }

    /// <summary>
    /// Shared by download, open and print, using the same locator rule as the preview.
    /// </summary>
    private async Task<byte[]> ObtenerBytesAsync(DocumentoItemViewModel item)
    {
        var store = await AlmacenAsync(default);
        return await store.DescargarAsync(LocatorDe(item));
    }

    /// <summary>
    /// Unlisted extensions, including webp, bmp and csv, which still get badge colours, upload as
    /// application/octet-stream.
    /// </summary>
    private static string MimeDe(string ext) => ext.ToLowerInvariant() switch
    {
        "pdf" => "application/pdf",
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        "gif" => "image/gif",
        "txt" => "text/plain",
        "doc" => "application/msword",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "xls" => "application/vnd.ms-excel",
        "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };

    partial void OnSeleccionadoChanged(DocumentoItemViewModel? value)
    {
        // Cleared first so the previous item's preview and URL are never shown for the new
        // selection.
        PreviewUrl = null;
        UrlDocumento = null;
        if (value == null) { MensajePreview = "Selecciona un documento."; return; }
        // Documents that cannot be previewed show only a message and, when EstaEnNube is set,
        // resolve a URL.
        if (!value.Modelo.EsPrevisualizable)
        {
            MensajePreview = "Vista previa no disponible para este tipo. Usa Abrir.";
            // Aún así resolvemos la URL para que "Copiar URL" esté disponible.
            if (value.Modelo.EstaEnNube) _ = ResolverUrlAsync(value);
            return;
        }
        // Also fire-and-forget; an older preview that finishes last sets nothing.
        _ = MostrarPreviewAsync(value);
    }
}

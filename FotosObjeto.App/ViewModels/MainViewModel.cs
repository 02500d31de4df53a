using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FotosObjeto.App.Printing;
using FotosObjeto.App.Services;
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Data;
using FotosObjeto.Core.Domain;
using FotosObjeto.Core.Imaging;
using Serilog;

namespace FotosObjeto.App.ViewModels;

/// <summary>ViewModel de la ventana principal: carga, selección y acciones sobre las fotos.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly IFotoRepository _repo;
    private readonly IImageService _imagenes;
    private readonly IAlmacenProvider _almacenProv;
    private readonly IDialogService _dialogos;
    private readonly LaunchArgs _launch;
    private readonly ILogger _log;
    private readonly IPrintService _impresion;

    // El sello de build visible (versión + commit). Se calcula una vez por proceso.
    private static readonly string _selloBuild = CalcularSelloBuild();

    // Prefijos genéricos del origen (ConsultaOrigen => Titulo) que se antepondrían a
    // "Imágenes": "Imágenes de las Organizaciones Estatales", "Imágenes de los Niños",
    // "Imágenes de la Oficina", "Imágenes del Programa", ... Se limpian para que el
    // encabezado quede solo con el nombre del registro. Se prueban más largos primero.
    private static readonly string[] _prefijosOrigen =
    {
        "Imágenes de las ",
        "Imágenes de los ",
        "Imágenes de la ",
        "Imágenes del ",
        "Imágenes de ",
        "Imágenes",
    };

    public ObservableCollection<FotoItemViewModel> Fotos { get; } = new();

    /// <summary>Documentos del registro (segunda pestaña de la app).</summary>
    public DocumentosViewModel DocumentosVm { get; }

    /// <summary>Nombre del registro; se obtiene con ConsultaOrigen. Es el encabezado principal.</summary>
    [ObservableProperty]
    private string _titulo = "";

    [ObservableProperty]
    private bool _cargando;

    [ObservableProperty]
    private FotoItemViewModel? _seleccionada;

    [ObservableProperty]
    private BitmapImage? _imagenDetalle;

    [ObservableProperty]
    private string _origenSeleccion = "";

    /// <summary>True cuando la pestaña activa es Documentos (vs Fotos); alterna la barra superior.</summary>
    [ObservableProperty]
    private bool _mostrandoDocumentos;

    public event Action? SolicitaConfiguracion;

    public MainViewModel(IFotoRepository repo, IImageService imagenes, IAlmacenProvider almacen,
        IDialogService dialogos, LaunchArgs launch, ILogger log, IPrintService impresion,
        DocumentosViewModel documentosVm)
    {
        _repo = repo;
        _imagenes = imagenes;
        _almacenProv = almacen;
        _dialogos = dialogos;
        _launch = launch;
        _log = log;
        _impresion = impresion;
        DocumentosVm = documentosVm;

        // ConteoTexto reads both collections, so any add, remove or clear in either one must
        // refresh the counter, whichever tab is active.
        Fotos.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ConteoTexto));
        // Documents are loaded lazily, so this handler is what updates the counter once the
        // deferred load fills the collection.
        DocumentosVm.Documentos.CollectionChanged += (_, _) => OnPropertyChanged(nameof(ConteoTexto));
    }

    partial void OnTituloChanged(string value)
    {
        OnPropertyChanged(nameof(TituloVentana));
        OnPropertyChanged(nameof(Encabezado));
    }

    partial void OnSeleccionadaChanged(FotoItemViewModel? value)
    {
        // Fire-and-forget. SeleccionarAsync catches its own exceptions, so nothing escapes the
        // setter. A null selection leaves the previous detail image and URL in place.
        if (value is not null)
            _ = SeleccionarAsync(value);
    }

    partial void OnMostrandoDocumentosChanged(bool value)
    {
        OnPropertyChanged(nameof(EtiquetaAccion));
        OnPropertyChanged(nameof(IconoAccion));
        OnPropertyChanged(nameof(ConteoTexto));
        // Tells the documents view model whether its tab is visible. This flag is set after the
        // change notifications above.
        DocumentosVm.EstaActiva = value;
    }

    [RelayCommand]
    private void AbrirConfiguracion() => SolicitaConfiguracion?.Invoke();

    [RelayCommand]
    private void VerFotos() => MostrandoDocumentos = false;

    [RelayCommand]
    private async Task VerDocumentos()
    {
        // Switch the tab first so the view changes before the possibly slow load. A record with
        // zero documents meets the Count == 0 test every time, so it is queried again on each
        // visit.
        MostrandoDocumentos = true;
        // La primera vez que se muestran los Documentos hay que cargarlos (carga diferida).
        if (DocumentosVm.Documentos.Count == 0)
            await DocumentosVm.CargarAsync();
    }

    /// <summary>
    /// The Menu* commands are the shared toolbar. Each one routes to the documents view model or to
    /// the photo command, depending on the active tab.
    /// </summary>
    [RelayCommand]
    private Task MenuAgregar() => MostrandoDocumentos ? DocumentosVm.AgregarCommand.ExecuteAsync(null) : Agregar();

    [RelayCommand]
    private Task MenuDescargar() => MostrandoDocumentos ? DocumentosVm.DescargarCommand.ExecuteAsync(null) : Descargar();

    [RelayCommand]
    private Task MenuImprimir()
    {
        if (MostrandoDocumentos)
            return DocumentosVm.ImprimirCommand.ExecuteAsync(null);
        // Printing a photo is synchronous, so a completed task is returned to keep the async
        // command signature.
        Imprimir();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task MenuAccion() => MostrandoDocumentos ? DocumentosVm.AbrirCommand.ExecuteAsync(null) : MarcarPrincipal();

    [RelayCommand]
    private Task MenuBorrar() => MostrandoDocumentos ? DocumentosVm.BorrarCommand.ExecuteAsync(null) : Borrar();

    public string Encabezado => string.IsNullOrWhiteSpace(Titulo) ? "Imágenes y Documentos" : Titulo;

    public string TituloVentana => string.IsNullOrWhiteSpace(Titulo)
        ? "Imágenes y Documentos"
        : $"Imágenes y Documentos · {Titulo}";

    /// <summary>Etiqueta indicando si se está viendo Fotos o Documentos.</summary>
    public string ConteoTexto => MostrandoDocumentos
        ? $"{DocumentosVm.Documentos.Count} documentos"
        : $"{Fotos.Count} imágenes";

    /// <summary>Etiqueta del menú según pestaña activa: Fotos = "Marcar Principal"; Documentos = "Abrir".</summary>
    public string EtiquetaAccion => MostrandoDocumentos ? "Abrir" : "Marcar Principal";

    /// <summary>Glifo del botón derecho según pestaña activa.</summary>
    public string IconoAccion => MostrandoDocumentos ? "\uE8E5" : "\uE734";

    /// <summary>
    /// SinFotos is computed and not raised by Fotos.CollectionChanged, so CargarAsync raises it by
    /// hand when Cargando changes.
    /// </summary>
    public bool SinFotos => !Cargando && Fotos.Count == 0;

    /// <summary>
    /// Copia la URL de la imagen que se visualiza en el detalle al portapapeles.
    /// </summary>
    [RelayCommand]
    private void CopiarUrlFoto()
    {
        if (string.IsNullOrWhiteSpace(UrlFoto))
            return;
        try
        {
            Clipboard.SetText(UrlFoto);
            _dialogos.Aviso("URL copiada al portapapeles.");
        }
        catch (Exception ex)
        {
            _dialogos.Error($"No se pudo copiar la URL:\n{ex.Message}");
        }
    }

    [ObservableProperty]
    private bool _puedeConfigurar;

    /// <summary>URL de la imagen mostrada en el detalle (solo internas); null si no aplica o aún no se resolvió.</summary>
    [ObservableProperty]
    private string? _urlFoto;

    /// <summary>Sello de build visible en la barra superior (calculado una vez por proceso).</summary>
    public string SelloBuild => _selloBuild;

    /// <summary>
    /// Compone el sello "v{SemVer} · build {sha}" desde la versión informacional del ensamblado
    /// ("{versión}+{sha}"); cae a Version si no hay metadata.
    /// </summary>
    private static string CalcularSelloBuild()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (string.IsNullOrWhiteSpace(info))
            {
                var version = asm.GetName().Version;
                return version is null ? "" : $"v{version.Major}.{version.Minor}.{version.Build}";
            }
            // The split is limited to two parts, so only the first '+' separates the version from
            // the build. For example, "2.1.0+a1b2c3" becomes "v2.1.0 · build a1b2c3", and "2.1.0"
            // alone becomes "v2.1.0".
            var partes = info.Split('+', 2);
            var semver = partes[0];
            var commit = partes.Length > 1 ? partes[1] : "";
            return string.IsNullOrEmpty(commit) ? $"v{semver}" : $"v{semver} · build {commit}";
        }
        catch { return ""; }
    }

    /// <summary>Quita del origen el primer prefijo genérico que coincida y recorta espacios.</summary>
    private static string LimpiaOrigen(string? s)
    {
        // A null origin becomes "", and the method then returns "".
        s = (s ?? "").Trim();
        // The first match wins, so the array order matters. If "Imágenes de " came before
        // "Imágenes de los ", then "Imágenes de los Niños" would become "los Niños" instead of
        // "Niños".
        foreach (var prefijo in _prefijosOrigen)
        {
            if (s.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                return s.Substring(prefijo.Length).Trim();
        }
        return s;
    }

    public async Task CargarAsync()
    {
        Cargando = true;
        OnPropertyChanged(nameof(SinFotos));
        try
        {
            var origen = await _repo.ConsultaOrigenAsync(_launch.Tabla, _launch.Folio);
            // The title is set before the photos are fetched, so the header shows even if the
            // photo query fails.
            Titulo = LimpiaOrigen(origen);          // Nombre del registro (encabezado)

            var modelos = await _repo.TraeFotosAsync(_launch.Tabla, _launch.Folio);
            // Every reload rebuilds the items from scratch. Selection and thumbnails from the
            // previous load are discarded.
            Fotos.Clear();
            foreach (var m in modelos)
                Fotos.Add(new FotoItemViewModel(m));
            // Setting the selection starts SeleccionarAsync without awaiting it. After any reload,
            // such as add, delete or mark main, the first photo is selected again. Because the
            // items are new instances, the change always fires.
            if (Fotos.Count > 0)
                Seleccionada = Fotos[0];
            _log.Information("Cargadas {N} fotos de {Tabla}/{Folio}", Fotos.Count, _launch.Tabla, _launch.Folio);

            // Miniaturas en el strip (pequeñas: reducen el pixel al decodificar, mucha menos RAM).
            await CargarThumbnailsAsync();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error al cargar fotos");
            _dialogos.Error($"No se pudieron cargar las imágenes.\n{ex.Message}");
        }
        finally
        {
            // Runs even when loading fails, so the "no photos" state can show.
            Cargando = false;
            OnPropertyChanged(nameof(SinFotos));
        }
    }

    private async Task SeleccionarAsync(FotoItemViewModel item)
    {
        try
        {
            OrigenSeleccion = item.Origen;
            // The URL is resolved before the bytes are fetched, so it stays set even if fetching
            // or decoding the image fails. A selection made meanwhile wins over this one.
            var url = await ResolverUrlMostradaAsync(item.Modelo);
            if (item != Seleccionada) return;
            UrlFoto = url;
            var bytes = await _imagenes.ObtenerImagenAsync(item.Modelo);
            // The size is taken from the bytes actually fetched for display.
            item.Tamano = bytes.Length;
            if (item != Seleccionada) return;
            ImagenDetalle = Decodificar(bytes);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error al mostrar la foto {Id}", item.Id);
            _dialogos.Error($"No se pudo mostrar la imagen.\n{ex.Message}");
        }
    }

    /// <summary>
    /// URL que muestra la imagen seleccionada para las internas (la vista previa del almacén
    /// o, si no la hay, el locator guardado); el resto regresa null (se oculta en el detalle).
    /// </summary>
    private async Task<string?> ResolverUrlMostradaAsync(Foto foto)
    {
        // Only internal photos that have a stored locator get a link. Every other photo returns
        // null, and the link is hidden.
        if (foto.Origen != OrigenImagen.ServidorSql || foto.UrlExterna is null)
            return null;
        try
        {
            var blobs = await _almacenProv.ObtenerAsync();
            // The store's preview URL is preferred. If it returns null, the stored locator is
            // shown as it stands.
            return blobs.UrlPreview(foto.UrlExterna)?.ToString() ?? foto.UrlExterna;
        }
        catch
        {
            // A failure to reach the store still yields the stored locator instead of an error.
            return foto.UrlExterna;
        }
    }

    [RelayCommand]
    private async Task Borrar()
    {
        if (Seleccionada is not { } foto)
            return;
        // Confirmación obligatoria antes de borrar.
        if (!_dialogos.Confirmar("¿Está seguro que desea borrar esta imagen?"))
            return;
        try
        {
            // The id is taken from the selection the command started with, before CargarAsync
            // replaces the items.
            await _repo.BorraFotoAsync(foto.Id);
            _log.Information("Foto {Id} borrada", foto.Id);
            await CargarAsync();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error al borrar la foto");
            _dialogos.Error($"No se pudo borrar la imagen.\n{ex.Message}");
        }
    }

    [RelayCommand]
    private async Task MarcarPrincipal()
    {
        if (Seleccionada is null)
            return;
        try
        {
            await _repo.MarcaPrincipalAsync(Seleccionada.Id);
            await CargarAsync();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error al marcar principal");
            _dialogos.Error($"No se pudo marcar la imagen.\n{ex.Message}");
        }
    }

    [RelayCommand]
    private async Task Descargar()
    {
        if (Seleccionada is not { } foto)
            return;
        // The suggested name is built from the id and the stored extension, for example
        // "foto_42.jpg".
        var destino = _dialogos.GuardarComo($"foto_{foto.Id}.{foto.Modelo.Extension}");
        // A cancelled dialog returns null and nothing is downloaded.
        if (destino is null)
            return;
        try
        {
            var bytes = await _imagenes.ObtenerImagenAsync(foto.Modelo);
            // The image is fetched again at download time instead of reusing the detail image, so
            // the file gets the original bytes rather than a re-encoded bitmap.
            await File.WriteAllBytesAsync(destino, bytes);
            _log.Information("Foto {Id} descargada a {Ruta}", foto.Id, destino);
            _dialogos.Aviso("Imagen descargada.");
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error al descargar la foto");
            _dialogos.Error($"No se pudo descargar la imagen.\n{ex.Message}");
        }
    }

    [RelayCommand]
    private async Task Agregar()
    {
        var ruta = _dialogos.SeleccionarImagen();
        if (ruta is null)
            return;
        await AgregarDesdeRutaAsync(ruta);
    }

    /// <summary>
    /// Agrega la imagen de la ruta recibida como parámetro del comando.
    /// </summary>
    [RelayCommand]
    private Task AgregarArchivo(string ruta) => AgregarDesdeRutaAsync(ruta);

    private async Task AgregarDesdeRutaAsync(string ruta)
    {
        try
        {
            // The extension is lowercased and has no dot. For example, "C:\a\Foto.JPG" gives
            // "jpg". A file with no extension gives "", which then maps to
            // application/octet-stream.
            var ext = Path.GetExtension(ruta).TrimStart('.').ToLowerInvariant();
            // GuardaFoto registra la foto con su extensión y devuelve el id recién insertado.
            var id = await _repo.GuardaFotoAsync("1", _launch.Tabla, _launch.Folio, ext);

            try
            {
                var blobs = await _almacenProv.ObtenerAsync();
                // Ruta lógica: {tabla}/{folio}/{id}.{ext}
                var clave = $"{_launch.Tabla}/{_launch.Folio}/{id}.{ext}";

                string locator;
                // The file stream is closed as soon as the upload finishes, before the database
                // update.
                await using (var fs = File.OpenRead(ruta))
                    locator = await blobs.SubirAsync(fs, clave, MimeImagen(ext), "imagenes");

                // Guarda el locator que devolvió el almacén.
                await _repo.ActualizaUrlFotoAsync(id, locator);
                _log.Information("Foto {Id} almacenada (locator {Locator})", id, locator);
            }
            catch
            {
                // Si falla el almacén, borrar el registro para no dejar una foto sin binario.
                try { await _repo.BorraFotoAsync(id); } catch { }
                throw;
            }
            await CargarAsync();
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error al agregar imagen");
            _dialogos.Error($"No se pudo agregar la imagen.\n{ex.Message}");
        }
    }

    [RelayCommand]
    private void Imprimir()
    {
        // The already decoded detail image is what gets printed, so it reflects the last selection
        // that loaded successfully.
        if (ImagenDetalle is null)
        {
            _dialogos.Aviso("No hay imagen seleccionada para imprimir.");
            return;
        }
        try
        {
            _impresion.Imprimir(ImagenDetalle);
            _log.Information("Impresión solicitada para la foto {Id}", Seleccionada?.Id);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Error al imprimir");
            _dialogos.Error($"No se pudo imprimir la imagen.\n{ex.Message}");
        }
    }

    /// <summary>
    /// Genera la miniatura de cada foto del strip, de una en una, después de cargar la
    /// lista. Si una foto falla se registra y se sigue con la siguiente.
    /// </summary>
    private async Task CargarThumbnailsAsync()
    {
        // A copy, because a reload started meanwhile (add, delete, mark main) clears Fotos.
        foreach (var item in Fotos.ToList())
        {
            try
            {
                var bytes = await _imagenes.ObtenerImagenAsync(item.Modelo);
                // If this fails, the item keeps its null thumbnail and the loop moves on to the
                // next photo.
                item.Thumbnail = DecodificarThumbnail(bytes);
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "No se pudo generar la miniatura de la foto {Id}", item.Id);
            }
        }
    }

    /// <summary>Decodifica bytes a una BitmapImage congelada (thread-safe, sin retener el stream).</summary>
    private static BitmapImage Decodificar(byte[] bytes)
    {
        var bi = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        bi.BeginInit();
        // OnLoad decodes everything during EndInit. That allows the MemoryStream to be disposed
        // right after, when the using block ends.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.StreamSource = ms;
        bi.EndInit();
        // A frozen bitmap is read-only and can be used from threads other than the one that
        // created it.
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// Miniatura de 160 px de ancho: DecodePixelWidth reduce el decode en origen, así una
    /// galería con decenas de fotos no multiplica los megabytes decodificados como con el
    /// bitmap completo.
    /// </summary>
    private static BitmapImage DecodificarThumbnail(byte[] bytes)
    {
        const int ancho = 160;
        var bi = new BitmapImage();
        using var ms = new MemoryStream(bytes);
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        // Only the width is set, so WPF scales the height to keep the aspect ratio. For example, a
        // 4000×3000 photo decodes to 160×120.
        bi.DecodePixelWidth = ancho;
        bi.StreamSource = ms;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    /// <summary>MIME del blob según la extensión del archivo.</summary>
    private static string MimeImagen(string ext) => ext.ToLowerInvariant() switch
    {
        "jpg" or "jpeg" => "image/jpeg",
        "png" => "image/png",
        "gif" => "image/gif",
        "bmp" => "image/bmp",
        "webp" => "image/webp",
        _ => "application/octet-stream",
    };
}

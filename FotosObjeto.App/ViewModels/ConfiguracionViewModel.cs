/*
 * Edits the storage settings and shows the update-check status. CargarAsync copies the stored
 * configuration into the bindable fields. AConfig turns those fields back into an AlmacenConfig,
 * which serves both for saving and for building a throwaway store to test the connection without
 * saving. The update text starts from the last known state and is replaced after each manual
 * check.
 */
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FotosObjeto.App.Update;
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Data;

namespace FotosObjeto.App.ViewModels;

public sealed partial class ConfiguracionViewModel : ObservableObject
{
    private readonly IParametrosRepository _repo;
    private readonly HttpClient _http;
    private readonly IBlobSqlStore _sqlStore;
    private readonly UpdateService _updates;

    [ObservableProperty] private string proveedor = "SQL";
    [ObservableProperty] private string? httpUrlSubida, httpToken, httpUrlImagenes, httpUrlDocumentos;
    [ObservableProperty] private string mensaje = "";
    [ObservableProperty] private string actualizacionTexto = "Todavía no se ha revisado.";

    public ConfiguracionViewModel(IParametrosRepository repo, HttpClient http, IBlobSqlStore sqlStore,
                                  UpdateService updates)
    { _repo = repo; _http = http; _sqlStore = sqlStore; _updates = updates; }

    public async Task CargarAsync()
    {
        var c = await _repo.LeerAsync();
        // The normalized provider is shown, so the user sees the form the repository reports
        // rather than the raw stored text.
        Proveedor = c.ProveedorNormalizado;
        HttpUrlSubida = c.Http?.UrlSubida; HttpToken = c.Http?.Token;
        HttpUrlImagenes = c.Http?.UrlImagenes; HttpUrlDocumentos = c.Http?.UrlDocumentos;
        MostrarEstadoActualizacion(_updates.EstadoConocido());
    }

    private void MostrarEstadoActualizacion(EstadoActualizacion? estado)
        => ActualizacionTexto = estado?.Texto ?? "Todavía no se ha revisado.";

    [RelayCommand]
    public async Task RevisarActualizacionAsync()
    {
        // The progress text is set before awaiting, so it stays visible while the check runs.
        ActualizacionTexto = "Revisando…";
        MostrarEstadoActualizacion(await _updates.ChequearAsync());
    }

    /// <summary>
    /// HTTP settings are kept only when the provider is HTTP. For example, " http " trims and
    /// upper-cases to "HTTP", so the URLs and token are included. With "SQL", Http is null and any
    /// typed URLs are dropped on save or test.
    /// </summary>
    private AlmacenConfig AConfig() => new()
    {
        Proveedor = Proveedor,
        Http = Proveedor?.Trim().ToUpperInvariant() == "HTTP"
            ? new HttpConfig { UrlSubida = HttpUrlSubida, Token = HttpToken, UrlImagenes = HttpUrlImagenes,
                               UrlDocumentos = HttpUrlDocumentos }
            : null
    };

    [RelayCommand]
    public async Task GuardarAsync()
    {
        await _repo.GuardarAsync(AConfig());
        Mensaje = "Configuración guardada.";
    }

    [RelayCommand]
    private async Task Probar()
    {
        Mensaje = "Probando…";
        try
        {
            // The store is built from the unsaved fields, so the test reflects what is on screen.
            // Only AlmacenConfigException is caught here, and its message is shown as is.
            var almacen = AlmacenFactory.Crear(AConfig(), _http, _sqlStore);
            Mensaje = await almacen.ProbarAsync() ? "Conexión OK." : "No se pudo conectar.";
        }
        catch (AlmacenConfigException ex) { Mensaje = ex.Message; }
    }
}

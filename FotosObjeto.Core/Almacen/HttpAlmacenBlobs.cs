using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace FotosObjeto.Core.Almacen;

/// <summary>
/// Almacén en el servidor de archivos vía HTTP con formularios multiparte.
/// Los locators con prefijo "sql:" se leen del motor vía el lector SQL.
/// </summary>
public sealed class HttpAlmacenBlobs : IAlmacenBlobs
{
    private readonly HttpClient  _http;
    private readonly string      _urlSubida;
    private readonly string      _token;
    private readonly string?     _urlImagenes;
    private readonly string?     _urlDocumentos;
    private readonly string?     _prefijoProxy;
    private readonly IAlmacenBlobs? _lectorSql;

    public HttpAlmacenBlobs(HttpClient http, string urlSubida, string token,
        string? urlImagenes, string? urlDocumentos,
        string? prefijoProxy = null, IAlmacenBlobs? lectorSql = null)
    {
        _http          = http;
        _urlSubida     = urlSubida;
        _token         = token;
        _urlImagenes   = urlImagenes?.TrimEnd('/');
        _urlDocumentos = urlDocumentos?.TrimEnd('/');
        _prefijoProxy  = prefijoProxy;
        _lectorSql     = lectorSql;
    }

    /// <summary>
    /// Agrega un campo de texto sin Content-Type; el campo solo lleva
    /// Content-Disposition.
    /// </summary>
    private static void AgregarCampoTexto(MultipartFormDataContent form, string name, string valor)
    {
        var campo = new StringContent(valor);
        // StringContent sets text/plain by default; clearing it leaves Content-Disposition as the
        // part's only header.
        campo.Headers.ContentType = null;
        campo.Headers.TryAddWithoutValidation("Content-Disposition", $"form-data; name=\"{name}\"");
        form.Add(campo);
    }

    public async Task<string> SubirAsync(Stream contenido, string clave,
        string contentType, string ubicacion, CancellationToken ct)
    {
        // Dashes plus a 32-hex-digit GUID make a new boundary for every request, so file bytes are
        // unlikely to contain it.
        var boundary = "----------------------------" + Guid.NewGuid().ToString("N");
        using var form = new MultipartFormDataContent(boundary);

        // Quitar las comillas del boundary
        var param = form.Headers.ContentType!.Parameters
            .First(p => p.Name == "boundary");
        // MultipartFormDataContent writes the boundary parameter in quotes; this sends it
        // unquoted, while the part delimiters in the body stay the same.
        param.Value = param.Value?.Trim('"');

        AgregarCampoTexto(form, "ubicacion", ubicacion);
        AgregarCampoTexto(form, "tipo_archivo", "binario");

        // The stream is read during SendAsync; disposing form at method exit also disposes this
        // part and contenido.
        var filePart = new StreamContent(contenido);
        filePart.Headers.ContentType        = new MediaTypeHeaderValue(contentType);
        filePart.Headers.TryAddWithoutValidation("Content-Disposition",
            $"form-data; name=\"binario\"; filename=\"{Path.GetFileName(clave)}\"");
        form.Add(filePart);

        // La petición se envía con HTTP/1.1 exacto.
        using var req = new HttpRequestMessage(HttpMethod.Post, _urlSubida) { Content = form };
        req.Headers.Add("X-Auth-Token", _token);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        req.Version       = System.Net.HttpVersion.Version11;
        // With RequestVersionExact the client neither upgrades nor downgrades from HTTP/1.1.
        req.VersionPolicy = HttpVersionPolicy.RequestVersionExact;

        try
        {
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"El servidor de archivos respondió {(int)resp.StatusCode}.");

            // A body that is not JSON surfaces as JsonException, not IOException.
            var r = await resp.Content.ReadFromJsonAsync<Respuesta>(ct);
            // Success counts only with a non-null Url; otherwise the server's Error text, or a
            // generic message, becomes the IOException.
            if (r is { Success: true, Url: not null })
                return r.Url;
            throw new IOException(r?.Error ?? "Respuesta inválida del servidor de archivos.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Caller cancellation also arrives as TaskCanceledException, so it too is rethrown as
            // IOException.
            throw new IOException("Error de red al subir: " + ex.Message, ex);
        }
    }

    public async Task<byte[]> DescargarAsync(string locator, CancellationToken ct)
    {
        // Locator en el motor SQL: se lee con el lector SQL si está configurado.
        if (EsForaneo(locator))
        {
            // Without a SQL reader, "sql:" locators cannot be served and the error names the
            // locator.
            if (_lectorSql != null)
                return await _lectorSql.DescargarAsync(locator, ct);

            throw new IOException(
                $"El recurso '{locator}' está en el almacén SQL, pero este objeto está configurado " +
                "para HTTP (migración de datos a medias). Migre el binario o ajuste la configuración del almacén.");
        }

        var url = Resolver(locator);
        return await _http.GetByteArrayAsync(url, ct);
    }

    public Task BorrarAsync(string locator, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>
    /// URL para vista previa. Los locators con prefijo "sql:" se leen
    /// del motor y no tienen URL directa.
    /// </summary>
    public Uri? UrlPreview(string locator)
    {
        // Also null when the resolved string isn't absolute, e.g. a relative locator with neither
        // base URL set.
        if (EsForaneo(locator)) return null;
        return Uri.TryCreate(Resolver(locator), UriKind.Absolute, out var u) ? u : null;
    }

    public async Task<bool> ProbarAsync(CancellationToken ct)
    {
        try
        {
            // HEAD request al servidor de archivos
            using var req = new HttpRequestMessage(HttpMethod.Head, _urlSubida);
            req.Version = System.Net.HttpVersion.Version11;
            req.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
            using var resp = await _http.SendAsync(req, ct);
            // Cualquier respuesta HTTP cuenta como servidor alcanzable.
            return true;
        }
        catch
        {
            // Any exception, including cancellation, reports false instead of propagating; 4xx and
            // 5xx responses still return true.
            return false;
        }
    }

    /// <summary>
    /// The prefix check ignores case, so "SQL:fotos:1" counts as foreign too.
    /// </summary>
    private static bool EsForaneo(string locator) =>
        locator.StartsWith("sql:", StringComparison.OrdinalIgnoreCase);

    private string Resolver(string locator)
    {
        // Los locators que empiezan con "http" ya son URLs absolutas.
        string destino = locator.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? locator
            : ((_urlImagenes ?? _urlDocumentos) is { } baseUrl)
                ? $"{baseUrl}/{locator.TrimStart('/')}"
                : locator;

        // Si hay prefijo de proxy, se aplica al destino codificado.
        return _prefijoProxy is null
            ? destino
            : _prefijoProxy + Uri.EscapeDataString(destino);
    }

    /// <summary>
    /// ReadFromJsonAsync uses web defaults and matches names case-insensitively, so "success",
    /// "url" and "error" bind.
    /// </summary>
    private sealed record Respuesta(bool Success, string? Url, string? Error);
}

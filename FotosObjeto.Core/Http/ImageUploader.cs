/*
 * Uploads a local image file to a configured HTTP endpoint as a multipart form POST with an auth
 * token header, and turns the outcome into an UploadResult. It yields the returned URL on success.
 * Non-success status codes, unusable JSON bodies, and HTTP-request or cancellation exceptions
 * become failure results with a message, while other exceptions propagate to the caller.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace FotosObjeto.Core.Http;

public interface IImageUploader
{
    Task<UploadResult> SubirAsync(string rutaArchivo, CancellationToken ct);
}

public sealed class ImageUploader : IImageUploader
{
    private readonly HttpClient _http;
    private readonly string _apiUrl;
    private readonly string _apiToken;

    public ImageUploader(HttpClient http, string apiUrl, string apiToken)
    {
        _http = http;
        _apiUrl = apiUrl;
        _apiToken = apiToken;
    }

    public async Task<UploadResult> SubirAsync(string rutaArchivo, CancellationToken ct)
    {
        try
        {
            // Two fixed text fields go alongside the file part under the "binario" field name.
            using var contenido = new MultipartFormDataContent
            {
                { new StringContent("imagenes"), "ubicacion" },
                { new StringContent("binario"), "tipo_archivo" }
            };

            // The file stream must stay open until SendAsync has sent the body, so it is disposed
            // only when the method exits.
            await using var fs = File.OpenRead(rutaArchivo);
            var file = new StreamContent(fs);
            file.Headers.ContentType = new MediaTypeHeaderValue(MimeDe(rutaArchivo));
            contenido.Add(file, "binario", Path.GetFileName(rutaArchivo));

            using var req = new HttpRequestMessage(HttpMethod.Post, _apiUrl) { Content = contenido };
            req.Headers.Add("X-Auth-Token", _apiToken);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
                return UploadResult.Fallo($"El servidor respondió {(int)resp.StatusCode}.");

            var cuerpo = await resp.Content.ReadFromJsonAsync<ApiResponse>(ct);
            // Success needs both Success true and a non-null Url. Otherwise the server's Error is
            // used, or a default message when the body or Error is null.
            return cuerpo is { Success: true, Url: not null }
                ? UploadResult.Exito(cuerpo.Url)
                : UploadResult.Fallo(cuerpo?.Error ?? "Respuesta inválida del servidor.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return UploadResult.Fallo("Error de red al subir la imagen: " + ex.Message);
        }
    }

    /// <summary>
    /// The extension is lowercased first, so "FOTO.JPG" maps to image/jpeg. A missing or unlisted
    /// extension falls back to application/octet-stream.
    /// </summary>
    private static string MimeDe(string ruta) => Path.GetExtension(ruta).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };
}

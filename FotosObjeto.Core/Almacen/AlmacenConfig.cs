/*
 * Holds the blob storage settings read from JSON: which provider to use and, for HTTP, the upload
 * URL, token and read URLs. Parse falls back to SQL when the input is blank or deserializes to
 * null, and wraps JSON syntax errors in AlmacenConfigException. ToJson writes the settings back
 * with the same options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FotosObjeto.Core.Almacen;

public sealed class AlmacenConfig
{
    /// <summary>
    /// Parse and ToJson share these options, so keys are written in camelCase with null properties
    /// dropped, and reading accepts either casing.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The SQL default only applies when the key is absent; an explicit null or blank value is
    /// handled by ProveedorNormalizado.
    /// </summary>
    public string Proveedor { get; init; } = "SQL";

    /// <summary>Devuelve el proveedor en mayúsculas, o SQL si no hay ninguno.</summary>
    public string ProveedorNormalizado =>
        string.IsNullOrWhiteSpace(Proveedor) ? "SQL" : Proveedor.Trim().ToUpperInvariant();

    public HttpConfig? Http { get; init; }

    public static AlmacenConfig Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new AlmacenConfig { Proveedor = "SQL" };
        try
        {
            // The JSON literal null deserializes to null, hence the fallback; exceptions other
            // than JsonException propagate unwrapped.
            return JsonSerializer.Deserialize<AlmacenConfig>(json, Opts) ?? new AlmacenConfig { Proveedor = "SQL" };
        }
        catch (JsonException ex)
        {
            throw new AlmacenConfigException("Configuración de almacenamiento inválida (JSON).", ex);
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Opts);
}

public sealed class HttpConfig
{
    public string? UrlSubida { get; init; }
    public string? Token { get; init; }
    public string? UrlImagenes { get; init; }
    public string? UrlDocumentos { get; init; }
}

public sealed class AlmacenConfigException : Exception
{
    public AlmacenConfigException(string message, Exception? inner = null) : base(message, inner) { }
}

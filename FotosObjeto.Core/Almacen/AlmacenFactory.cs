// Selección de proveedor de blobs según AlmacenConfig.Proveedor.
using FotosObjeto.Core.Data;
using System.Net.Http;
using System.Text.Json;

namespace FotosObjeto.Core.Almacen;

/// <summary>
/// Maps the normalized provider name to an IAlmacenBlobs implementation; an unknown name or an
/// incomplete HTTP setup throws AlmacenConfigException instead of falling back.
/// </summary>
public static class AlmacenFactory
{
    /// <summary>Prefijo proxy para la lectura de recursos del cliente Obrovan.</summary>
    private const string PrefijoProxyObrovan = "https://recursos.obrovan.example/ver.php?url=";

    public static IAlmacenBlobs Crear(AlmacenConfig cfg, HttpClient http, IBlobSqlStore sqlStore,
        string? tipoCliente = null)
    {
        // Arm order matters: the guarded HTTP arm must precede the bare one, which catches a
        // missing or blank upload URL or token. For example, " http " normalizes to HTTP, and with
        // a token but no UrlSubida it throws. The HTTP store also gets a SQL reader over the same
        // sqlStore.
        return cfg.ProveedorNormalizado switch
        {
            "SQL" => new SqlAlmacenBlobs(sqlStore),
            "HTTP" when cfg.Http is HttpConfig h && !string.IsNullOrWhiteSpace(h.UrlSubida)
                        && !string.IsNullOrWhiteSpace(h.Token)
                => new HttpAlmacenBlobs(http, h.UrlSubida, h.Token,
                        h.UrlImagenes, h.UrlDocumentos,
                        prefijoProxy: EsObrovan(tipoCliente) ? PrefijoProxyObrovan : null,
                        lectorSql: new SqlAlmacenBlobs(sqlStore)),
            "HTTP" => throw new AlmacenConfigException("Proveedor HTTP seleccionado, pero falta la URL de subida o el token.", null),
            _ => throw new AlmacenConfigException($"Proveedor de almacenamiento desconocido: '{cfg.Proveedor}'.", null),
        };
    }

    /// <summary>
    /// Trims and ignores case; a null tipoCliente gives false, so no proxy prefix is passed.
    /// </summary>
    private static bool EsObrovan(string? tipoCliente) =>
        string.Equals(tipoCliente?.Trim(), "Obrovan", StringComparison.OrdinalIgnoreCase);
}

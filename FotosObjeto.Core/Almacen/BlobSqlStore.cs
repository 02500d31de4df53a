// IBlobSqlStore sobre SQL Server (delegación directa a los repositorios).
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Data;
using Microsoft.Data.SqlClient;

namespace FotosObjeto.Core.Almacen;

/// <summary>
/// Routes each binary to the document or photo repository by location and offers a SQL connectivity
/// probe.
/// </summary>
public sealed class BlobSqlStore : IBlobSqlStore
{
    private readonly IFotoRepository _fotos;
    private readonly IDocumentoRepository _docs;
    private readonly IAppConfig _config;

    public BlobSqlStore(IFotoRepository fotos, IDocumentoRepository docs, IAppConfig config)
    { _fotos = fotos; _docs = docs; _config = config; }

    /// <summary>
    /// Only the exact, case-sensitive "documentos" reaches the document repository; any other
    /// location, including "DOCUMENTOS", is treated as a photo. LeerBinarioAsync follows the same
    /// rule.
    /// </summary>
    public Task GuardarBinarioAsync(string ubicacion, int id, byte[] bytes, CancellationToken ct) =>
        ubicacion == "documentos" ? _docs.ActualizaDocumentoBinariaAsync(id, bytes, ct)
                                  : _fotos.ActualizaFotoBinariaAsync(id, bytes, ct);

    public Task<byte[]?> LeerBinarioAsync(string ubicacion, int id, CancellationToken ct) =>
        ubicacion == "documentos" ? _docs.TraeDocumentoBinarioAsync(id, ct)
                                  : _fotos.TraeFotoBinariaAsync(id, ct);

    /// <summary>Prueba de conectividad SQL: abre y cierra una conexión; cualquier fallo ⇒ false.</summary>
    public async Task<bool> ProbarAsync(CancellationToken ct)
    {
        // The catch-all also swallows cancellation, so a cancelled ct yields false rather than
        // throwing.
        try
        {
            // Disposed on exit, so a successful probe leaves no connection open.
            await using var cn = new SqlConnection(_config.ConnectionString);
            await cn.OpenAsync(ct);
            return true;
        }
        catch { return false; }
    }
}

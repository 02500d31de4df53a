// Tipo de cliente (Consulta_Tipo_Cliente)
using Microsoft.Data.SqlClient;
using FotosObjeto.Core.Config;

namespace FotosObjeto.Core.Auth;

/// <summary>Consulta el tipo de cliente con <c>fotos.Consulta_Tipo_Cliente</c>; si la consulta falla,
/// el tipo queda vacío.</summary>
public sealed class SqlClienteErp : IClienteErp
{
    private readonly IAppConfig _config;
    /// <summary>
    /// A failed lookup stores "" here too, so the procedure is not retried for the rest of the
    /// session.
    /// </summary>
    private string? _cache; // nunca cambia en la sesión → se consulta una sola vez

    public SqlClienteErp(IAppConfig config) => _config = config;

    public async Task<string> ObtenerTipoClienteAsync(CancellationToken ct)
    {
        if (_cache is not null) return _cache;
        try
        {
            await using var cn = new SqlConnection(_config.ConnectionString);
            await using var cmd = new SqlCommand("fotos.Consulta_Tipo_Cliente", cn) { CommandType = System.Data.CommandType.StoredProcedure };
            var pTipo = cmd.Parameters.Add("@cTipo", System.Data.SqlDbType.VarChar, 40);
            pTipo.Direction = System.Data.ParameterDirection.Output;
            // This output parameter is declared to match the procedure, but its value is never
            // read.
            cmd.Parameters.Add("@cNombre", System.Data.SqlDbType.VarChar, 40).Direction = System.Data.ParameterDirection.Output;
            await cn.OpenAsync(ct);
            await cmd.ExecuteNonQueryAsync(ct);
            _cache = (pTipo.Value as string)?.Trim() ?? "";
        }
        catch (SqlException)
        {
            _cache = "";
        }
        return _cache;
    }
}

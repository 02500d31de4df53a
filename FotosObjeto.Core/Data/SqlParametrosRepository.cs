/*
 * Loads and saves the storage configuration as one JSON text value through two Imagenes.fotos
 * procedures, each call on its own connection.
 */
using System.Data;
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Config;
using Microsoft.Data.SqlClient;

namespace FotosObjeto.Core.Data;

public sealed class SqlParametrosRepository : IParametrosRepository
{
    private readonly IAppConfig _config;
    public SqlParametrosRepository(IAppConfig config) { _config = config; }

    private SqlConnection Abrir() => new(_config.ConnectionString);

    public async Task<AlmacenConfig> LeerAsync(CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("Imagenes.fotos.Consulta_Config_Almacen", cn) { CommandType = CommandType.StoredProcedure };
        await cn.OpenAsync(ct);
        var r = await cmd.ExecuteScalarAsync(ct);
        // A missing row or NULL value reaches AlmacenConfig.Parse as null.
        return AlmacenConfig.Parse(r as string);
    }

    public async Task GuardarAsync(AlmacenConfig cfg, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("Imagenes.fotos.Guarda_Config_Almacen", cn) { CommandType = CommandType.StoredProcedure };
        // The JSON from cfg.ToJson() is sent as nvarchar(max).
        cmd.Parameters.Add("@json", SqlDbType.NVarChar, -1).Value = cfg.ToJson();
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

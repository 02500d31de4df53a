// Permisos de configuración (Puede_Configurar_Fotos)
using System.Data;
using Microsoft.Data.SqlClient;
using FotosObjeto.Core.Config;

namespace FotosObjeto.Core.Auth;

/// <summary>
/// Llama al procedimiento almacenado <c>fotos.Puede_Configurar_Fotos</c> con el código de usuario
/// recibido por parámetro de consola. Devuelve <c>true</c> solo si el SP responde <c>true</c>;
/// un usuario ≤ 0 no tiene permiso.
/// </summary>
public sealed class SqlPermisos : IPermisos
{
    private readonly IAppConfig _config;

    public SqlPermisos(IAppConfig config) => _config = config;

    public async Task<bool> PuedeConfigurarFotosAsync(int usuario, CancellationToken ct)
    {
        // A non-positive user skips the database round trip entirely.
        if (usuario <= 0) return false;
        await using var cn = new SqlConnection(_config.ConnectionString);
        await using var cmd = new SqlCommand("fotos.Puede_Configurar_Fotos", cn)
        {
            CommandType = CommandType.StoredProcedure,
        };
        cmd.Parameters.Add("@nUsuario", SqlDbType.Int).Value = usuario;
        var pPuede = cmd.Parameters.Add("@lPuede", SqlDbType.Bit);
        pPuede.Direction = ParameterDirection.Output;

        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);

        // A NULL (DBNull) output or any non-bool value counts as no permission.
        return pPuede.Value is true;
    }
}

using FotosObjeto.Core.Data;

namespace FotosObjeto.Core.Auth;

/// <summary>
/// Decide si un usuario puede configurar fotos y documentos.
/// </summary>
public interface IPermisos
{
    Task<bool> PuedeConfigurarFotosAsync(int usuario, CancellationToken ct = default);
}

using FotosObjeto.Core.Data;

namespace FotosObjeto.Core.Auth;

/// <summary>
/// Consulta el tipo de cliente configurado en el ERP.
/// </summary>
public interface IClienteErp
{
    /// <summary>
    /// May return null, so callers must handle a missing client type.
    /// </summary>
    Task<string?> ObtenerTipoClienteAsync(CancellationToken ct);
}

/*
 * Reads and saves the AlmacenConfig that describes the storage configuration.
 */
using FotosObjeto.Core.Almacen;

namespace FotosObjeto.Core.Data;

public interface IParametrosRepository
{
    Task<AlmacenConfig> LeerAsync(CancellationToken ct = default);
    Task GuardarAsync(AlmacenConfig cfg, CancellationToken ct = default);
}

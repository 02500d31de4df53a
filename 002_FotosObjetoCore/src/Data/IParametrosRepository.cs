using FotosObjeto.Core.Almacen;

namespace FotosObjeto.Core.Data;

public interface IParametrosRepository
{
    Task<AlmacenConfig> LeerAsync(CancellationToken ct);
    Task GuardarAsync(AlmacenConfig cfg, CancellationToken ct);
}

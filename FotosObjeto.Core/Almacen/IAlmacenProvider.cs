namespace FotosObjeto.Core.Almacen;

/// <summary>
/// Proporciona el almacén activo.
/// </summary>
public interface IAlmacenProvider
{
    /// <summary>Devuelve el almacén activo.</summary>
    Task<IAlmacenBlobs> ObtenerAsync(CancellationToken ct = default);
}

namespace FotosObjeto.Core.Almacen;

/// <summary>Acceso a los binarios guardados en el motor SQL.</summary>
public interface IBlobSqlStore
{
    Task GuardarBinarioAsync(string ubicacion, int id, byte[] bytes, CancellationToken ct);
    /// <summary>
    /// Returns null when no binary exists; SqlAlmacenBlobs turns that into IOException.
    /// </summary>
    Task<byte[]?> LeerBinarioAsync(string ubicacion, int id, CancellationToken ct);
    Task<bool> ProbarAsync(CancellationToken ct);
}

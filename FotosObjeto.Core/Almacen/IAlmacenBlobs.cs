namespace FotosObjeto.Core.Almacen;

/// <summary>Abstrae el dónde guarda los binarios.</summary>
public interface IAlmacenBlobs
{
    /// <summary>Guarda el contenido y devuelve el locator para guardar en la base de datos.</summary>
    Task<string> SubirAsync(Stream contenido, string clave, string contentType, string ubicacion, CancellationToken ct = default);

    /// <summary>Lee el binario desde el locator devuelto por <see cref="SubirAsync"/>.</summary>
    Task<byte[]> DescargarAsync(string locator, CancellationToken ct = default);

    Task BorrarAsync(string locator, CancellationToken ct = default);

    /// <summary>URL para vista previa; null si el almacén no tiene URL pública (p. ej. SQL).</summary>
    Uri? UrlPreview(string locator);

    /// <summary>Comprueba si el almacén responde.</summary>
    Task<bool> ProbarAsync(CancellationToken ct = default);
}

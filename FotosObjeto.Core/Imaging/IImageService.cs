using FotosObjeto.Core.Domain;

namespace FotosObjeto.Core.Imaging;

public interface IImageService
{
    /// <summary>
    /// Devuelve la imagen de la foto lista para mostrar.
    /// </summary>
    Task<byte[]> ObtenerImagenAsync(Foto foto, CancellationToken ct = default);
}

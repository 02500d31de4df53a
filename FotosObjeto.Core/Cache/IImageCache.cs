namespace FotosObjeto.Core.Cache;

/// <summary>Caché de imágenes por clave.</summary>
public interface IImageCache
{
    byte[]? Get(string clave);
    void Put(string clave, byte[] datos);
}

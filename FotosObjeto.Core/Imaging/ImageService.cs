/*
 * Fetches photo bytes by checking the cache first, then downloading through the storage provider
 * for external URLs or reading the SQL binary. Results are converted from WebP to PNG before
 * caching, and per-origin key prefixes keep ids and URLs apart.
 */
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Cache;
using FotosObjeto.Core.Data;
using FotosObjeto.Core.Domain;
using SkiaSharp;

namespace FotosObjeto.Core.Imaging;

public sealed class ImageService : IImageService
{
    private readonly IFotoRepository _repo;
    private readonly IImageCache     _cache;
    private readonly IAlmacenProvider _almacenProv;

    public ImageService(IFotoRepository repo, IImageCache cache, IAlmacenProvider almacenProv)
    {
        _repo       = repo;
        _cache      = cache;
        _almacenProv = almacenProv;
    }

    public async Task<byte[]> ObtenerImagenAsync(Foto foto, CancellationToken ct)
    {
        // Prefixes separate the two origins, e.g. photo 7 gets the key foto_7.
        var clave = foto.Origen == OrigenImagen.UrlExterna
            ? $"url_{foto.UrlExterna}"
            : $"foto_{foto.Id}";

        var cacheado = _cache.Get(clave);
        if (cacheado != null)
            return cacheado;

        byte[] datos;
        if (foto.Origen == OrigenImagen.UrlExterna)
        {
            var almacen = await _almacenProv.ObtenerAsync(ct);
            datos = await almacen.DescargarAsync(foto.UrlExterna!, ct);
        }
        else
        {
            // A null binary from the repository is treated as an error and nothing is cached.
            datos = await _repo.TraeFotoBinariaAsync(foto.Id, ct)
                ?? throw new InvalidOperationException($"La foto {foto.Id} no tiene binario en SQL.");
        }

        // Normalizing before Put means cache hits already return WPF-readable bytes.
        var normalizado = NormalizarParaWpf(datos);
        _cache.Put(clave, normalizado);
        return normalizado;
    }

    // WPF (BitmapImage) no soporta WebP: los codificadores nativos de Windows no lo incluyen.
    // Si la imagen viene en WebP la decodificamos con SkiaSharp y la re-codificamos como PNG,
    // que WPF sí entiende.
    private static byte[] NormalizarParaWpf(byte[] datos)
    {
        if (!EsWebp(datos)) return datos;

        using var bitmap = SKBitmap.Decode(datos);
        // Undecodable WebP data is returned unchanged instead of throwing.
        if (bitmap == null) return datos;
        using var image = SKImage.FromBitmap(bitmap);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    /// <summary>
    /// Checks RIFF at bytes 0-3 and WEBP at bytes 8-11; arrays shorter than 12 bytes are rejected.
    /// </summary>
    private static bool EsWebp(byte[] d) =>
        d.Length >= 12 &&
        d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F' &&
        d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P';
}

// Caché en disco (LRU por fecha de último acceso)
using System.Security.Cryptography;
using System.Text;

namespace FotosObjeto.Core.Cache;

/// <summary>
/// This is a disk cache keyed by SHA-256 of the key. Least-recently-accessed files are evicted
/// after every Put, and one lock serialises all file access.
/// </summary>
public sealed class DiskImageCache : IImageCache
{
    private readonly string _dir;
    private readonly long _maxBytes;
    private readonly object _lock = new();

    public DiskImageCache(string dir, long maxBytes)
    {
        _dir = dir;
        _maxBytes = maxBytes;
        Directory.CreateDirectory(_dir);
    }

    public byte[]? Get(string clave)
    {
        var ruta = RutaDe(clave);
        lock (_lock)
        {
            if (!File.Exists(ruta)) return null;
            // The access time is set explicitly rather than relying on the file system to update
            // it on read. Eviction order depends on this timestamp.
            File.SetLastAccessTimeUtc(ruta, DateTime.UtcNow); // marca de uso reciente para LRU
            return File.ReadAllBytes(ruta);
        }
    }

    public void Put(string clave, byte[] datos)
    {
        lock (_lock)
        {
            File.WriteAllBytes(RutaDe(clave), datos);
            Evictar();
        }
    }

    /// <summary>
    /// Borra los archivos más antiguos (por último acceso) hasta quedar bajo el límite de bytes. Se ejecuta después
    /// de cada escritura; continúa hasta que el tamaño total sea ≤ maxBytes.
    /// </summary>
    private void Evictar()
    {
        // Oldest access comes first. The file just written has the newest timestamp, so it is the
        // last candidate for deletion.
        var archivos = new DirectoryInfo(_dir).GetFiles().OrderBy(f => f.LastAccessTimeUtc).ToList();
        var total = archivos.Sum(f => f.Length);
        foreach (var f in archivos)
        {
            // A file that cannot be deleted is skipped and its size stays in the total, so the
            // cache can stay above the limit until a later Put.
            if (total <= _maxBytes) break;
            try
            {
                var tam = f.Length;
                f.Delete();
                total -= tam;
            }
            catch (IOException) { /* archivo bloqueado: se reintenta en el próximo Put */ }
        }
    }

    private string RutaDe(string clave)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(clave));
        var nombre = Convert.ToHexString(hash) + ".bin";
        return Path.Combine(_dir, nombre);
    }
}

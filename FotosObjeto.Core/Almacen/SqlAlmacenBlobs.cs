/*
 * Keeps binaries inside the database through the injected IBlobSqlStore. Uploads copy the whole
 * stream into memory and save it under the given table name and a numeric id taken from the key.
 * They return a "sql:<table>:<id>" locator, and downloads parse that locator back to read the
 * bytes. Deletion does nothing and there is no preview URL.
 */
using System.Globalization;

namespace FotosObjeto.Core.Almacen;

/// <summary>
/// Almacén dentro del propio motor.
/// Locator: "sql:&lt;tabla&gt;:&lt;id&gt;".
/// </summary>
public sealed class SqlAlmacenBlobs : IAlmacenBlobs
{
    private readonly IBlobSqlStore _store;

    public SqlAlmacenBlobs(IBlobSqlStore store) => _store = store;

    public async Task<string> SubirAsync(Stream contenido, string clave,
        string contentType, string ubicacion, CancellationToken ct)
    {
        // The key's file name without extension must be an integer, e.g. "fotos/42.jpg" gives 42;
        // anything else makes int.Parse throw.
        int id = ParseId(clave);
        using var ms = new MemoryStream();
        await contenido.CopyToAsync(ms, ct);
        await _store.GuardarBinarioAsync(ubicacion, id, ms.ToArray(), ct);
        return $"sql:{ubicacion}:{id}";
    }

    public async Task<byte[]> DescargarAsync(string locator, CancellationToken ct)
    {
        // A null result from the store is turned into an IOException naming the id.
        var (tabla, id) = ParseLocator(locator);
        return await _store.LeerBinarioAsync(tabla, id, ct)
               ?? throw new IOException($"El binario SQL del folio {id} no existe.");
    }

    public Task BorrarAsync(string locator, CancellationToken ct)
        => Task.CompletedTask;

    public Uri? UrlPreview(string locator) => null;

    public Task<bool> ProbarAsync(CancellationToken ct) => _store.ProbarAsync(ct);

    private static int ParseId(string clave) =>
        int.Parse(Path.GetFileNameWithoutExtension(clave), CultureInfo.InvariantCulture);

    private static (string Tabla, int Id) ParseLocator(string locator)
    {
        // Exactly three parts are required, so "sql:fotos:42" gives ("fotos", 42), while a table
        // name containing ':' is rejected.
        var partes = locator.Split(':');
        if (partes.Length != 3 || partes[0] != "sql")
            throw new IOException($"Locator SQL inválido: '{locator}'.");
        return (partes[1], int.Parse(partes[2], CultureInfo.InvariantCulture));
    }
}

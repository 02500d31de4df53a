/*
 * Data access for the photos of a record, identified by table and folio. It lists them, reads
 * binaries, and looks up their origin and the image parameters. It also inserts a photo row, then
 * stores its bytes or URL, deletes it, and marks one as principal.
 */
using FotosObjeto.Core.Domain;

namespace FotosObjeto.Core.Data;

public interface IFotoRepository
{
    Task<IReadOnlyList<Foto>> TraeFotosAsync(string tabla, int folio, CancellationToken ct = default);
    Task<byte[]?> TraeFotoBinariaAsync(int idFoto, CancellationToken ct = default);
    Task<string?> ConsultaOrigenAsync(string tabla, int folio, CancellationToken ct = default);
    Task<ParametrosImagenes> ConsultaParametrosAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the new photo id that the update, delete and principal methods expect.
    /// </summary>
    Task<int> GuardaFotoAsync(string sucursal, string tabla, int folio, string extension, CancellationToken ct = default);
    Task BorraFotoAsync(int idFoto, CancellationToken ct = default);
    Task ActualizaFotoBinariaAsync(int idFoto, byte[] imagen, CancellationToken ct = default);
    Task ActualizaUrlFotoAsync(int idFoto, string url, CancellationToken ct = default);
    Task MarcaPrincipalAsync(int idFoto, CancellationToken ct = default);
}

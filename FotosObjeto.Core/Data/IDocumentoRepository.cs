/*
 * Data access for documents attached to a record, identified by table name and folio. It lists
 * them, reads the binary, inserts metadata and gets the new id back, then records the location or
 * replaces the binary, and deletes.
 */
using FotosObjeto.Core.Domain;

namespace FotosObjeto.Core.Data;

public interface IDocumentoRepository
{
    Task<IReadOnlyList<Documento>> TraeDocumentosAsync(string tabla, int folio, CancellationToken ct = default);
    Task<byte[]?> TraeDocumentoBinarioAsync(int documento, CancellationToken ct = default);
    /// <summary>
    /// The returned id is what the location, binary and delete methods take.
    /// </summary>
    Task<int> GuardaDocumentoAsync(string tabla, int folio, string nombre, string extension,
        string tipo, string autor, string comentarios, int tamano, CancellationToken ct = default);
    Task ActualizaUbicacionAsync(int documento, string url, CancellationToken ct = default);
    Task BorraDocumentoAsync(int documento, CancellationToken ct = default);

    /// <summary>
    /// Reemplaza el binario del documento.
    /// </summary>
    Task ActualizaDocumentoBinariaAsync(int documento, byte[] bytes, CancellationToken ct = default);
}

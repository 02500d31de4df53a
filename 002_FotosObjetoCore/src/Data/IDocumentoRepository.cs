using FotosObjeto.Core.Domain;

namespace FotosObjeto.Core.Data;

public interface IDocumentoRepository
{
    Task<IReadOnlyList<Documento>> TraeDocumentosAsync(string tabla, int folio, CancellationToken ct);
    Task<byte[]?> TraeDocumentoBinarioAsync(int documento, CancellationToken ct);
    Task<int> GuardaDocumentoAsync(string tabla, int folio, string nombre, string extension,
        string tipo, string autor, string comentarios, int tamano, CancellationToken ct);
    Task ActualizaUbicacionAsync(int documento, string url, CancellationToken ct);
    Task BorraDocumentoAsync(int documento, CancellationToken ct);

    /// <summary>
    /// Reemplaza el binario del documento.
    /// </summary>
    Task ActualizaDocumentoBinariaAsync(int documento, byte[] bytes, CancellationToken ct);
}

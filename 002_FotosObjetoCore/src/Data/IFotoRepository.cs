using FotosObjeto.Core.Domain;

namespace FotosObjeto.Core.Data;

public interface IFotoRepository
{
    Task<IReadOnlyList<Foto>> TraeFotosAsync(string tabla, int folio, CancellationToken ct);
    Task<byte[]?> TraeFotoBinariaAsync(int idFoto, CancellationToken ct);
    Task<string?> ConsultaOrigenAsync(string tabla, int folio, CancellationToken ct);
    Task<ParametrosImagenes> ConsultaParametrosAsync(CancellationToken ct);
    Task<int> GuardaFotoAsync(string sucursal, string tabla, int folio, string extension, CancellationToken ct);
    Task BorraFotoAsync(int idFoto, CancellationToken ct);
    Task ActualizaFotoBinariaAsync(int idFoto, byte[] imagen, CancellationToken ct);
    Task ActualizaUrlFotoAsync(int idFoto, string url, CancellationToken ct);
    Task MarcaPrincipalAsync(int idFoto, CancellationToken ct);
}

// Construye el IAlmacenBlobs según IParametrosRepository (lee la configuración una sola vez).
using System.Net.Http;
using FotosObjeto.Core.Auth;
using FotosObjeto.Core.Data;

namespace FotosObjeto.Core.Almacen;

public sealed class AlmacenProvider : IAlmacenProvider
{
    private readonly IParametrosRepository _params;
    private readonly HttpClient _http;
    private readonly IBlobSqlStore _sqlStore;
    private readonly IClienteErp _clienteErp;
    private IAlmacenBlobs? _almacen;

    public AlmacenProvider(IParametrosRepository pars, HttpClient http, IBlobSqlStore sqlStore,
        IClienteErp clienteErp)
    { _params = pars; _http = http; _sqlStore = sqlStore; _clienteErp = clienteErp; }

    public async Task<IAlmacenBlobs> ObtenerAsync(CancellationToken ct)
    {
        // Only a successful result is cached. If reading the parameters or creating the store
        // throws, the next call starts over.
        if (_almacen is not null) return _almacen;
        var cfg = await _params.LeerAsync(ct);
        // Solo se consulta el cliente cuando hace falta: en SQL (el caso normal) no hay query extra.
        var tipoCliente = cfg.ProveedorNormalizado == "HTTP" ? await _clienteErp.ObtenerTipoClienteAsync(ct) : null;
        // tipoCliente is null for every provider except HTTP.
        _almacen = AlmacenFactory.Crear(cfg, _http, _sqlStore, tipoCliente);
        return _almacen;
    }
}

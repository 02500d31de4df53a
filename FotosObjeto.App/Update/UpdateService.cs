/*
 * Runs one update check against an IOrigenActualizacion and turns the outcome into an
 * EstadoActualizacion. The result is NoInstalada when the app is not installed, AlDia when no
 * version is offered, Descargada after downloading the offered version, or Fallo with the
 * exception message. Every outcome is kept as Ultimo and passed to the store, so failures of the
 * source never escape ChequearAsync. DescargarAsync is only called right after a BuscarAsync that
 * returned a version.
 */
using Serilog;

namespace FotosObjeto.App.Update;

public interface IOrigenActualizacion
{
    bool EstaInstalada { get; }
    Task<string?> BuscarAsync(CancellationToken ct);
    Task DescargarAsync(CancellationToken ct);
}

public enum ResultadoActualizacion { AlDia, Descargada, NoInstalada, Fallo }

public sealed class UpdateService
{
    private readonly IOrigenActualizacion _origen;
    private readonly IEstadoActualizacionStore _store;
    private readonly ILogger? _log;
    /// <summary>
    /// Source of timestamps; defaults to DateTimeOffset.Now, the local time with its offset.
    /// </summary>
    private readonly Func<DateTimeOffset> _reloj;

    public UpdateService(IOrigenActualizacion origen, IEstadoActualizacionStore store,
        ILogger? log = null, Func<DateTimeOffset>? reloj = null)
    {
        _origen = origen;
        _store = store;
        _log = log;
        _reloj = reloj ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// Null until this instance's first ChequearAsync completes.
    /// </summary>
    public EstadoActualizacion? Ultimo { get; private set; }

    /// <summary>
    /// Último intento conocido: en memoria durante la sesión; si todavía
    /// no hubo ninguno, el persistido de la corrida anterior.
    /// </summary>
    public EstadoActualizacion? EstadoConocido() => Ultimo ?? _store.Leer();

    public async Task<EstadoActualizacion> ChequearAsync(CancellationToken ct = default)
    {
        EstadoActualizacion estado;
        try
        {
            if (!_origen.EstaInstalada)
            {
                estado = new EstadoActualizacion(_reloj(),
                    ResultadoActualizacion.NoInstalada, null, null);
            }
            else
            {
                // Null means nothing newer; otherwise this is the version string that is then
                // downloaded.
                var version = await _origen.BuscarAsync(ct).ConfigureAwait(false);
                if (version == null)
                {
                    estado = new EstadoActualizacion(_reloj(),
                        ResultadoActualizacion.AlDia, null, null);
                    _log?.Information("Actualizaciones: al día");
                }
                else
                {
                    await _origen.DescargarAsync(ct).ConfigureAwait(false);
                    estado = new EstadoActualizacion(_reloj(),
                        ResultadoActualizacion.Descargada, version, null);
                    _log?.Information("Actualización {Version} descargada; se aplicará al cerrar", version);
                }
            }
        }
        catch (Exception e)
        {
            // Any exception, including cancellation through ct, becomes a Fallo state instead of
            // propagating.
            estado = new EstadoActualizacion(_reloj(),
                ResultadoActualizacion.Fallo, null, e.Message);
            _log?.Warning(e, "Falló el chequeo de actualización (no bloqueante)");
        }

        Ultimo = estado;
        _store.Guardar(estado);
        return estado;
    }
}

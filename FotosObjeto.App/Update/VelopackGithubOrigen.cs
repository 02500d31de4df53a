/*
 * Velopack update source that checks a GitHub repository's releases and downloads the newest one.
 * BuscarAsync caches the UpdateInfo it finds, and DescargarAsync uses that cache, so a download
 * does nothing unless an earlier search found an update.
 */
using Velopack;
using Velopack.Sources;

namespace FotosObjeto.App.Update;

public interface IEstadoActualizacionStore
{
    EstadoActualizacion? Leer();
    void Guardar(EstadoActualizacion estado);
}

public sealed class VelopackGithubOrigen : IOrigenActualizacion
{
    private readonly UpdateManager _mgr;
    private UpdateInfo? _pendiente;

    /// <summary>
    /// The false argument leaves prereleases out of the releases considered.
    /// </summary>
    public VelopackGithubOrigen(string repoUrl, string? token)
        : this(new UpdateManager(new GithubSource(repoUrl, token, false)))
    {
    }

    internal VelopackGithubOrigen(UpdateManager mgr) => _mgr = mgr;

    public bool EstaInstalada => _mgr.IsInstalled;

    public async Task<string?> BuscarAsync(CancellationToken ct)
    {
        // Each search replaces the cached result, including with null when nothing newer exists.
        _pendiente = await _mgr.CheckForUpdatesAsync().ConfigureAwait(false);
        return _pendiente?.TargetFullRelease.Version.ToString();
    }

    public async Task DescargarAsync(CancellationToken ct)
    {
        if (_pendiente == null) return;
        await _mgr.DownloadUpdatesAsync(_pendiente, null, ct).ConfigureAwait(false);
    }
}

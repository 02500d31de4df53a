/*
 * Read-only settings: database connection, cache size limit, cache and log folders.
 */
namespace FotosObjeto.Core.Config;

public interface IAppConfig
{
    string ConnectionString { get; }
    long CacheMaxBytes { get; }
    string CacheDir { get; }
    string LogDir { get; }
}

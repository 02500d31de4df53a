using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace FotosObjeto.Core.Logging;

/// <summary>
/// Configuración de Serilog para FotosObjeto.
/// Rota el log diariamente, conserva 7 días, max 1 GB por archivo.
/// </summary>
public static class LogConfig
{
    /// <summary>
    /// Rolls daily, keeps only the seven newest files, and stops writing to a file once it reaches
    /// 1 GB.
    /// </summary>
    public static Logger Crear(string logDir)
    {
        // Creating the folder first lets callers pass a log path that does not exist yet.
        Directory.CreateDirectory(logDir);
        return new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                path:               Path.Combine(logDir, "fotos-.log"),
                rollingInterval:    RollingInterval.Day,
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1_073_741_824L,  // 1 GB tope
                outputTemplate:     "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}

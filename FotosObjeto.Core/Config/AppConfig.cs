using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace FotosObjeto.Core.Config;

/// <summary>
/// Configuración de la app: el servidor SQL se lee de C:\GALSAZO\Arranque.dbf
/// y la conexión usa el login propio de esta app.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AppConfig : IAppConfig
{

    /// <summary>
    /// 500L * 1024 * 1024 = 524,288,000 bytes; the L keeps the multiplication in long.
    /// </summary>
    public const long CacheMaxBytesDefault = 500L * 1024 * 1024; // 500 MB
    // Login creado para esta app.
    private const string SqlLogin = "fotos_app";

    public string ConnectionString { get; }
    public long   CacheMaxBytes { get; }
    public string CacheDir { get; }
    public string LogDir { get; }

    private AppConfig(string cs, string baseDir)
    {
        ConnectionString = cs;
        CacheMaxBytes    = CacheMaxBytesDefault;
        CacheDir         = Path.Combine(baseDir, "cache");
        LogDir           = Path.Combine(baseDir, "logs");
        // Both folders are created here, so code that uses CacheDir or LogDir can assume they
        // exist.
        Directory.CreateDirectory(CacheDir);
        Directory.CreateDirectory(LogDir);
    }

    /// <summary>
    /// This can throw when the startup table is missing or its server field is blank, and the
    /// caller must handle it.
    /// </summary>
    public static AppConfig Cargar()
    {
        var baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FotosObjeto");
        Directory.CreateDirectory(baseDir);

        var b = new SqlConnectionStringBuilder
        {
            DataSource = LeerServerDeArranque(),
            UserID = SqlLogin,
            Password = "<SQL_PASSWORD>",
            InitialCatalog = "ERP_GALSAZO",
            TrustServerCertificate = true,
            ConnectTimeout = 15,
        };
        return new AppConfig(b.ConnectionString, baseDir);
    }

    /// <summary>Lee server_SQL de C:\GALSAZO\Arranque.dbf.
    /// Sin fallback: si el DBF no está o vacío, lanza excepción para que
    /// el llamador muestre el error al usuario.</summary>
    private static string LeerServerDeArranque()
    {
        const string dbfPath = @"C:\GALSAZO\Arranque.dbf";

        if (!File.Exists(dbfPath))
            throw new FileNotFoundException(
                $"No se encontró la tabla de arranque del ERP: {dbfPath}",
                dbfPath);

        // Only this one field of the DBF is read; a null or whitespace value falls through to the
        // exception below.
        var servidor = LectorDbf.LeerCampoTexto(dbfPath, "server_SQL");
        if (!string.IsNullOrWhiteSpace(servidor))
            return servidor;

        throw new InvalidOperationException(
            "server_SQL vacío en Arranque.dbf.");
    }
}

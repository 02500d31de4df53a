using System.Net;
using System.Net.Sockets;
using FotosObjeto.Core.Config;
using SqlServerStandIn;

namespace FotosObjeto.Core.Tests;

/// <summary>
/// The SQL Server stand-in, started in this process, and the start-up table pointing at it, written
/// where AppConfig.Cargar looks for it (the working directory becomes a fresh folder first).
/// </summary>
public sealed class EntornoSql : IDisposable
{
    public ServidorTds Servidor { get; }
    public FileNotFoundException? SinTabla { get; }
    public IAppConfig Config { get; }

    public EntornoSql()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("fotos-arranque-").FullName);
        try { AppConfig.Cargar(); }
        catch (FileNotFoundException e) { SinTabla = e; }
        Servidor = new ServidorTds(BaseDatos.DesdeSemilla(Path.Combine(AppContext.BaseDirectory, "semilla.json")));
        if (SinTabla?.FileName is { } tabla) TablaArranque.Escribir(tabla, Servidor.Direccion);
        Config = AppConfig.Cargar();
    }

    /// <summary>A configuration whose server is a local port where nothing listens.</summary>
    public static IAppConfig SinServidor() =>
        new ConfigPrueba($"Data Source=127.0.0.1,{PuertoLibre()};User ID=fotos_app;Password=x;Connect Timeout=2;TrustServerCertificate=True");

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public void Dispose() => Servidor.Dispose();

    private sealed record ConfigPrueba(string ConnectionString) : IAppConfig
    {
        public long CacheMaxBytes => 0;
        public string CacheDir => Path.GetTempPath();
        public string LogDir => Path.GetTempPath();
    }
}

[CollectionDefinition("servidores")]
public sealed class Servidores : ICollectionFixture<EntornoSql>;

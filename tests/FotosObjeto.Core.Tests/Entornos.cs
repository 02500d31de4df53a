using System.Net;
using System.Net.Sockets;
using FileServerStandIn;
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace FotosObjeto.Core.Tests;

/// <summary>
/// The SQL Server stand-in, started in this process, and the start-up table pointing at it, written
/// where AppConfig.Cargar looks for it (the working directory becomes a fresh folder first).
/// </summary>
public sealed class EntornoSql : IDisposable
{
    private readonly List<ServidorTds> _aparte = [];
    public ServidorTds Servidor { get; }
    public FileNotFoundException? SinTabla { get; }
    public IAppConfig Config { get; }

    public EntornoSql()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("fotos-arranque-").FullName);
        try { AppConfig.Cargar(); }
        catch (FileNotFoundException e) { SinTabla = e; }
        Servidor = NuevoServidor();
        if (SinTabla?.FileName is { } tabla) TablaArranque.Escribir(tabla, Servidor.Direccion);
        Config = AppConfig.Cargar();
    }

    /// <summary>The program's connection string pointed at a stand-in of its own, with fresh data.</summary>
    public IAppConfig Aparte()
    {
        var servidor = NuevoServidor();
        _aparte.Add(servidor);
        return new ConfigPrueba(new SqlConnectionStringBuilder(Config.ConnectionString) { DataSource = servidor.Direccion }.ConnectionString);
    }

    private static ServidorTds NuevoServidor() =>
        new(BaseDatos.DesdeSemilla(Path.Combine(AppContext.BaseDirectory, "semilla.json")));

    /// <summary>The SQL blob store as App.OnStartup wires it, for the given configuration.</summary>
    public static IBlobSqlStore StoreDe(IAppConfig cfg) =>
        new BlobSqlStore(new SqlFotoRepository(cfg), new SqlDocumentoRepository(cfg), cfg);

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

    public void Dispose()
    {
        Servidor.Dispose();
        _aparte.ForEach(s => s.Dispose());
    }

    private sealed record ConfigPrueba(string ConnectionString) : IAppConfig
    {
        public long CacheMaxBytes => 0;
        public string CacheDir => Path.GetTempPath();
        public string LogDir => Path.GetTempPath();
    }
}

/// <summary>The file-server stand-in, started in this process.</summary>
public sealed class EntornoArchivos : IAsyncLifetime
{
    public const string Token = "token-de-prueba";
    private static readonly int Puerto = EntornoSql.PuertoLibre();
    private readonly WebApplication _app = ServidorArchivos.Crear(Puerto, Token);

    public string UrlSubida => ServidorArchivos.UrlSubida(Puerto);
    public string UrlArchivos => ServidorArchivos.UrlArchivos(Puerto);

    public Task InitializeAsync() => _app.StartAsync();
    public async Task DisposeAsync() => await _app.DisposeAsync();
}

[CollectionDefinition("servidores")]
public sealed class Servidores : ICollectionFixture<EntornoSql>, ICollectionFixture<EntornoArchivos>;

/*
 * Integration tests for the HTTP blob store, run against the shared "servidores" fixtures: a SQL
 * environment and a file server that accepts uploads at UrlSubida and serves them under
 * UrlArchivos. ConfigHttp builds the HTTP configuration, Almacen turns it into a store through
 * AlmacenFactory, and Subir uploads a byte array as a stream. The tests cover the URL an upload
 * returns, download by URL or by relative name, the preview proxy for a client type, a rejected
 * token, the connection probe, and reading "sql:" locators from the engine. The last test saves
 * the configuration as parameters and reads it back through AlmacenProvider and ImageService.
 */
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Cache;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Data;
using FotosObjeto.Core.Domain;
using FotosObjeto.Core.Imaging;

namespace FotosObjeto.Core.Tests;

[Collection("servidores")]
public class HttpTests(EntornoSql sql, EntornoArchivos archivos)
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so the client is static to be shared
    /// by all of them.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// UrlImagenes has a trailing slash and UrlDocumentos does not, yet the expected URLs below
    /// have a single slash in both cases, so the store is expected to accept both forms. A non-null
    /// token replaces the fixture's valid one.
    /// </summary>
    private AlmacenConfig ConfigHttp(string? token = null) => new()
    {
        Proveedor = "HTTP",
        Http = new HttpConfig
        {
            UrlSubida = archivos.UrlSubida, Token = token ?? EntornoArchivos.Token,
            UrlImagenes = archivos.UrlArchivos + "/imagenes/", UrlDocumentos = archivos.UrlArchivos + "/documentos",
        },
    };

    /// <summary>
    /// tipoCliente is passed straight to the factory, which uses it to choose the preview proxy.
    /// </summary>
    private IAlmacenBlobs Almacen(AlmacenConfig cfg, string? tipoCliente = null) =>
        AlmacenFactory.Crear(cfg, Http, EntornoSql.StoreDe(sql.Config), tipoCliente);

    /// <summary>
    /// The content type is always octet-stream, and the stream is disposed only after SubirAsync
    /// has finished.
    /// </summary>
    private static async Task<string> Subir(IAlmacenBlobs almacen, byte[] datos, string clave, string ubicacion)
    {
        await using var ms = new MemoryStream(datos);
        return await almacen.SubirAsync(ms, clave, "application/octet-stream", ubicacion);
    }

    [Fact]
    public async Task Fotos_y_documentos_se_suben_y_se_leen_por_su_URL()
    {
        var almacen = Almacen(ConfigHttp());
        var foto = new byte[] { 1, 2, 3, 4 };
        // The key carries table and folio ("INVART/42/501.jpg"), but the returned URL keeps only
        // the file name under the location folder: .../imagenes/501.jpg.
        var urlFoto = await Subir(almacen, foto, "INVART/42/501.jpg", "imagenes");
        Assert.Equal($"{archivos.UrlArchivos}/imagenes/501.jpg", urlFoto);
        Assert.Equal(foto, await almacen.DescargarAsync(urlFoto));
        // An absolute URL is expected to come back from UrlPreview unchanged.
        Assert.Equal(urlFoto, almacen.UrlPreview(urlFoto)!.AbsoluteUri);

        var doc = "contrato"u8.ToArray();
        var urlDoc = await Subir(almacen, doc, "INVART/42/77.pdf", "documentos");
        Assert.Equal($"{archivos.UrlArchivos}/documentos/77.pdf", urlDoc);
        Assert.Equal(doc, await almacen.DescargarAsync(urlDoc));
    }

    [Fact]
    public async Task Un_locator_relativo_usa_UrlImagenes_y_el_proxy_envuelve_el_destino()
    {
        var almacen = Almacen(ConfigHttp());
        var datos = new byte[] { 9, 8, 7 };
        await Subir(almacen, datos, "INVART/42/502.png", "imagenes");
        // A relative locator is resolved against UrlImagenes, so "/502.png" does not produce a
        // double slash.
        Assert.Equal($"{archivos.UrlArchivos}/imagenes/502.png", almacen.UrlPreview("/502.png")!.AbsoluteUri);
        Assert.Equal(datos, await almacen.DescargarAsync("502.png"));

        // The padded value " obrovan " is still expected to select the proxy.
        var conProxy = Almacen(ConfigHttp(), tipoCliente: " obrovan ");
        // The target URL is escaped with Uri.EscapeDataString and passed as the url query
        // parameter of the proxy page.
        Assert.Equal("https://recursos.obrovan.example/ver.php?url="
                     + Uri.EscapeDataString($"{archivos.UrlArchivos}/imagenes/502.png"),
            conProxy.UrlPreview("502.png")!.AbsoluteUri);
    }

    [Fact]
    public async Task Token_equivocado_y_prueba_de_conexion()
    {
        // With a token the server rejects, the upload fails with an IOException carrying this
        // exact message.
        var error = await Assert.ThrowsAsync<IOException>(() =>
            Subir(Almacen(ConfigHttp("otro")), new byte[] { 1 }, "INVART/42/503.jpg", "imagenes"));
        Assert.Equal("Token de autenticación inválido.", error.Message);

        Assert.True(await Almacen(ConfigHttp()).ProbarAsync(default));
        // This configuration points at a local port on which no server is expected, so ProbarAsync
        // should report false rather than throw.
        var sinServidor = new AlmacenConfig
            { Proveedor = "HTTP", Http = new HttpConfig { UrlSubida = $"http://127.0.0.1:{EntornoSql.PuertoLibre()}/subir", Token = "t" } };
        Assert.False(await Almacen(sinServidor).ProbarAsync(default));
    }

    [Fact]
    public async Task Un_locator_sql_se_lee_del_motor_aunque_el_almacen_sea_HTTP()
    {
        // The photo row is created only to obtain an id for the engine-side binary.
        IFotoRepository fotos = new SqlFotoRepository(sql.Config);
        var id = await fotos.GuardaFotoAsync("1", "INVART", 43, "jpg");
        var datos = new byte[] { 5, 5, 5 };
        await EntornoSql.StoreDe(sql.Config).GuardarBinarioAsync("imagenes", id, datos, default);

        var almacen = Almacen(ConfigHttp());
        // A "sql:imagenes:{id}" locator is read from the SQL store even though the configured
        // provider is HTTP.
        Assert.Equal(datos, await almacen.DescargarAsync($"sql:imagenes:{id}"));
        // An engine locator has no URL a browser could open, so no preview is given.
        Assert.Null(almacen.UrlPreview($"sql:imagenes:{id}"));
    }

    [Fact]
    public async Task ImageService_muestra_una_foto_guardada_en_el_servidor_de_archivos()
    {
        var cfg = sql.Aparte();
        IParametrosRepository pars = new SqlParametrosRepository(cfg);
        await pars.GuardarAsync(ConfigHttp());
        // AlmacenProvider reads the parameters saved just above to decide which store ObtenerAsync
        // returns.
        IAlmacenProvider proveedor = new AlmacenProvider(pars, Http, EntornoSql.StoreDe(cfg), new Auth.SqlClienteErp(cfg));
        IFotoRepository fotos = new SqlFotoRepository(cfg);

        var id = await fotos.GuardaFotoAsync("1", "CLIENTES", 15, "jpg");
        // Only the first four bytes of a JPEG signature, not a full image; the service is expected
        // to return them unchanged.
        var datos = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 };
        var url = await Subir(await proveedor.ObtenerAsync(), datos, $"CLIENTES/15/{id}.jpg", "imagenes");
        // Storing the URL on the row makes TraeFotosAsync report the photo's origin as UrlExterna.
        await fotos.ActualizaUrlFotoAsync(id, url);

        var foto = Assert.Single(await fotos.TraeFotosAsync("CLIENTES", 15));
        Assert.Equal(OrigenImagen.UrlExterna, foto.Origen);
        // The disk cache lives in a new temporary folder with a limit of 1 << 20 = 1,048,576
        // bytes.
        IImageService imagenes = new ImageService(fotos, new DiskImageCache(Directory.CreateTempSubdirectory().FullName, 1 << 20), proveedor);
        Assert.Equal(datos, await imagenes.ObtenerImagenAsync(foto));
    }
}

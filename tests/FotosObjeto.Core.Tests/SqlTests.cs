/*
 * Integration tests against the SQL Server fixture. They cover photo and document repositories,
 * stored parameters, permissions and the ERP client type. The Fotos, Documentos and Store
 * properties build a new instance on every access from the shared entorno.Config. AgregarFoto
 * follows the add-photo order: insert the row to get an id, take the store from AlmacenProvider,
 * upload with the key "{Tabla}/{Folio}/{id}.{ext}", then write the returned locator back to the
 * row. La_configuracion_se_guarda_y_decide_el_almacen wraps the ERP client in ClienteContado to
 * count how often the provider asks for the client type.
 */
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Auth;
using FotosObjeto.Core.Cache;
using FotosObjeto.Core.Data;
using FotosObjeto.Core.Domain;
using FotosObjeto.Core.Imaging;
using Microsoft.Data.SqlClient;
using SkiaSharp;

namespace FotosObjeto.Core.Tests;

[Collection("servidores")]
public class SqlTests(EntornoSql entorno)
{
    /// <summary>
    /// Every test works on table INVART and folio 42; folio 999 stands for an object with no data.
    /// </summary>
    private const string Tabla = "INVART";
    private const int Folio = 42;
    private static readonly HttpClient Http = new();

    private IFotoRepository Fotos => new SqlFotoRepository(entorno.Config);
    private IDocumentoRepository Documentos => new SqlDocumentoRepository(entorno.Config);
    private IBlobSqlStore Store => EntornoSql.StoreDe(entorno.Config);

    /// <summary>
    /// A caller can pass its own IClienteErp, such as ClienteContado, to observe the provider's
    /// calls.
    /// </summary>
    private IAlmacenProvider Proveedor(IClienteErp? cliente = null) =>
        new AlmacenProvider(new SqlParametrosRepository(entorno.Config), Http, Store, cliente ?? new SqlClienteErp(entorno.Config));

    /// <summary>
    /// Builds a real 4×3 teal image encoded at quality 90, small enough to check its size after
    /// decoding.
    /// </summary>
    private static byte[] Imagen(SKEncodedImageFormat formato)
    {
        using var bmp = new SKBitmap(4, 3);
        bmp.Erase(SKColors.Teal);
        using var img = SKImage.FromBitmap(bmp);
        return img.Encode(formato, 90).ToArray();
    }

    /// <summary>The add-photo path of MainViewModel.AgregarDesdeRutaAsync.</summary>
    private async Task<int> AgregarFoto(byte[] contenido, string ext)
    {
        // The row is inserted first because its id is part of the upload key.
        var id = await Fotos.GuardaFotoAsync("1", Tabla, Folio, ext);
        var blobs = await Proveedor().ObtenerAsync();
        string locator;
        await using (var fs = new MemoryStream(contenido))
            locator = await blobs.SubirAsync(fs, $"{Tabla}/{Folio}/{id}.{ext}", "image/" + ext, "imagenes");
        // With the default SQL configuration the locator written back has the form
        // "sql:imagenes:{id}".
        await Fotos.ActualizaUrlFotoAsync(id, locator);
        return id;
    }

    [Fact]
    public void El_arranque_lee_el_servidor_de_la_tabla_del_ERP()
    {
        Assert.NotNull(entorno.SinTabla);
        Assert.True(File.Exists(entorno.SinTabla!.FileName));
        // The connection built at startup is expected to point at the fixture server and log in as
        // "fotos_app".
        var cs = new SqlConnectionStringBuilder(entorno.Config.ConnectionString);
        Assert.Equal(entorno.Servidor.Direccion, cs.DataSource);
        Assert.Equal("fotos_app", cs.UserID);
    }

    [Fact]
    public async Task Fotos_se_agregan_listan_muestran_marcan_y_borran()
    {
        var webp = Imagen(SKEncodedImageFormat.Webp);
        var png = Imagen(SKEncodedImageFormat.Png);
        var idWebp = await AgregarFoto(webp, "webp");
        var idPng = await AgregarFoto(png, "png");

        var lista = await Fotos.TraeFotosAsync(Tabla, Folio);
        var fotoWebp = Assert.Single(lista, f => f.Id == idWebp);
        Assert.Equal($"sql:imagenes:{idWebp}", fotoWebp.UrlExterna);
        Assert.Equal(OrigenImagen.ServidorSql, fotoWebp.Origen);

        IImageService imagenes = new ImageService(Fotos, new DiskImageCache(Directory.CreateTempSubdirectory().FullName, 1 << 20), Proveedor());
        // The WebP photo is expected back as PNG: it decodes to 4×3 and starts with the PNG
        // signature, while the PNG photo comes back byte for byte.
        var mostrada = await imagenes.ObtenerImagenAsync(fotoWebp);
        using (var bmp = SKBitmap.Decode(mostrada))
            Assert.Equal((4, 3), (bmp.Width, bmp.Height));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, mostrada[..4]);
        Assert.Equal(png, await imagenes.ObtenerImagenAsync(Assert.Single(lista, f => f.Id == idPng)));

        // Marking a second photo as principal clears the first, so only idPng remains principal.
        await Fotos.MarcaPrincipalAsync(idWebp);
        await Fotos.MarcaPrincipalAsync(idPng);
        lista = await Fotos.TraeFotosAsync(Tabla, Folio);
        Assert.True(Assert.Single(lista, f => f.Id == idPng).EsPrincipal);
        Assert.False(Assert.Single(lista, f => f.Id == idWebp).EsPrincipal);

        await Fotos.BorraFotoAsync(idWebp);
        Assert.DoesNotContain(await Fotos.TraeFotosAsync(Tabla, Folio), f => f.Id == idWebp);
        // An existing folio gets a caption with the article's name, and a missing one (999) gets
        // the plain "Imágenes".
        Assert.Equal("Imágenes del Artículo Taladro Percutor", await Fotos.ConsultaOrigenAsync(Tabla, Folio));
        Assert.Equal("Imágenes", await Fotos.ConsultaOrigenAsync(Tabla, 999));
    }

    [Fact]
    public async Task Documentos_se_agregan_descargan_y_borran()
    {
        var contenido = "%PDF-1.4 cotización"u8.ToArray();
        // The type label comes from FormatoDocumento.Etiqueta, which gives "Documento Acrobat PDF"
        // for "pdf".
        var id = await Documentos.GuardaDocumentoAsync(Tabla, Folio, "Manual de uso", "pdf",
            FormatoDocumento.Etiqueta("pdf"), "7", "Revisión técnica", contenido.Length);
        var store = await Proveedor().ObtenerAsync();
        string locator;
        await using (var fs = new MemoryStream(contenido))
            locator = await store.SubirAsync(fs, $"{Tabla}/{Folio}/{id}.pdf", "application/pdf", "documentos");
        await Documentos.ActualizaUbicacionAsync(id, locator);

        var doc = Assert.Single(await Documentos.TraeDocumentosAsync(Tabla, Folio), d => d.Id == id);
        Assert.Equal(("Manual de uso", "Documento Acrobat PDF", "Revisión técnica", contenido.Length),
            (doc.Nombre, doc.Tipo, doc.Comentarios, doc.Tamano));
        // The locator returned by the SQL store makes the document count as having an engine-side
        // file.
        Assert.True(doc.TieneArchivoSql);
        Assert.Equal(contenido, await store.DescargarAsync($"sql:documentos:{id}"));

        await Documentos.BorraDocumentoAsync(id);
        Assert.DoesNotContain(await Documentos.TraeDocumentosAsync(Tabla, Folio), d => d.Id == id);
    }

    [Fact]
    public async Task La_configuracion_se_guarda_y_decide_el_almacen()
    {
        IParametrosRepository pars = new SqlParametrosRepository(entorno.Config);
        // Before any parameters are saved, reading them yields the SQL provider.
        Assert.Equal("SQL", (await pars.LeerAsync()).ProveedorNormalizado);

        await pars.GuardarAsync(new AlmacenConfig
        {
            Proveedor = "HTTP",
            Http = new HttpConfig { UrlSubida = "http://127.0.0.1:1/subir", Token = "contraseña-ñandú€", UrlImagenes = "http://127.0.0.1:1/img" },
        });
        var leida = await pars.LeerAsync();
        Assert.Equal(("HTTP", "contraseña-ñandú€"), (leida.ProveedorNormalizado, leida.Http!.Token));

        var cliente = new ClienteContado(new SqlClienteErp(entorno.Config));
        var http = await Proveedor(cliente).ObtenerAsync();
        Assert.IsType<HttpAlmacenBlobs>(http);
        // Building the HTTP store asks the ERP for the client type exactly once.
        Assert.Equal(1, cliente.Llamadas);

        await pars.GuardarAsync(new AlmacenConfig());
        // With the default configuration saved again, the SQL store is chosen and the count stays
        // at 1, so the SQL path never asks for the client type.
        Assert.IsType<SqlAlmacenBlobs>(await Proveedor(cliente).ObtenerAsync());
        Assert.Equal(1, cliente.Llamadas);

        Assert.True(await Store.ProbarAsync(default));
        // A configuration with no reachable server makes the probe return false rather than throw.
        Assert.False(await EntornoSql.StoreDe(EntornoSql.SinServidor()).ProbarAsync(default));
    }

    [Fact]
    public async Task Permisos_y_tipo_de_cliente_vienen_del_ERP()
    {
        IPermisos permisos = new SqlPermisos(entorno.Config);
        // User 7 may configure photos and user 8 may not, according to the fixture's ERP data.
        Assert.True(await permisos.PuedeConfigurarFotosAsync(7));
        Assert.False(await permisos.PuedeConfigurarFotosAsync(8));

        Assert.Equal("Mayorista", await new SqlClienteErp(entorno.Config).ObtenerTipoClienteAsync(default));
        // Without a server the client type comes back as an empty string instead of an exception.
        Assert.Equal("", await new SqlClienteErp(EntornoSql.SinServidor()).ObtenerTipoClienteAsync(default));
    }

    /// <summary>
    /// Wraps a real IClienteErp and counts each call before passing it through unchanged.
    /// </summary>
    private sealed class ClienteContado(IClienteErp real) : IClienteErp
    {
        public int Llamadas { get; private set; }

        public Task<string?> ObtenerTipoClienteAsync(CancellationToken ct)
        {
            Llamadas++;
            return real.ObtenerTipoClienteAsync(ct);
        }
    }
}

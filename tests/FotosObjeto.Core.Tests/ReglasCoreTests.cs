/*
 * Unit tests that need no server. They check command-line and text-file launch arguments, parsing
 * and serializing the store configuration, the factory's choice of store, eviction in the disk
 * image cache, the rules on documents, formats and photo origin, and creation of the log file.
 * CarpetaTemporal gives every test a unique path under the temp folder and leaves it to the test
 * to create it.
 */
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Cache;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Domain;
using FotosObjeto.Core.Logging;

namespace FotosObjeto.Core.Tests;

public class ReglasCoreTests
{
    /// <summary>
    /// The GUID in "N" format is 32 hex digits without hyphens, so paths never collide between
    /// runs; nothing is created here.
    /// </summary>
    private static string CarpetaTemporal() =>
        Path.Combine(Path.GetTempPath(), "fotos-pruebas-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void LaunchArgs_lee_argumentos_o_el_txt_y_rechaza_lo_invalido()
    {
        var txt = CarpetaTemporal() + ".txt";
        // The text file does not exist yet, so this result comes from the arguments alone.
        Assert.Equal(new LaunchArgs("INVART", 42, 7), LaunchArgs.Parse(new[] { "INVART", "42", "7" }, txt));

        // The file form is the same three values separated by '|'.
        File.WriteAllText(txt, "CLIENTES|15|3");
        Assert.Equal(new LaunchArgs("CLIENTES", 15, 3), LaunchArgs.Parse(Array.Empty<string>(), txt));
        File.Delete(txt);

        // A non-numeric folio is rejected, and so are empty arguments once the text file has been
        // deleted.
        Assert.Throws<ArgumentException>(() => LaunchArgs.Parse(new[] { "INVART", "x" }, txt));
        Assert.Throws<ArgumentException>(() => LaunchArgs.Parse(Array.Empty<string>(), txt));
    }

    [Fact]
    public void AlmacenConfig_parsea_y_serializa()
    {
        // Blank text yields the default configuration, whose normalized provider is "SQL".
        Assert.Equal("SQL", AlmacenConfig.Parse("  ").ProveedorNormalizado);
        Assert.Throws<AlmacenConfigException>(() => AlmacenConfig.Parse("{ no es json"));

        var cfg = new AlmacenConfig
        {
            Proveedor = "http",
            Http = new HttpConfig { UrlSubida = "http://srv/subir", Token = "t", UrlImagenes = "http://srv/img" },
        };
        // Round trip through ToJson: "http" comes back normalized to "HTTP", and the unset
        // UrlDocumentos stays null.
        var leida = AlmacenConfig.Parse(cfg.ToJson());
        Assert.Equal("HTTP", leida.ProveedorNormalizado);
        Assert.Equal("http://srv/subir", leida.Http!.UrlSubida);
        Assert.Equal("t", leida.Http.Token);
        Assert.Equal("http://srv/img", leida.Http.UrlImagenes);
        Assert.Null(leida.Http.UrlDocumentos);
    }

    [Fact]
    public void AlmacenFactory_elige_el_almacen_o_rechaza_la_configuracion()
    {
        using var http = new HttpClient();
        // A null store is enough because these checks only look at which type the factory builds
        // or whether it throws.
        IBlobSqlStore store = null!;
        Assert.IsType<SqlAlmacenBlobs>(AlmacenFactory.Crear(new AlmacenConfig(), http, store));
        var conToken = new AlmacenConfig
            { Proveedor = "HTTP", Http = new HttpConfig { UrlSubida = "http://srv/subir", Token = "t" } };
        Assert.IsType<HttpAlmacenBlobs>(AlmacenFactory.Crear(conToken, http, store));

        // An HTTP configuration without a token is rejected, and so is an unknown provider.
        var sinToken = new AlmacenConfig { Proveedor = "HTTP", Http = new HttpConfig { UrlSubida = "http://srv/subir" } };
        Assert.Throws<AlmacenConfigException>(() => AlmacenFactory.Crear(sinToken, http, store));
        Assert.Throws<AlmacenConfigException>(() => AlmacenFactory.Crear(new AlmacenConfig { Proveedor = "FTP" }, http, store));
    }

    [Fact]
    public void DiskImageCache_devuelve_lo_guardado_y_desaloja_lo_menos_leido()
    {
        // The limit is 25 bytes, so two 10-byte entries fit (20) and a third (30) forces an
        // eviction.
        var cache = new DiskImageCache(CarpetaTemporal(), maxBytes: 25);
        cache.Put("a", new byte[10]);
        // The pauses keep the access times of the entries apart, so the least recently read entry
        // is unambiguous.
        Thread.Sleep(30);
        cache.Put("b", new byte[10]);
        Thread.Sleep(30);
        Assert.Equal(10, cache.Get("a")!.Length);   // "a" queda como la más reciente
        Thread.Sleep(30);
        cache.Put("c", new byte[10]);               // 30 bytes > 25: sale "b"

        Assert.Null(cache.Get("b"));
        Assert.NotNull(cache.Get("a"));
        Assert.NotNull(cache.Get("c"));
    }

    [Fact]
    public void Reglas_de_documento_formato_y_origen_de_foto()
    {
        // Only the extension and the URL vary; every other field is a fixed filler.
        Documento Doc(string ext, string? url) =>
            new(1, "", "n", ext, "", DateTime.Today, "", 0, url, false);

        // ".PDF " still counts as previewable, so case, the leading dot and spaces are ignored;
        // "dwg" does not.
        Assert.True(Doc(".PDF ", null).EsPrevisualizable);
        Assert.False(Doc("dwg", null).EsPrevisualizable);
        // Leading spaces and an upper-case scheme still count as cloud; a "sql:" locator and a
        // null URL do not.
        Assert.True(Doc("pdf", "  HTTPS://srv/a.pdf").EstaEnNube);
        Assert.False(Doc("pdf", "sql:documentos:1").EstaEnNube);
        Assert.False(Doc("pdf", null).EstaEnNube);

        Assert.Equal("Documento de Word", FormatoDocumento.Etiqueta(".DOCX"));
        Assert.Equal("Imagen", FormatoDocumento.Etiqueta("webp"));
        // A null extension falls back to the "Otro" label.
        Assert.Equal("Otro", FormatoDocumento.Etiqueta(null!));

        // An http URL gives UrlExterna, while both a "sql:" locator and a null URL give
        // ServidorSql.
        Foto Foto(string? url) => new(1, "jpg", false, false, DateTime.Today, null, url);
        Assert.Equal(OrigenImagen.UrlExterna, Foto("http://srv/f.jpg").Origen);
        Assert.Equal(OrigenImagen.ServidorSql, Foto("sql:imagenes:1").Origen);
        Assert.Equal(OrigenImagen.ServidorSql, Foto(null).Origen);
    }

    [Fact]
    public void LogConfig_crea_la_carpeta_y_escribe_el_log()
    {
        // The "logs" folder does not exist yet, so LogConfig.Crear has to create it.
        var dir = Path.Combine(CarpetaTemporal(), "logs");
        // The using block disposes the logger before the file is read, so the written line is
        // expected to be on disk.
        using (var log = LogConfig.Crear(dir))
            log.Information("prueba {N}", 1);

        // Exactly one file matching "fotos-*.log" must appear.
        var archivo = Assert.Single(Directory.GetFiles(dir, "fotos-*.log"));
        Assert.Contains("prueba 1", File.ReadAllText(archivo));
    }
}

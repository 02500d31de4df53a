// Part of the SQL Server stand-in: the in-memory tables and the procedures FotosObjeto.Core calls.
// What the ERP owns (record origins, users allowed to configure, client type, API route) comes from
// the seed file.
using System.Text.Json;

namespace SqlServerStandIn;

public sealed record Origen(string Tabla, int Folio, string Texto);

public sealed record Semilla(List<Origen> Origenes, List<int> UsuariosConfiguran,
    string? TipoCliente, string? NombreCliente, string? RutaApi);

public sealed class BaseDatos(Semilla semilla)
{
    private sealed class Foto
    {
        public int Id; public string Tabla = "", Extension = "", Descripcion = ""; public int Folio;
        public bool Principal; public DateTime Fecha; public string? Url; public byte[]? Imagen;
    }

    private sealed class Documento
    {
        public int Id; public string Tabla = "", Nombre = "", Extension = "", Tipo = "", Autor = "", Comentarios = "";
        public int Folio, Tamano; public DateTime Fecha; public string? Url; public byte[]? Archivo;
    }

    private readonly object _lock = new();
    private readonly List<Foto> _fotos = [];
    private readonly List<Documento> _documentos = [];
    private int _ultimaFoto, _ultimoDocumento;
    private string? _configAlmacen;

    public static BaseDatos DesdeSemilla(string ruta) =>
        new(JsonSerializer.Deserialize<Semilla>(File.ReadAllText(ruta), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException($"Semilla vacía: {ruta}"));

    public Respuesta Ejecutar(SolicitudRpc s)
    {
        var r = new Respuesta();
        lock (_lock)
        {
            try { Procedimiento(s, r); }
            catch (Exception e) when (e is ArgumentException or InvalidCastException or NullReferenceException)
            {
                return new Respuesta().Error(e.Message).Done(0xFE, 0x0002);
            }
        }
        return r.Done(0xFE, 0);
    }

    private void Procedimiento(SolicitudRpc s, Respuesta r)
    {
        switch (s.Procedimiento.ToLowerInvariant())
        {
            case "fotos.consulta_origen_fotos":
                r.Escalar(Respuesta.Texto, semilla.Origenes.FirstOrDefault(o => EsDe(o.Tabla, o.Folio, s))?.Texto);
                break;
            case "fotos.trae_fotos_elemento":
                r.Tabla([("foto", Respuesta.Int), ("extension", Respuesta.Texto), ("es_princip", Respuesta.Bit),
                         ("fecha_registro", Respuesta.Fecha), ("descripcion", Respuesta.Texto), ("URL_foto", Respuesta.Texto)],
                    _fotos.Where(f => EsDe(f.Tabla, f.Folio, s))
                          .Select(f => new object?[] { f.Id, f.Extension, f.Principal, f.Fecha, f.Descripcion, f.Url }));
                break;
            case "fotos.trae_foto_binaria":
                r.Escalar(Respuesta.Binario, FotoDe(s)?.Imagen);
                break;
            case "fotos.guarda_foto":
                var foto = new Foto
                {
                    Id = ++_ultimaFoto, Tabla = s.Texto("cTabla")!, Folio = s.Entero("nClave"),
                    Extension = s.Texto("cExtension") ?? "", Principal = s.Bit("lPrincipal"), Fecha = DateTime.Now,
                };
                _fotos.Add(foto);
                r.Retorno(s.Parametro("nFoto"), foto.Id);
                break;
            case "fotos.borra_foto":
                _fotos.RemoveAll(f => f.Id == s.Entero("nFoto"));
                break;
            case "imagenes.fotos.actualiza_foto_binaria":
                Existente(FotoDe(s)).Imagen = (byte[]?)s.Parametro("Imagen").Valor;
                break;
            case "imagenes.fotos.actualiza_url_foto":
                var conUrl = Existente(FotoDe(s));
                (conUrl.Url, conUrl.Principal) = (s.Texto("cURL"), s.Bit("lPrincipal"));
                break;
            case "imagenes.fotos.marca_foto":
                var marcada = Existente(FotoDe(s));
                if (string.Equals(s.Texto("cTipo"), "Principal", StringComparison.OrdinalIgnoreCase))
                    foreach (var f in _fotos.Where(f => f.Tabla == marcada.Tabla && f.Folio == marcada.Folio))
                        f.Principal = f == marcada;
                break;
            case "fotos.consulta_parametros_ftp":
                r.Tabla([("ruta_API_2025", Respuesta.Texto)], [[semilla.RutaApi]]);
                break;
            case "fotos.trae_documentos_elemento":
                r.Tabla([("documento", Respuesta.Int), ("tipo", Respuesta.Texto), ("nombre_documento", Respuesta.Texto),
                         ("extension", Respuesta.Texto), ("autor", Respuesta.Texto), ("fecha_alta", Respuesta.Fecha),
                         ("comentarios", Respuesta.Texto), ("tamano", Respuesta.Int), ("ubicacion_URL", Respuesta.Texto),
                         ("tiene_archivo", Respuesta.Int)],
                    _documentos.Where(d => EsDe(d.Tabla, d.Folio, s))
                        .Select(d => new object?[] { d.Id, d.Tipo, d.Nombre, d.Extension, d.Autor, d.Fecha,
                                                     d.Comentarios, d.Tamano, d.Url, d.Archivo is null ? 0 : 1 }));
                break;
            case "fotos.guarda_documento_objeto":
                var doc = new Documento
                {
                    Id = ++_ultimoDocumento, Tabla = s.Texto("cTabla")!, Folio = s.Entero("nFolio"),
                    Nombre = s.Texto("cNombre") ?? "", Extension = s.Texto("cExtension") ?? "", Tipo = s.Texto("cTipo") ?? "",
                    Autor = s.Texto("cAutor") ?? "", Comentarios = s.Texto("cComentarios") ?? "",
                    Tamano = s.Entero("nTamano"), Fecha = DateTime.Now,
                };
                _documentos.Add(doc);
                r.Retorno(s.Parametro("nDocumento"), doc.Id);
                break;
            case "fotos.trae_documento_binario":
                r.Escalar(Respuesta.Binario, DocumentoDe(s)?.Archivo);
                break;
            case "fotos.actualiza_documento_binario":
                Existente(DocumentoDe(s)).Archivo = (byte[]?)s.Parametro("Documento").Valor;
                break;
            case "fotos.actualiza_ubicacion_documento":
                Existente(DocumentoDe(s)).Url = s.Texto("cUrl");
                break;
            case "fotos.borra_documento_objeto":
                _documentos.RemoveAll(d => d.Id == s.Entero("nDocumento"));
                break;
            case "imagenes.fotos.consulta_config_almacen":
                r.Escalar(Respuesta.Texto, _configAlmacen);
                break;
            case "imagenes.fotos.guarda_config_almacen":
                _configAlmacen = (string?)s.Parametro("json").Valor;
                break;
            case "fotos.puede_configurar_fotos":
                r.Retorno(s.Parametro("lPuede"), semilla.UsuariosConfiguran.Contains(s.Entero("nUsuario")));
                break;
            case "fotos.consulta_tipo_cliente":
                r.Retorno(s.Parametro("cTipo"), semilla.TipoCliente).Retorno(s.Parametro("cNombre"), semilla.NombreCliente);
                break;
            default:
                throw new ArgumentException($"Could not find stored procedure '{s.Procedimiento}'.");
        }
    }

    private static bool EsDe(string tabla, int folio, SolicitudRpc s) =>
        folio == s.Entero("nFolio") && string.Equals(tabla, s.Texto("cTabla"), StringComparison.OrdinalIgnoreCase);

    private Foto? FotoDe(SolicitudRpc s) => _fotos.Find(f => f.Id == s.Entero("nFoto"));
    private Documento? DocumentoDe(SolicitudRpc s) => _documentos.Find(d => d.Id == s.Entero("nDocumento"));

    private static T Existente<T>(T? fila) where T : class =>
        fila ?? throw new ArgumentException("El registro no existe.");
}

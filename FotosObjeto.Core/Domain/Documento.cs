using System.Text.Json.Serialization;

namespace FotosObjeto.Core.Domain;

public sealed record Documento(
    int      Id,
    string   Tipo,
    string   Nombre,
    string   Extension,
    string   Autor,
    DateTime FechaAlta,
    string   Comentarios,
    int      Tamano,
    string?  UbicacionUrl,
    bool     TieneArchivoSql)
{
    /// <summary>Extensiones que se previsualizan en el viewer (analogo a VALIDO).</summary>
    // RTF/DWG/DWX/EML no se pueden previsualizar de forma nativa; se descargan para
    // abrirlos con su aplicacion asociada (el Word de RTF, AutoCAD de DWG, etc.).
    private static readonly HashSet<string> Previsualizables = new(StringComparer.OrdinalIgnoreCase)
        { "pdf", "png", "jpg", "jpeg", "gif", "bmp", "webp", "txt" };

    /// <summary>
    /// Extensión normalizada (sin punto, minúsculas) para que no falle si en la BD
    /// quedó guardada con punto (ej. ".jpeg" → "jpeg", ".pdf" → "pdf").
    /// </summary>
    public string ExtNormalizada => Extension.Trim().TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// Matches on the normalized extension, so ".PDF" and "pdf" both count.
    /// </summary>
    public bool EsPrevisualizable => Previsualizables.Contains(ExtNormalizada);

    /// <summary>
    /// Only an http or https prefix counts as cloud. Leading spaces are ignored. A null URL or a
    /// local path gives false.
    /// </summary>
    public bool EstaEnNube => UbicacionUrl?.TrimStart()
        .StartsWith("http", StringComparison.OrdinalIgnoreCase) ?? false;
}

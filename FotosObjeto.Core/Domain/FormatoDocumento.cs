namespace FotosObjeto.Core.Domain;

/// <summary>
/// Etiqueta legible del tipo de componente por extensión (analogo a DevuelveTipoComp),
/// para mostrar "Documento Acrobat PDF" en lugar de solo "pdf".
/// </summary>
public static class FormatoDocumento
{
    /// <summary>
    /// Null becomes empty and falls to "Otro", like any unlisted extension. Normalization matches
    /// ExtNormalizada, so ".DOCX" gives "Documento de Word".
    /// </summary>
    public static string Etiqueta(string extension) =>
        (extension ?? "").Trim().TrimStart('.').ToLowerInvariant() switch
        {
            "pdf"                                 => "Documento Acrobat PDF",
            "doc" or "docx"                       => "Documento de Word",
            "xls" or "xlw" or "xlsx"              => "Hoja de Cálculo de Excel",
            "ppt" or "pps" or "pptx"              => "Presentación PowerPoint",
            "rtf"                                 => "Documento RTF",
            "dwg" or "dwx"                        => "Plano AutoCAD",
            "eml"                                 => "Mensaje de Correo EML",
            "txt"                                 => "Documento de texto",
            "jpg" or "bmp" or "gif" or "png" or "jpeg" or "webp" => "Imagen",
            _                                     => "Otro",
        };
}

/*
 * Photo record that derives its image origin from its external URL.
 */
using System.Text.Json.Serialization;

namespace FotosObjeto.Core.Domain;

public sealed record Foto(
    int      Id,
    string   Extension,
    bool     EsPrincipal,
    bool     EsMovil,
    DateTime FechaRegistro,
    string?  Descripcion,
    string?  UrlExterna)
{
    /// <summary>
    /// Null or non-http URLs fall back to the ServidorSql origin.
    /// </summary>
    public OrigenImagen Origen => UrlExterna?.TrimStart().StartsWith("http",
        StringComparison.OrdinalIgnoreCase) == true
        ? OrigenImagen.UrlExterna
        : OrigenImagen.ServidorSql;
}

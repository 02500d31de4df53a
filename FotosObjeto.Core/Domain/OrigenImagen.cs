namespace FotosObjeto.Core.Domain;

/// <summary>Origen físico de la imagen: en el servidor SQL o en una URL externa.</summary>
public enum OrigenImagen
{
    /// <summary>
    /// Values are explicit, so reordering members does not change 0 and 1.
    /// </summary>
    ServidorSql = 0,
    UrlExterna  = 1
}

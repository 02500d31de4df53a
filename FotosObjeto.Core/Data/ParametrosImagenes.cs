namespace FotosObjeto.Core.Data;

/// <summary>Parámetros de configuración de imágenes.</summary>
public sealed record ParametrosImagenes(string? RutaApi2025)
{
    /// <summary>
    /// A blank or whitespace-only route counts as not configured.
    /// </summary>
    public bool UsaApiWeb => !string.IsNullOrWhiteSpace(RutaApi2025);
}

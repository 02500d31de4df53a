/*
 * Immutable outcome of one update check. It formats itself as one status line: a day, month, year
 * and hour:minute stamp with Spanish month abbreviations, a middle dot, and a phrase chosen by the
 * result.
 */
namespace FotosObjeto.App.Update;

public sealed record EstadoActualizacion(
    DateTimeOffset Momento,
    ResultadoActualizacion Resultado,
    string? Version,
    string? Detalle)
{
    private static readonly string[] Mes =
    { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    /// <summary>
    /// Month runs 1–12, so minus one indexes the 12-entry array; the time is shown in the value's
    /// own offset.
    /// </summary>
    private string Fecha =>
        $"{Momento.Day:00} {Mes[Momento.Month - 1]} {Momento.Year} {Momento.Hour:00}:{Momento.Minute:00}";

    /// <summary>
    /// Fallo and any unlisted value fall to the last arm, which shows Detalle.
    /// </summary>
    private string Descripcion => Resultado switch
    {
        ResultadoActualizacion.AlDia => "Al día",
        ResultadoActualizacion.Descargada => $"Versión {Version} descargada; se aplica al cerrar",
        ResultadoActualizacion.NoInstalada => "La aplicación no corre desde el instalador",
        _ => $"No se pudo revisar: {Detalle}",
    };

    public string Texto => $"{Fecha} · {Descripcion}";
}

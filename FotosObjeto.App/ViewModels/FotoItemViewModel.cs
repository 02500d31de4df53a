using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using FotosObjeto.Core.Domain;

namespace FotosObjeto.App.ViewModels;

/// <summary>Item de la lista de fotos (capturas y documentos mezclados).</summary>
public sealed partial class FotoItemViewModel : ObservableObject
{
    public Foto Modelo { get; }
    public int Id => Modelo.Id;

    // Meses en español (compartido estático, evita alocar un array por item)
    private static readonly string[] Mes = { "Ene","Feb","Mar","Abr","May","Jun","Jul","Ago","Sep","Oct","Nov","Dic" };

    // Origen legible: onpremise = Servidor SQL, azure = En la nube.
    public string Origen => Modelo.Origen != OrigenImagen.UrlExterna ? "Servidor SQL" : "En la nube";
    /// <summary>
    /// Trim and TrimStart let ".PDF " and "pdf" map to the same colour.
    /// </summary>
    public string ColorBadge => Modelo.Extension.Trim().TrimStart('.').ToLowerInvariant() switch
    {
        "pdf" => "#E5484D",
        "doc" or "docx" => "#2563EB",
        "xls" or "xlsx" or "csv" => "#16A34A",
        "png" or "jpg" or "jpeg" or "gif" or "bmp" or "webp" => "#9333EA",
        "txt" => "#0891B2",
        _ => "#64748B",  // default (cualquier otra extensión)
    };
    public string FechaTexto => FormatoFecha(Modelo.FechaRegistro);
    /// <summary>
    /// Unlike ColorBadge, the leading dot is kept here, so ".pdf" shows as ".PDF".
    /// </summary>
    public string TipoTexto => Modelo.Extension.Trim().ToUpperInvariant();
    public string Comentarios => Modelo.Descripcion;

    public static string FormatoFecha(DateTime d) => $"{d.Day:00} {Mes[d.Month - 1]} {d.Year}";

    [ObservableProperty] private BitmapImage? _thumbnail;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PrincipalTexto))]
    private bool _esPrincipal;

    // Tamaño del blob asociado (bytes); 0 mientras no se conoce.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TamanoTexto))]
    private long _tamano;
    /// <summary>
    /// Computed from EsPrincipal, whose change notification also refreshes this text.
    /// </summary>
    public string PrincipalTexto => EsPrincipal ? "Sí" : "No";
    public string TamanoTexto => Tamano > 0 ? FormatoTamano(Tamano) : "—";

    public FotoItemViewModel(Foto modelo)
    {
        Modelo = modelo;
        // Copied once from the model, so later changes to EsPrincipal do not write back to Modelo.
        _esPrincipal = modelo.EsPrincipal;
    }

    /// <summary>
    /// Uses 1024 steps: 1536 gives "2 KB" because N0 rounds, and 1572864 gives "1.5 MB".
    /// </summary>
    private static string FormatoTamano(long bytes)
    {
        if (bytes < 1024) return $"{bytes:N0} bytes";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:N0} KB";
        var mb = kb / 1024.0;
        return $"{mb:N1} MB";
    }
}

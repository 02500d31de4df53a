/*
 * Prints one bitmap through the standard WPF print dialog and returns without printing if the user
 * cancels. The image is scaled uniformly to fit the printable area, centred, and drawn into a
 * DrawingVisual that becomes the print job.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FotosObjeto.App.Printing;

public interface IPrintService
{
    void Imprimir(BitmapSource imagen);
}

public sealed class PrintService : IPrintService
{
    public void Imprimir(BitmapSource imagen)
    {
        var pd = new PrintDialog();
        if (pd.ShowDialog() != true) return;

        var area = new Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight);
        // The smaller ratio makes the whole image fit; e.g. an 800×1000 area and a 1600×1000 image
        // give scale 0.5, drawn 800×500 at origin (0, 250).
        var escala = Math.Min(area.Width / imagen.Width, area.Height / imagen.Height);
        var ancho = imagen.Width * escala;
        var alto = imagen.Height * escala;
        var origen = new Point((area.Width - ancho) / 2, (area.Height - alto) / 2);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
            dc.DrawImage(imagen, new Rect(origen, new Size(ancho, alto)));

        pd.PrintVisual(visual, "FotosObjeto - Imagen");
    }
}

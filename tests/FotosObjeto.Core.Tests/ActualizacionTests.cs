using FotosObjeto.App.Update;
using FotosObjeto.Core.Config;
using Velopack;

namespace FotosObjeto.Core.Tests;

public class ActualizacionTests
{
    [Fact]
    public async Task Sin_instalador_el_chequeo_queda_NoInstalada_y_se_persiste()
    {
        VelopackApp.Build().Run();   // como App.OnStartup, antes de crear el UpdateManager
        var ruta = Path.Combine(Path.GetTempPath(), "fotos-pruebas-" + Guid.NewGuid().ToString("N"), "actualizacion.json");
        var servicio = new UpdateService(
            new VelopackGithubOrigen(FeedActualizaciones.RepoUrl, FeedActualizaciones.Token),
            new EstadoActualizacionStore(ruta));

        var estado = await servicio.ChequearAsync();

        Assert.Equal(ResultadoActualizacion.NoInstalada, estado.Resultado);
        var leido = new EstadoActualizacionStore(ruta).Leer();
        Assert.NotNull(leido);
        Assert.Equal(ResultadoActualizacion.NoInstalada, leido!.Resultado);
        Assert.EndsWith("La aplicación no corre desde el instalador", leido.Texto);
    }
}

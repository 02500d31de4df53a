/*
 * Starts the desktop app: it runs the Velopack install hooks, loads configuration and logging,
 * reads the launch arguments, registers services, view models and windows in a
 * dependency-injection container, then applies the saved theme and shows the main window. If
 * configuration or the launch arguments fail, it shows a message box and exits with code 1. Once
 * the window is visible, data loading and the update check run without being awaited. The user's
 * permission to configure is awaited last and assigned to the main view model.
 */
using FotosObjeto.App.Printing;
using FotosObjeto.App.Services;
using FotosObjeto.App.Theming;
using FotosObjeto.App.Update;
using FotosObjeto.App.ViewModels;
using FotosObjeto.App.Views;
using FotosObjeto.Core.Almacen;
using FotosObjeto.Core.Auth;
using FotosObjeto.Core.Cache;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Data;
using FotosObjeto.Core.Imaging;
using FotosObjeto.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace FotosObjeto.App;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        VelopackApp.Build().Run();   // handlers de instalación/desinstalación de Velopack; ANTES de todo
        base.OnStartup(e);

        // These are declared outside the try block so they stay usable after it. Each catch
        // returns, so the compiler accepts them as assigned.
        IAppConfig appConfig;
        Serilog.Core.Logger log;
        try
        {
            appConfig = AppConfig.Cargar();
            log = LogConfig.Crear(appConfig.LogDir);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo iniciar la configuración:\n" + ex.Message,
                "Fotos de Objetos", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1); return;
        }
        // This is registered only once the logger exists. Setting Handled keeps the application
        // running after an exception on the UI thread instead of ending the process.
        DispatcherUnhandledException += (_, args) =>
        {
            log.Error(args.Exception, "Excepción no controlada en la UI");
            MessageBox.Show("Ocurrió un error:\n\n" + args.Exception.Message,
                "Fotos de Objetos", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        LaunchArgs launch;
        // The fixed path is passed along with the command-line arguments. Any exception from
        // parsing counts as a missing element and closes the app.
        try { launch = LaunchArgs.Parse(e.Args, "C:\\CIE\\Parametros_Imagen.TXT"); }
        catch (Exception ex)
        {
            log.Error(ex, "Contrato de entrada inválido");
            MessageBox.Show("No se recibió el elemento a mostrar.\n" + ex.Message,
                "Fotos de Objetos", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1); return;
        }

        // A single client with a 60-second timeout is shared as a singleton by every service that
        // resolves it.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var services = new ServiceCollection();
        services.AddSingleton(appConfig);
        services.AddSingleton<ILogger>(log);
        services.AddSingleton(http);
        services.AddSingleton<IFotoRepository, SqlFotoRepository>();
        // The cache is built now with the configured directory and byte limit, not by the
        // container.
        services.AddSingleton<IImageCache>(new DiskImageCache(appConfig.CacheDir, appConfig.CacheMaxBytes));
        services.AddSingleton<IImageService, ImageService>();
        // The dialog service receives a factory instead of a window. Each call resolves a new
        // transient AgregarDocumentoWindow with its own transient view model, because a closed WPF
        // window cannot be shown again.
        services.AddSingleton<IDialogService>(sp => new DialogService(
            () => sp.GetRequiredService<AgregarDocumentoWindow>()));
        services.AddTransient<AgregarDocumentoViewModel>();
        services.AddTransient<AgregarDocumentoWindow>();
        services.AddSingleton<IPrintService, PrintService>();
        services.AddSingleton<UiStateService>();
        services.AddSingleton(launch);
        services.AddSingleton<IDocumentoRepository, SqlDocumentoRepository>();
        services.AddSingleton<IParametrosRepository, SqlParametrosRepository>();
        services.AddSingleton<IBlobSqlStore, BlobSqlStore>();
        services.AddSingleton<IAlmacenProvider, AlmacenProvider>();
        services.AddSingleton<IPermisos, SqlPermisos>();
        services.AddSingleton<IClienteErp, SqlClienteErp>();
        services.AddSingleton<IEstadoActualizacionStore, EstadoActualizacionStore>();
        services.AddSingleton<IOrigenActualizacion>(
            new VelopackGithubOrigen(FeedActualizaciones.RepoUrl, FeedActualizaciones.Token));
        services.AddSingleton<UpdateService>(sp => new UpdateService(
            sp.GetRequiredService<IOrigenActualizacion>(),
            sp.GetRequiredService<IEstadoActualizacionStore>(),
            sp.GetRequiredService<ILogger>()));
        services.AddTransient<DocumentosViewModel>();
        services.AddTransient<ConfiguracionViewModel>();
        services.AddTransient<ConfiguracionWindow>();
        services.AddTransient<MainViewModel>();

        // Nothing is resolved before this point. Singletons are created on first request from this
        // provider.
        var provider = services.BuildServiceProvider();
        log.Information("Arranque: tabla={Tabla} folio={Folio}", launch.Tabla, launch.Folio);

        // Tema (claro/oscuro) guardado, aplicado antes del primer render
        var ui = provider.GetRequiredService<UiStateService>();
        ThemeManager.Apply(ui.Load().Theme);

        var vm = provider.GetRequiredService<MainViewModel>();
        // The main window does not come from the container. It gets the UI state service and a
        // factory that resolves a fresh transient ConfiguracionWindow each time it is called.
        var window = new MainWindow(ui, () => provider.GetRequiredService<ConfiguracionWindow>()) { DataContext = vm };
        window.Show();
        _ = vm.CargarAsync();   // fire-and-forget desde el handler de UI del App
        _ = provider.GetRequiredService<UpdateService>().ChequearAsync();   // chequeo silencioso en arranque
        // This is the only await in OnStartup, so PuedeConfigurar keeps its default until the
        // check returns. Because the method is async void, an exception here reaches the
        // dispatcher handler above.
        vm.PuedeConfigurar = await provider.GetRequiredService<IPermisos>().PuedeConfigurarFotosAsync(launch.Usuario);
    }
}

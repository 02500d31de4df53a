/*
 * Code-behind for the main window. It persists the sidebar's collapsed state through
 * UiStateService and wires the view model's configuration request once the window has loaded. It
 * forwards a dropped file to the add-file command and opens help from a button or F1. The
 * persisted state is read in the constructor and read again after the configuration dialog closes.
 */
using System.Windows;
using System.Windows.Input;
using FotosObjeto.App.ViewModels;
using FotosObjeto.App.Theming;

namespace FotosObjeto.App.Views;

public partial class MainWindow : Window
{
    private readonly UiStateService _ui;
    private readonly Func<ConfiguracionWindow>? _configFactory;
    private UiState _estado;
    /// <summary>
    /// Sidebar widths in device-independent units, expanded versus collapsed to a narrow rail.
    /// </summary>
    private const double AnchoSidebarExpandido = 168;
    private const double AnchoSidebarRiel = 52;
    /// <summary>
    /// Set only by AplicarEstadoSidebar. Because it is a dependency property, XAML styles and
    /// bindings can react when the sidebar collapses.
    /// </summary>
    public static readonly DependencyProperty SidebarColapsadoProperty =
    DependencyProperty.Register(nameof(SidebarColapsado), typeof(bool), typeof(MainWindow),
    new PropertyMetadata(false));
    public bool SidebarColapsado
    {
        get => (bool)GetValue(SidebarColapsadoProperty);
        set => SetValue(SidebarColapsadoProperty, value);
    }

    public MainWindow(UiStateService ui, Func<ConfiguracionWindow>? configFactory = null)
    {
        _ui = ui;
        _configFactory = configFactory;
        _estado = ui.Load();
        InitializeComponent();
        // Must follow InitializeComponent because it touches the named elements BotonRiel and
        // SidebarBorder. It applies without animation so the window opens already at the stored
        // width.
        AplicarEstadoSidebar(_estado.SidebarColapsado, animar: false);
        // The DataContext is read on Loaded rather than here, so a view model assigned after
        // construction is still picked up.
        Loaded += OnCargada;
    }

    private void OnCargada(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.SolicitaConfiguracion += AbrirConfiguracion;
    }

    private void AbrirConfiguracion()
    {
        // Without a factory, the configuration request is ignored.
        if (_configFactory == null) return;
        var win = _configFactory();
        win.Owner = this;
        win.ShowDialog();
        // Re-aplica el efecto de sombra: la nueva paleta es un recurso distinto
        // y la sombra quedaría congelada en el tema anterior.
        VisorCard.SetResourceReference(UIElement.EffectProperty, "Shadow.Card");
        // Re-reads the stored UI state so later sidebar toggles start from what is persisted now,
        // not from the copy read at construction.
        _estado = _ui.Load();
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var archivos = (string[])e.Data.GetData(DataFormats.FileDrop);
        // Only the first dropped file is used; the rest are ignored, and nothing happens if the
        // command refuses it.
        if (archivos.Length > 0 && vm.AgregarArchivoCommand.CanExecute(archivos[0]))
            vm.AgregarArchivoCommand.Execute(archivos[0]);
    }
    private void AbrirAyuda()
    {
        var win = new AyudaWindow { Owner = this };
        win.ShowDialog();
    }
    private void OnAbrirAyuda(object sender, RoutedEventArgs e) => AbrirAyuda();
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            AbrirAyuda();
            // Marking the key handled stops F1 from being processed further up the tree.
            e.Handled = true;
        }
    }
    private void OnToggleSidebar(object sender, RoutedEventArgs e)
    {
        // Flips the stored flag rather than the dependency property, saves the updated record
        // copy, and then animates.
        var colapsado = !_estado.SidebarColapsado;
        _estado = _estado with { SidebarColapsado = colapsado };
        _ui.Save(_estado);
        AplicarEstadoSidebar(colapsado, animar: true);
    }
    private void AplicarEstadoSidebar(bool colapsado, bool animar)
    {
        SidebarColapsado = colapsado;
        BotonRiel.ToolTip = colapsado ? "Expandir menú" : "Colapsar menú";
        // For example, collapsing animates from the current width to 52, and expanding animates
        // back to 168.
        var ancho = colapsado ? AnchoSidebarRiel : AnchoSidebarExpandido;
        if (animar)
        {
            // La animación manda sobre el valor local mientras dura; al terminar
            // (FillBehavior.Stop) se libera y el valor local de
            // abajo pasa a ser el vigente — y arranca desde ese ancho la próxima vez.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(SidebarBorder.Width, ancho, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };
            SidebarBorder.Width = ancho;                       // valor final por si el sistema desactiva animaciones
            SidebarBorder.BeginAnimation(WidthProperty, anim);
        }
        else
        {
            // Passing null removes any animation still running, so the local width takes effect at
            // once.
            SidebarBorder.BeginAnimation(WidthProperty, null);
            SidebarBorder.Width = ancho;
        }
    }
}

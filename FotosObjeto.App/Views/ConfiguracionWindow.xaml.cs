/*
 * Settings window that loads its view model once shown and applies and saves the chosen theme as
 * soon as it changes.
 */
using FotosObjeto.App.ViewModels;
using FotosObjeto.App.Theming;
using System.Windows;
using System.Windows.Controls;

namespace FotosObjeto.App.Views;

public partial class ConfiguracionWindow : Window
{
    private readonly ConfiguracionViewModel _vm;
    private readonly UiStateService _ui;
    private bool _temaListo;

    public ConfiguracionWindow(ConfiguracionViewModel vm, UiStateService ui)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _ui = ui;
        // Selecting the saved theme raises SelectionChanged, so the flag is set only after that
        // selection. The view model load starts last.
        Loaded += async (_, _) => { ComboTema.SelectedValue = _ui.Load().Theme.ToString(); _temaListo = true; await _vm.CargarAsync(); };
    }

    private void OnTemaCambiado(object sender, SelectionChangedEventArgs e)
    {
        if (!_temaListo) return;   // no re-aplica mientras se carga el valor guardado
        if (ComboTema.SelectedValue is not string nombre) return;
        // Values that do not parse as a ThemeId are ignored.
        if (!Enum.TryParse<ThemeId>(nombre, out var id)) return;
        ThemeManager.Apply(id);
        // The current state is reloaded and only Theme is replaced, so the other saved fields are
        // kept.
        _ui.Save(_ui.Load() with { Theme = id });
    }
}

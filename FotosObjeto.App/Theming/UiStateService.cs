/*
 * Persists the theme and the sidebar-collapsed flag as small JSON, by default ui.json in a
 * FotosObjeto folder under roaming AppData. Load falls back to the Linear theme with an expanded
 * sidebar when the file is missing, unreadable or malformed. Save ignores every error, so neither
 * call throws.
 */
using System.IO;
using System.Text.Json;

namespace FotosObjeto.App.Theming;

public sealed record UiState(ThemeId Theme, bool SidebarColapsado);

public sealed class UiStateService
{
    private static readonly UiState Defecto = new(ThemeId.Linear, false);
    private readonly string _ruta;

    public UiStateService() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "FotosObjeto", "ui.json"))
    { }

    public UiStateService(string ruta) => _ruta = ruta;

    public UiState Load()
    {
        try
        {
            if (!File.Exists(_ruta)) return Defecto;
            var json = File.ReadAllText(_ruta);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var theme = ThemeId.Linear;
            // Theme names match case-insensitively, and an unknown name keeps Linear; numeric
            // strings such as "2" also parse.
            if (root.TryGetProperty("theme", out var t) && t.ValueKind == JsonValueKind.String
                && Enum.TryParse(t.GetString(), true, out ThemeId parsed))
                theme = parsed;
            // Only a JSON true collapses the sidebar; false, a string or a missing key all mean
            // expanded.
            var colapsado = root.TryGetProperty("sidebarColapsado", out var sc)
                            && sc.ValueKind == JsonValueKind.True;
            return new UiState(theme, colapsado);
        }
        catch { return Defecto; }
    }

    public void Save(UiState estado)
    {
        try
        {
            var dir = Path.GetDirectoryName(_ruta);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(new
            {
                theme = estado.Theme.ToString(),
                sidebarColapsado = estado.SidebarColapsado
            });
            File.WriteAllText(_ruta, json);
        }
        catch { /* cosmético: nunca falla la app */ }
    }
}

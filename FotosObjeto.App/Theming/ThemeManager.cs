/*
 * Switches the theme by loading Themes/Tokens.{id}.xaml. It replaces the first merged dictionary
 * whose source contains "Tokens.", or inserts the new one at the front when none matches.
 */
using System.Windows;

namespace FotosObjeto.App.Theming;

public enum ThemeId { Linear, Stripe, Terminal, Editorial }

public static class ThemeManager
{
    public static void Apply(ThemeId id)
    {
        var dict = new ResourceDictionary { Source = new Uri($"Themes/Tokens.{id}.xaml", UriKind.Relative) };
        var merged = Application.Current.Resources.MergedDictionaries;
        for (var i = 0; i < merged.Count; i++)
        {
            var src = merged[i].Source?.OriginalString;
            if (src != null && src.Contains("Tokens.")) { merged[i] = dict; return; }
        }
        merged.Insert(0, dict);
    }
}

/*
 * Two string constants, visible only inside this assembly.
 */
namespace FotosObjeto.Core.Config;

/// <summary>
/// Constantes locales.
/// </summary>
internal static class Secrets
{
    public const string SqlPassword = "<sql-password>";
    public const string GithubToken = "<github-token>";
}

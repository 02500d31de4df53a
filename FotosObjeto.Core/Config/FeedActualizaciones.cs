/*
 * Holds the update feed's repository address and an optional token, which Token returns only when
 * its constant is non-blank and lacks the "REEMPLAZAR_" prefix, otherwise null.
 */
namespace FotosObjeto.Core.Config;

/// <summary>
/// URL del feed de actualizaciones.
/// </summary>
public static class FeedActualizaciones
{
    public const string RepoUrl = "https://github.com/dorribex2000/fotos-objeto-releases";

    public static string? Token
    {
        get
        {
            const string token = "REEMPLAZAR_TOKEN_GITHUB";
            if (!string.IsNullOrWhiteSpace(token) && !token.StartsWith("REEMPLAZAR_"))
                return token;
            return null;
        }
    }
}

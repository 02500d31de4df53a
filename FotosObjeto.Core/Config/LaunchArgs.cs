namespace FotosObjeto.Core.Config;

/// <summary>La tabla y el folio del objeto con el que se abre la ventana de fotos.</summary>
public sealed record LaunchArgs(string Tabla, int Folio, int Usuario = 0)
{
    /// <summary>
    /// Resuelve los argumentos: o bien vienen como <c>app.exe Tabla Folio [Usuario]</c> en
    /// <paramref name="args"/>, o bien hay que leer el archivo TXT de respaldo.
    /// </summary>
    public static LaunchArgs Parse(string[] args, string txtFallbackPath)
    {
        // Two or more arguments always take precedence: the TXT file is not read even if it
        // exists. With a single argument, the code falls through to the TXT file.
        if (args.Length >= 2)
        {
            // A bad folio is fatal, but a missing or non-numeric user quietly becomes 0, which
            // later denies configuration permission.
            if (!int.TryParse(args[1].Trim(), out var folio))
                throw new ArgumentException($"Folio inválido en argumentos: '{args[1]}'.");
            var usuario = args.Length >= 3 && int.TryParse(args[2].Trim(), out var u) ? u : 0;
            return new LaunchArgs(args[0].Trim(), folio, usuario);
        }

        if (File.Exists(txtFallbackPath))
        {
            // The expected file content is "Tabla|Folio[|Usuario]" on one line. Extra fields after
            // the third are ignored.
            var parts = File.ReadAllText(txtFallbackPath).Split('|');
            if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out var folio))
            {
                var usuario = parts.Length >= 3 && int.TryParse(parts[2].Trim(), out var u) ? u : 0;
                return new LaunchArgs(parts[0].Trim(), folio, usuario);
            }
            throw new ArgumentException($"Formato inválido en '{txtFallbackPath}'.");
        }

        throw new ArgumentException("No se recibió tabla/folio ni por argumentos ni por el archivo TXT.");
    }
}

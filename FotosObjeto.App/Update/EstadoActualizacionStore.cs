/*
 * Keeps the latest update-check state as JSON in actualizacion.json under roaming AppData and
 * overwrites it on each save. Leer returns null when the file is absent, unparsable, or lacks a
 * valid momento or resultado, so damage reads as no history; version and detalle are optional
 * strings. Guardar creates the folder and ignores every failure.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace FotosObjeto.App.Update;

public sealed class EstadoActualizacionStore : IEstadoActualizacionStore
{
    private readonly string _ruta;

    public EstadoActualizacionStore() : this(RutaPorDefecto())
    {
    }

    public EstadoActualizacionStore(string ruta) => _ruta = ruta;

    private static string RutaPorDefecto() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FotosObjeto", "actualizacion.json");

    public EstadoActualizacion? Leer()
    {
        try
        {
            if (!File.Exists(_ruta)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(_ruta));
            var root = doc.RootElement;
            // Guardar writes the round-trip "O" format, and RoundtripKind parses it back with its
            // offset; a non-string momento makes GetString throw, which lands in the catch.
            if (!root.TryGetProperty("momento", out var m)
                || !DateTimeOffset.TryParse(m.GetString(), null,
                    DateTimeStyles.RoundtripKind, out var momento))
                return null;
            // Case-insensitive match against the enum names that Guardar writes.
            if (!root.TryGetProperty("resultado", out var r)
                || !Enum.TryParse<ResultadoActualizacion>(r.GetString(), true, out var resultado))
                return null;
            return new EstadoActualizacion(momento, resultado,
                Texto(root, "version"), Texto(root, "detalle"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing key, a JSON null (written by Guardar for absent values) and a non-string value all
    /// become null.
    /// </summary>
    private static string? Texto(JsonElement root, string nombre) =>
        root.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public void Guardar(EstadoActualizacion estado)
    {
        try
        {
            var dir = Path.GetDirectoryName(_ruta);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(new
            {
                momento = estado.Momento.ToString("O"),
                resultado = estado.Resultado.ToString(),
                version = estado.Version,
                detalle = estado.Detalle,
            });
            File.WriteAllText(_ruta, json);
        }
        catch
        {
            // el historial es cosmético; no debe romper el chequeo
        }
    }
}

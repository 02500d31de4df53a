using System.Text;

namespace FotosObjeto.Core.Config;

/// <summary>
/// Lector mínimo de archivos .dbf (dBase III). Solo lo necesario para este programa: leer campos de texto
/// plano. No implementa escritura, índices ni los tipos numéricos o fechas.
/// </summary>
internal static class LectorDbf
{
    private const byte FinDescriptores = 0x0D;
    private const byte RegistroBorrado = 0x2A;

    /// <summary>
    /// Lee el valor de un campo de texto del primer registro activo (no borrado) de una tabla .dbf.
    /// </summary>
    public static string LeerCampoTexto(string rutaDbf, string campo)
    {
        // The header fields read below are dBase little-endian values. BitConverter follows
        // machine byte order, so this relies on a little-endian host.
        var data = File.ReadAllBytes(rutaDbf);
        if (data.Length < 32) throw new InvalidDataException($"DBF inválido o vacío: {rutaDbf}");

        // Offset 4 holds the record count (uint32), offset 8 the header length and offset 10 the
        // record length (uint16 each).
        var registros = BitConverter.ToUInt32(data, 4);
        var inicioRegistros = BitConverter.ToUInt16(data, 8);
        var tamRegistro = BitConverter.ToUInt16(data, 10);

        // parsear descriptores de campo: desde offset 32 hasta el terminador 0x0D
        var campos = new List<(string nombre, int longitud)>();
        // Each descriptor is 32 bytes, with the name in the first 11 bytes and the length at byte
        // 16. Parsing stops at 0x0D or at the end of the data, so a truncated header yields fewer
        // fields instead of throwing.
        for (var ofs = 32; ofs + 32 <= data.Length && data[ofs] != FinDescriptores; ofs += 32)
        {
            var nombre = Encoding.ASCII.GetString(data, ofs, 11).TrimEnd('\0');
            var longitud = data[ofs + 16];
            campos.Add((nombre, longitud));
        }

        var idx = campos.FindIndex(c => string.Equals(c.nombre, campo, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) throw new InvalidDataException($"La tabla '{rutaDbf}' no tiene el campo '{campo}'.");
        // The +1 skips the deletion-flag byte that starts every record. For example, fields of
        // length 10, 5 and 8 put the third one at offset 1+10+5 = 16.
        var inicioCampo = campos.Take(idx).Sum(c => c.longitud) + 1;
        var largoCampo = campos[idx].longitud;

        for (uint i = 0; i < registros; i++)
        {
            var off = inicioRegistros + (int)i * tamRegistro;
            // A record running past the end of the file ends the scan. This then reports "no
            // active records" instead of reading out of range.
            if (off + tamRegistro > data.Length) break;
            if (data[off] == RegistroBorrado) continue;
            // Values are space-padded, so Trim removes the padding. Names are decoded as ASCII,
            // while values are decoded as Latin-1.
            return Encoding.Latin1.GetString(data, off + inicioCampo, largoCampo).Trim();
        }

        throw new InvalidDataException($"La tabla '{rutaDbf}' no tiene registros activos.");
    }
}

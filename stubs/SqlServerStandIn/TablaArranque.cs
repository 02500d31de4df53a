// Part of the SQL Server stand-in: writes the ERP's start-up table (dBase III) with one record whose
// server_SQL field points at the stand-in.
using System.Text;

namespace SqlServerStandIn;

public static class TablaArranque
{
    private const int LargoCampo = 60;

    public static void Escribir(string ruta, string servidor)
    {
        var dbf = new byte[32 + 32 + 1 + 1 + LargoCampo + 1];
        dbf[0] = 0x03;
        var hoy = DateTime.Today;
        (dbf[1], dbf[2], dbf[3]) = ((byte)(hoy.Year - 1900), (byte)hoy.Month, (byte)hoy.Day);
        BitConverter.GetBytes(1u).CopyTo(dbf, 4);                    // registros
        BitConverter.GetBytes((ushort)(32 + 32 + 1)).CopyTo(dbf, 8);  // largo del encabezado
        BitConverter.GetBytes((ushort)(1 + LargoCampo)).CopyTo(dbf, 10);
        Encoding.ASCII.GetBytes("server_SQL").CopyTo(dbf, 32);
        dbf[32 + 11] = (byte)'C';
        dbf[32 + 16] = LargoCampo;
        dbf[64] = 0x0D;
        var registro = Encoding.Latin1.GetBytes(" " + servidor.PadRight(LargoCampo));
        registro.CopyTo(dbf, 65);
        dbf[^1] = 0x1A;
        var dir = Path.GetDirectoryName(Path.GetFullPath(ruta));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(ruta, dbf);
    }
}

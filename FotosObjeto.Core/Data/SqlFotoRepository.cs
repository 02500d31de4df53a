/*
 * Reads and updates the photos of a record, identified by a table name and a folio, through stored
 * procedures. Some are named in the fotos schema of the connection's catalog and some by the
 * three-part name Imagenes.fotos, which runs them in the Imagenes database on the same server.
 * Each method uses its own connection, disposed on return. The listing returns metadata and URL,
 * while the bytes are fetched separately by photo id. GuardaFotoAsync registers a photo, never as
 * principal, and returns its id, to which binaries and URLs are later attached and which
 * MarcaPrincipalAsync can promote.
 */
using System.Data;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Domain;
using Microsoft.Data.SqlClient;

namespace FotosObjeto.Core.Data;

public sealed class SqlFotoRepository : IFotoRepository
{
    private readonly IAppConfig _config;
    public SqlFotoRepository(IAppConfig config) { _config = config; }

    private SqlConnection Abrir() => new(_config.ConnectionString);

    public async Task<IReadOnlyList<Foto>> TraeFotosAsync(string tabla, int folio, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Trae_Fotos_Elemento", cn) { CommandType = CommandType.StoredProcedure };
        // Unlike the document procedures, the table name here goes as Char(40), padded to that
        // width.
        cmd.Parameters.Add("@cTabla", SqlDbType.Char, 40).Value = tabla;
        cmd.Parameters.Add("@nFolio", SqlDbType.Int).Value = folio;
        await cn.OpenAsync(ct);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        var lista = new List<Foto>();
        while (await rd.ReadAsync(ct))
        {
            // extension is cast straight to string, so a NULL there throws, whereas the other text
            // columns fall back to "". The fourth Foto argument is always passed false from this
            // reader.
            var url = (rd["URL_foto"] as string ?? "").Trim();
            lista.Add(new Foto(
                Convert.ToInt32(rd["foto"]),
                ((string)rd["extension"]).Trim(),
                Convert.ToBoolean(rd["es_princip"]),
                false,
                Convert.ToDateTime(rd["fecha_registro"]),
                (rd["descripcion"] as string ?? "").Trim(),
                url.Length == 0 ? null : url));
        }
        return lista;
    }

    public async Task<byte[]?> TraeFotoBinariaAsync(int idFoto, CancellationToken ct)
    {
        using var cn = Abrir();
        // No time limit for the binary fetch; a missing row or NULL image comes back as null
        // through the as-cast.
        using var cmd = new SqlCommand("fotos.Trae_Foto_Binaria", cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 0 };
        cmd.Parameters.Add("@nFoto", SqlDbType.Int).Value = idFoto;
        await cn.OpenAsync(ct);
        var r = await cmd.ExecuteScalarAsync(ct);
        return r as byte[];
    }

    public async Task<string> ConsultaOrigenAsync(string tabla, int folio, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Consulta_Origen_Fotos", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@cTabla", SqlDbType.Char, 40).Value = tabla;
        cmd.Parameters.Add("@nFolio", SqlDbType.Int).Value = folio;
        await cn.OpenAsync(ct);
        var r = await cmd.ExecuteScalarAsync(ct);
        // With no row or a NULL value, the origin defaults to "Imágenes"; a text result is
        // trimmed.
        return (r as string)?.Trim() ?? "Imágenes";
    }

    public async Task<ParametrosImagenes> ConsultaParametrosAsync(CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Consulta_Parametros_FTP", cn) { CommandType = CommandType.StoredProcedure };
        await cn.OpenAsync(ct);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is read; with no rows, or a NULL ruta_API_2025, the result holds an
        // empty string.
        if (await rd.ReadAsync(ct))
            return new ParametrosImagenes((rd["ruta_API_2025"] as string ?? "").Trim());
        return new ParametrosImagenes("");
    }

    public async Task<int> GuardaFotoAsync(string sucursal, string tabla, int folio, string extension, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Guarda_Foto", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@cSucursal", SqlDbType.Char, 7).Value = sucursal;
        cmd.Parameters.Add("@cTabla", SqlDbType.Char, 40).Value = tabla;
        // The folio travels as @nClave, and every new photo is saved with @lPrincipal false, so
        // principal status can only come from MarcaPrincipalAsync.
        cmd.Parameters.Add("@nClave", SqlDbType.Int).Value = folio;
        cmd.Parameters.Add("@cExtension", SqlDbType.Char, 3).Value = extension;
        cmd.Parameters.Add("@lPrincipal", SqlDbType.Bit).Value = false;
        // Seeded with 0 as InputOutput and read back after execution to return the id the
        // procedure assigns.
        var pOut = cmd.Parameters.Add("@nFoto", SqlDbType.Int);
        pOut.Direction = ParameterDirection.InputOutput;
        pOut.Value = 0;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
        return Convert.ToInt32(pOut.Value);
    }

    public async Task BorraFotoAsync(int idFoto, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Borra_Foto", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@nFoto", SqlDbType.Int).Value = idFoto;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task ActualizaFotoBinariaAsync(int idFoto, byte[] imagen, CancellationToken ct)
    {
        using var cn = Abrir();
        // The three-part name targets the Imagenes database whatever InitialCatalog says, so the
        // login needs rights there too.
        using var cmd = new SqlCommand("Imagenes.fotos.Actualiza_Foto_Binaria", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@nFoto", SqlDbType.Int).Value = idFoto;
        cmd.Parameters.Add("@Imagen", SqlDbType.Image).Value = imagen;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task ActualizaUrlFotoAsync(int idFoto, string url, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("Imagenes.fotos.Actualiza_URL_Foto", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@nFoto", SqlDbType.Int).Value = idFoto;
        cmd.Parameters.Add("@cURL", SqlDbType.VarChar, -1).Value = url;
        // Setting the URL also sends @lPrincipal false alongside the id and URL.
        cmd.Parameters.Add("@lPrincipal", SqlDbType.Bit).Value = false;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task MarcaPrincipalAsync(int idFoto, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("Imagenes.fotos.Marca_Foto", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@nFoto", SqlDbType.Int).Value = idFoto;
        // The mark type is fixed to "Principal", sent as Char(20) and so padded to that width.
        cmd.Parameters.Add("@cTipo", SqlDbType.Char, 20).Value = "Principal";
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

/*
 * Reads and writes documents attached to a record, identified by a table name and a folio, by
 * calling stored procedures in the fotos schema. Each method builds its own connection from the
 * configured connection string, runs one procedure and disposes the connection, command and reader
 * on return, so calls share only the config. Metadata and content travel apart: the listing gives
 * rows with a flag saying whether a binary exists, and the bytes are fetched or replaced by
 * document number. GuardaDocumentoAsync creates the row and returns that number, which the other
 * methods take.
 */
using System.Data;
using FotosObjeto.Core.Config;
using FotosObjeto.Core.Domain;
using Microsoft.Data.SqlClient;

namespace FotosObjeto.Core.Data;

public sealed class SqlDocumentoRepository : IDocumentoRepository
{
    private readonly IAppConfig _config;
    public SqlDocumentoRepository(IAppConfig config) { _config = config; }

    /// <summary>
    /// Returns an unopened connection; each caller adds its parameters first, then opens it with
    /// OpenAsync, and disposes it through using.
    /// </summary>
    private SqlConnection Abrir() => new(_config.ConnectionString);

    public async Task<IReadOnlyList<Documento>> TraeDocumentosAsync(string tabla, int folio, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Trae_Documentos_Elemento", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@cTabla", SqlDbType.VarChar, 60).Value = tabla;
        cmd.Parameters.Add("@nFolio", SqlDbType.Int).Value = folio;
        await cn.OpenAsync(ct);
        using var rd = await cmd.ExecuteReaderAsync(ct);
        var lista = new List<Documento>();
        while (await rd.ReadAsync(ct))
        {
            // NULL text columns become empty strings before trimming, and an empty URL is stored
            // as null so callers can test for absence; tamano NULL becomes 0, and tiene_archivo
            // counts as true only when it equals 1. documento, fecha_alta and tiene_archivo are
            // converted directly, so a NULL in any of them throws InvalidCastException.
            var url = (rd["ubicacion_URL"] as string ?? "").Trim();
            lista.Add(new Documento(
                Convert.ToInt32(rd["documento"]),
                (rd["tipo"] as string ?? "").Trim(),
                (rd["nombre_documento"] as string ?? "").Trim(),
                (rd["extension"] as string ?? "").Trim(),
                (rd["autor"] as string ?? "").Trim(),
                Convert.ToDateTime(rd["fecha_alta"]),
                (rd["comentarios"] as string ?? "").Trim(),
                rd["tamano"] is DBNull ? 0 : Convert.ToInt32(rd["tamano"]),
                url.Length == 0 ? null : url,
                Convert.ToInt32(rd["tiene_archivo"]) == 1));
        }
        return lista;
    }

    public async Task<byte[]?> TraeDocumentoBinarioAsync(int documento, CancellationToken ct)
    {
        using var cn = Abrir();
        // CommandTimeout 0 lifts the time limit so large binaries can finish, leaving ct as the
        // only way to stop the call.
        using var cmd = new SqlCommand("fotos.Trae_Documento_Binario", cn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 0 };
        cmd.Parameters.Add("@nDocumento", SqlDbType.Int).Value = documento;
        await cn.OpenAsync(ct);
        // ExecuteScalar yields the first column of the first row; with no row or a NULL value the
        // as-cast gives null.
        var r = await cmd.ExecuteScalarAsync(ct);
        return r as byte[];
    }

    public async Task<int> GuardaDocumentoAsync(string tabla, int folio, string nombre, string extension,
        string tipo, string autor, string comentarios, int tamano, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Guarda_Documento_Objeto", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@cTabla", SqlDbType.VarChar, 60).Value = tabla;
        cmd.Parameters.Add("@nFolio", SqlDbType.Int).Value = folio;
        cmd.Parameters.Add("@cNombre", SqlDbType.VarChar, 200).Value = nombre;
        cmd.Parameters.Add("@cExtension", SqlDbType.Char, 5).Value = extension;
        cmd.Parameters.Add("@cTipo", SqlDbType.Char, 40).Value = tipo;
        cmd.Parameters.Add("@cAutor", SqlDbType.Char, 7).Value = autor;
        // Size -1 sends the comments as varchar(max), so their length is not bounded by the
        // parameter.
        cmd.Parameters.Add("@cComentarios", SqlDbType.VarChar, -1).Value = comentarios;
        cmd.Parameters.Add("@nTamano", SqlDbType.Int).Value = tamano;
        // @nDocumento goes in as 0 and is read back after execution, so the number the procedure
        // assigns is what the method returns; a NULL left in it would make Convert.ToInt32 throw.
        var pOut = cmd.Parameters.Add("@nDocumento", SqlDbType.Int); pOut.Direction = ParameterDirection.InputOutput; pOut.Value = 0;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
        return Convert.ToInt32(pOut.Value);
    }

    public async Task ActualizaUbicacionAsync(int documento, string url, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Actualiza_Ubicacion_Documento", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@nDocumento", SqlDbType.Int).Value = documento;
        // The URL is sent as varchar(max) and replaces the stored location of the given document
        // number.
        cmd.Parameters.Add("@cUrl", SqlDbType.VarChar, -1).Value = url;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task BorraDocumentoAsync(int documento, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Borra_Documento_Objeto", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@nDocumento", SqlDbType.Int).Value = documento;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task ActualizaDocumentoBinariaAsync(int documento, byte[] bytes, CancellationToken ct)
    {
        using var cn = Abrir();
        using var cmd = new SqlCommand("fotos.Actualiza_Documento_Binario", cn) { CommandType = CommandType.StoredProcedure };
        cmd.Parameters.Add("@nDocumento", SqlDbType.Int).Value = documento;
        // The whole array travels as a single Image parameter in one round trip, replacing the
        // stored content of that document number.
        cmd.Parameters.Add("@Documento", SqlDbType.Image).Value = bytes;
        await cn.OpenAsync(ct);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}

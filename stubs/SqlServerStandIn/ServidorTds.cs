// Part of the SQL Server stand-in: the TDS 7.4 side (pre-login, TLS 1.2 inside the pre-login
// exchange, login, RPC requests) that Microsoft.Data.SqlClient needs. Not SQL Server.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStandIn;

public sealed class ServidorTds : IDisposable
{
    private const byte Tabular = 0x04, PreLogin = 0x12, Rpc = 0x03, Atencion = 0x06;
    private const int MaxPaquete = 4096;

    private readonly BaseDatos _db;
    private readonly TcpListener _escucha;
    private readonly X509Certificate2 _certificado = CrearCertificado();

    public ServidorTds(BaseDatos db, int puerto = 0)
    {
        _db = db;
        _escucha = new TcpListener(IPAddress.Loopback, puerto);
        _escucha.Start();
        _ = AceptarAsync();
    }

    public int Puerto => ((IPEndPoint)_escucha.LocalEndpoint).Port;

    /// <summary>El valor de server_SQL / Data Source que apunta a este servidor.</summary>
    public string Direccion => $"127.0.0.1,{Puerto}";

    public void Dispose() => _escucha.Stop();

    private async Task AceptarAsync()
    {
        while (true)
        {
            TcpClient cliente;
            try { cliente = await _escucha.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => AtenderAsync(cliente));
        }
    }

    private async Task AtenderAsync(TcpClient cliente)
    {
        using var _ = cliente;
        try
        {
            var red = cliente.GetStream();
            if ((await LeerMensajeAsync(red)).Datos is null) return;
            await EnviarAsync(red, Tabular, RespuestaPreLogin());

            var envoltura = new EnvolturaPreLogin(red);
            await using var tls = new SslStream(envoltura);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificado,
                EnabledSslProtocols = SslProtocols.Tls12,
            });
            envoltura.Directo = true;

            if ((await LeerMensajeAsync(tls)).Datos is null) return;   // LOGIN7: se acepta cualquier login
            await EnviarAsync(tls, Tabular, RespuestaLogin());

            while (true)
            {
                var (tipo, datos) = await LeerMensajeAsync(tls);
                if (datos is null) return;
                var r = tipo switch
                {
                    Rpc => _db.Ejecutar(SolicitudRpc.Leer(datos)),
                    Atencion => new Respuesta().Done(0xFD, 0x0020),
                    _ => new Respuesta().Error($"Tipo de paquete TDS no soportado: 0x{tipo:X2}").Done(0xFD, 0x0002),
                };
                await EnviarAsync(tls, Tabular, r.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or AuthenticationException or ObjectDisposedException
                                       or SocketException)
        {
            // el cliente cerró la conexión
        }
    }

    /// <summary>Lee un mensaje TDS completo (uno o más paquetes hasta el de fin de mensaje).</summary>
    private static async Task<(byte Tipo, byte[]? Datos)> LeerMensajeAsync(Stream s)
    {
        using var mensaje = new MemoryStream();
        var cabecera = new byte[8];
        while (true)
        {
            try { await s.ReadExactlyAsync(cabecera); }
            catch (EndOfStreamException) { return (0, null); }
            var cuerpo = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
            await s.ReadExactlyAsync(cuerpo);
            mensaje.Write(cuerpo);
            if ((cabecera[1] & 0x01) != 0) return (cabecera[0], mensaje.ToArray());
        }
    }

    private static async Task EnviarAsync(Stream s, byte tipo, byte[] datos)
    {
        const int maxDatos = MaxPaquete - 8;
        byte numero = 1;
        var ofs = 0;
        do
        {
            var n = Math.Min(maxDatos, datos.Length - ofs);
            await s.WriteAsync(Paquete(tipo, ofs + n >= datos.Length, numero++, datos.AsSpan(ofs, n)));
            ofs += n;
        } while (ofs < datos.Length);
        await s.FlushAsync();
    }

    private static byte[] Paquete(byte tipo, bool ultimo, byte numero, ReadOnlySpan<byte> datos)
    {
        var p = new byte[datos.Length + 8];
        p[0] = tipo;
        p[1] = (byte)(ultimo ? 0x01 : 0x00);
        p[2] = (byte)(p.Length >> 8);
        p[3] = (byte)p.Length;
        p[6] = numero;
        datos.CopyTo(p.AsSpan(8));
        return p;
    }

    /// <summary>VERSION (15.0.2000) y ENCRYPTION = ON: todo el tráfico posterior va por TLS.</summary>
    private static byte[] RespuestaPreLogin() =>
    [
        0x00, 0x00, 0x0B, 0x00, 0x06,
        0x01, 0x00, 0x11, 0x00, 0x01,
        0xFF,
        0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00,
        0x01,
    ];

    private static byte[] RespuestaLogin()
    {
        var r = new Respuesta();
        r.Bytes(0xE3, 0x08, 0x00, 0x07, 0x05).Bytes(Respuesta.Intercalacion).Bytes(0x00); // ENVCHANGE: intercalación
        const string programa = "SqlServerStandIn";
        r.Bytes(0xAD).U16(1 + 4 + 1 + programa.Length * 2 + 4)                          // LOGINACK
         .Bytes(0x01, 0x74, 0x00, 0x00, 0x04).BVarChar(programa).Bytes(0x0F, 0x00, 0x07, 0xD0);
        return r.Done(0xFD, 0).ToArray();
    }

    private static X509Certificate2 CrearCertificado()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return new X509Certificate2(cert.Export(X509ContentType.Pfx));
    }

    /// <summary>
    /// Durante el handshake, el TLS viaja dentro de paquetes TDS de pre-login; después, directo.
    /// </summary>
    private sealed class EnvolturaPreLogin(Stream red) : Stream
    {
        private byte[] _pendiente = [];
        private int _pos;
        public bool Directo { get; set; }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            if (_pos < _pendiente.Length && buffer.Length > 0)
            {
                var n = Math.Min(buffer.Length, _pendiente.Length - _pos);
                _pendiente.AsMemory(_pos, n).CopyTo(buffer);
                _pos += n;
                return n;
            }
            if (Directo) return await red.ReadAsync(buffer, ct);
            if (buffer.Length == 0) return 0;
            var cabecera = new byte[8];
            await red.ReadExactlyAsync(cabecera, ct);
            _pendiente = new byte[(cabecera[2] << 8 | cabecera[3]) - 8];
            _pos = 0;
            await red.ReadExactlyAsync(_pendiente, ct);
            return await ReadAsync(buffer, ct);
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default) =>
            red.WriteAsync(Directo ? buffer : Paquete(PreLogin, true, 1, buffer.Span), ct);

        public override Task<int> ReadAsync(byte[] b, int o, int c, CancellationToken ct) => ReadAsync(b.AsMemory(o, c), ct).AsTask();
        public override Task WriteAsync(byte[] b, int o, int c, CancellationToken ct) => WriteAsync(b.AsMemory(o, c), ct).AsTask();
        public override int Read(byte[] b, int o, int c) => ReadAsync(b, o, c).GetAwaiter().GetResult();
        public override void Write(byte[] b, int o, int c) => WriteAsync(b, o, c).GetAwaiter().GetResult();
        public override void Flush() => red.Flush();
        public override Task FlushAsync(CancellationToken ct) => red.FlushAsync(ct);
        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

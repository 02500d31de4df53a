// File-server stand-in (not the company's file server): an HTTP server on 127.0.0.1 that takes the
// multipart uploads HttpAlmacenBlobs sends, keeps the files in memory and serves them back.
// Usage: dotnet run --project stubs/FileServerStandIn -- [--port N] [--token T]
using FileServerStandIn;

var puerto = 8085;
var token = "token-local";
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": puerto = int.Parse(args[i + 1]); break;
        case "--token": token = args[i + 1]; break;
        default: Console.Error.WriteLine($"Opción desconocida: {args[i]}"); return 2;
    }
}

var app = ServidorArchivos.Crear(puerto, token);
Console.WriteLine($"Servidor de archivos stand-in: subida en {ServidorArchivos.UrlSubida(puerto)}, " +
                  $"archivos en {ServidorArchivos.UrlArchivos(puerto)}/<ubicacion>/<nombre>");
await app.RunAsync();
return 0;

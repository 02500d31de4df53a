// Part of the file-server stand-in: the upload (POST), download (GET) and probe (HEAD) endpoints.
using System.Collections.Concurrent;

namespace FileServerStandIn;

public static class ServidorArchivos
{
    public static string UrlSubida(int puerto) => $"http://127.0.0.1:{puerto}/subir";
    public static string UrlArchivos(int puerto) => $"http://127.0.0.1:{puerto}/archivos";

    public static WebApplication Crear(int puerto, string token)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{puerto}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var archivos = new ConcurrentDictionary<string, (byte[] Datos, string Tipo)>();

        app.MapMethods("/subir", ["HEAD"], () => Results.Ok());

        app.MapPost("/subir", async (HttpRequest req) =>
        {
            // Un token equivocado se explica en el cuerpo, como cualquier rechazo de la subida.
            if (req.Headers["X-Auth-Token"] != token)
                return Results.Json(new { success = false, error = "Token de autenticación inválido." });
            if (!req.HasFormContentType)
                return Results.Json(new { success = false, error = "Se esperaba un formulario multiparte." }, statusCode: 400);
            var form = await req.ReadFormAsync();
            var ubicacion = form["ubicacion"].ToString();
            if (form.Files["binario"] is not { } archivo || string.IsNullOrWhiteSpace(ubicacion))
                return Results.Json(new { success = false, error = "Faltan el archivo 'binario' o la 'ubicacion'." }, statusCode: 400);

            using var ms = new MemoryStream();
            await archivo.CopyToAsync(ms);
            var nombre = Path.GetFileName(archivo.FileName);
            archivos[$"{ubicacion}/{nombre}"] = (ms.ToArray(), archivo.ContentType ?? "application/octet-stream");
            var url = $"{req.Scheme}://{req.Host}/archivos/{Uri.EscapeDataString(ubicacion)}/{Uri.EscapeDataString(nombre)}";
            return Results.Json(new { success = true, url });
        });

        app.MapGet("/archivos/{ubicacion}/{nombre}", (string ubicacion, string nombre) =>
            archivos.TryGetValue($"{ubicacion}/{nombre}", out var a) ? Results.Bytes(a.Datos, a.Tipo) : Results.NotFound());

        return app;
    }
}

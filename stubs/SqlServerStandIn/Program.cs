// SQL Server stand-in (not SQL Server): a small TDS server on 127.0.0.1 that answers the fotos.*
// procedures FotosObjeto.Core calls, from in-memory tables seeded by a JSON file.
// Usage: dotnet run --project stubs/SqlServerStandIn -- [--port N] [--seed semilla.json] [--arranque RUTA.dbf]
using SqlServerStandIn;

var puerto = 14330;
var semilla = Path.Combine(AppContext.BaseDirectory, "semilla.json");
string? arranque = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": puerto = int.Parse(args[i + 1]); break;
        case "--seed": semilla = args[i + 1]; break;
        case "--arranque": arranque = args[i + 1]; break;
        default: Console.Error.WriteLine($"Opción desconocida: {args[i]}"); return 2;
    }
}

using var servidor = new ServidorTds(BaseDatos.DesdeSemilla(semilla), puerto);
Console.WriteLine($"SQL Server stand-in escuchando en {servidor.Direccion}");
if (arranque != null)
{
    TablaArranque.Escribir(arranque, servidor.Direccion);
    Console.WriteLine($"Tabla de arranque escrita en {Path.GetFullPath(arranque)}");
}
await Task.Delay(Timeout.Infinite);
return 0;

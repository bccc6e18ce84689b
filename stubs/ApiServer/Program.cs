// STAND-IN for the DaldeVia REST API: `dotnet run --project stubs/ApiServer -- PORT`
// serves it on http://127.0.0.1:PORT/api/v1 (see StandInServer.cs).
using DaldeVia.StandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var server = StandInServer.Create(port);
await server.App.StartAsync();
Console.WriteLine($"DaldeVia API stand-in listening on {server.BaseUrl}");
await server.App.WaitForShutdownAsync();

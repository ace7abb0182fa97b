// Stand-in for the vendor's servers: starts the backend stub alone.
// Usage: dotnet run --project stubs/Ixtelin.Backend.Stub -- [url] [dataFolder]
using Ixtelin.Backend.Stub;

var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
await using var stub = await BackendStub.StartAsync(dataFolder, url);
Console.WriteLine("Backend stub listening on " + stub.BaseUrl);
await stub.WaitForShutdownAsync();

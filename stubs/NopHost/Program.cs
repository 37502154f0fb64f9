// Stand-in for the nopCommerce host program: `dotnet run --project stubs/NopHost` serves the store on
// http://127.0.0.1:5000/ with the PayPal stand-in on :5001 and the licence stand-in on :5002 (see HostStart).
var start = await NopHost.HostStart.StartAsync(args, inMemory: false);
await start.Host.WaitForShutdownAsync();
await start.DisposeAsync();

// Stands in for the licence server: `LicenseServer [port]` (or LICENSE_SERVER_PORT) listens on
// 127.0.0.1 and refuses every request until the process is stopped (Ctrl+C).
using LicenseServer;

var port = int.Parse(args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("LICENSE_SERVER_PORT") ?? "5080");
using var server = new RefusingLicenseServer(port);
Console.WriteLine($"Refusing licence server listening on {server.BaseUrl}");
await Task.Delay(Timeout.Infinite);

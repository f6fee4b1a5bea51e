// Stand-in for the host panel program: dotnet run --project stubs/Host -- --urls http://127.0.0.1:8080 --data <folder>
using Host;

var urls = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:8080";
var data = Path.GetFullPath(args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? "data");
var host = await ModuleHost.StartAsync(data, new Uri(urls.Split(';')[0]).Port);
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(urls);
var app = builder.Build();
ModuleHost.MapRoutes(app, host);
await app.RunAsync();
host.Dispose();

// Licence-server stand-in for the plug-in's licence client (TestDataPlugin): it answers every request
// (/register, /status, /extend-trial, anything else) with a refusal. It issues no key and grants no trial.
// It logs each request and keeps its path in Program.Requests (for tests).
// Address: --urls (or ASPNETCORE_URLS), else http://127.0.0.1:<port> with --port, the LICENCE_PORT environment variable, or 5090.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    app.Urls.Add($"http://127.0.0.1:{builder.Configuration["port"] ?? Environment.GetEnvironmentVariable("LICENCE_PORT") ?? "5090"}");

app.Run(context =>
{
    app.Logger.LogInformation("{Method} {Path}", context.Request.Method, context.Request.Path);
    Requests.Enqueue(context.Request.Path.Value ?? "");
    return context.Response.WriteAsJsonAsync(new
    {
        licensed = false,
        status = "Refused",
        trialEnd = (string?)null,
        message = "This plug-in is not licensed.",
        errors = new[] { "The licence server refused the request: no licence is registered for this serial number and store." }
    });
});

app.Run();

public partial class Program
{
    public static readonly System.Collections.Concurrent.ConcurrentQueue<string> Requests = new();
}

// Licence-server stand-in for the plug-in's licence client (TestDataPlugin): it answers every request
// (/register, /status, /extend-trial, anything else) with a refusal. It issues no key and grants no trial.
// Address: --urls (or ASPNETCORE_URLS), else http://127.0.0.1:<port> with --port, the LICENCE_PORT environment variable, or 5090.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    app.Urls.Add($"http://127.0.0.1:{builder.Configuration["port"] ?? Environment.GetEnvironmentVariable("LICENCE_PORT") ?? "5090"}");

app.Run(context => context.Response.WriteAsJsonAsync(new
{
    licensed = false,
    status = "Refused",
    trialEnd = (string?)null,
    message = "This plug-in is not licensed.",
    errors = new[] { "The licence server refused the request: no licence is registered for this serial number and store." }
}));

app.Run();

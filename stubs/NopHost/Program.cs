// The example host: a short ASP.NET Core program doing nopCommerce's part for the GoCardless plug-in
// (services and plug-in loading from the nopCommerce stand-in, plug-in install, task runner, bare store and admin pages).
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Http;
using Nop.Web.Framework.Infrastructure.Extensions;
using NopHost.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
var defaults = new JsonConfigurationSource { Path = Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Optional = true };
defaults.ResolveFileProvider();
builder.Configuration.Sources.Insert(0, defaults);

builder.ConfigureApplicationServices().AddRazorRuntimeCompilation(options =>
{
    options.FileProviders.Clear();
    options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory));
});
builder.Services.AddAuthentication("Authentication").AddCookie("Authentication", options => options.LoginPath = "/login");
builder.Services.AddTransient<GoCardlessApiRedirectHandler>();
builder.Services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).AddHttpMessageHandler<GoCardlessApiRedirectHandler>();
builder.Services.AddScoped<OrderModelFactory>();
builder.Services.AddHostedService<ScheduleTaskHostedService>();

var app = builder.Build();
app.ConfigureRequestPipeline();
app.MapControllerRoute("Login", "login", new { controller = "Customer", action = "Login" });
await app.InstallPluginsAsync();
await app.RunAsync();

public partial class Program { }

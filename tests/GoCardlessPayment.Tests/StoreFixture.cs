/*
 * Starts three web hosts in-process, each on a loopback port: the local GoCardless API, the
 * licence server and the store host. It connects them through configuration. The store is pointed
 * at the other two, and the API host sends webhooks back to the store's webhook path with the
 * shared secret. xUnit creates a single instance for the whole "store" collection, so all its
 * tests share these hosts and the store's database and settings. This is why changes to settings
 * go through helpers that restore them.
 */
extern alias api;
extern alias licence;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The example host with the GoCardless replacement and the licence stand-in, each on its own loopback port.</summary>
public sealed class StoreFixture : IAsyncLifetime
{
    /// <summary>
    /// The same secret is given to the API host and, through ConfigureTokenAsync, to the plug-in,
    /// so that webhook signatures match.
    /// </summary>
    public const string Token = "sandbox_test_token", WebhookSecret = "test_webhook_secret";
    // GC_TEST_PORT_BASE lets two test runs on one machine keep apart.
    public static readonly int ApiPort = int.Parse(Environment.GetEnvironmentVariable("GC_TEST_PORT_BASE") ?? "5170"),
        HostPort = ApiPort + 10, LicencePort = ApiPort + 20;
    /// <summary>
    /// With no GC_TEST_PORT_BASE, the API listens on 5170, the store on 5180 and the licence server
    /// on 5190.
    /// </summary>
    public static readonly string HostUrl = $"http://127.0.0.1:{HostPort}", ApiUrl = $"http://127.0.0.1:{ApiPort}";

    /// <summary>
    /// The webhook URL targets the store host's port, so simulated events come back to the plug-in
    /// over real HTTP.
    /// </summary>
    private readonly Factory<api::Program> _api = new(ApiPort, new()
    {
        ["GoCardless:WebhookUrl"] = $"http://127.0.0.1:{HostPort}/GoCardlessPayment/Webhook",
        ["GoCardless:WebhookSecret"] = WebhookSecret,
        ["GoCardless:WebhookDelayMs"] = "100"
    });
    private readonly Factory<licence::Program> _licence = new(LicencePort, new());
    /// <summary>
    /// Nop:StoreUrl ends with a slash, and the licence tests expect this exact form on the
    /// configure page.
    /// </summary>
    public Factory<Program> Host { get; } = new(HostPort, new()
    {
        ["GoCardless:ApiUrl"] = ApiUrl,
        ["Licence:ServerUrl"] = $"http://127.0.0.1:{LicencePort}",
        ["Nop:StoreUrl"] = HostUrl + "/"
    });

    public IServiceScope Scope() => Host.Services.CreateScope();

    public async Task InitializeAsync()
    {
        // The API and licence hosts start first so they are listening before the store host
        // starts; the token can only be saved once the host's services exist.
        _api.StartServer();
        _licence.StartServer();
        Host.StartServer();
        await ConfigureTokenAsync();
    }

    /// <summary>Gives the plug-in the sandbox token and the replacement's webhook secret, as at the start.</summary>
    public Task ConfigureTokenAsync() => ConfigureAsync(settings => (settings.TestAccessToken, settings.TestWebhookSecret) = (Token, WebhookSecret));

    /// <summary>Changes the plug-in's settings for all stores, as the configure page would.</summary>
    public async Task ConfigureAsync(Action<GoCardlessPaymentSettings> change)
    {
        // A new scope for each call; the settings are loaded and saved without a store id, so the
        // change applies to all stores.
        using var scope = Scope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    }

    public async Task<string> TextAsync(string key)
    {
        using var scope = Scope();
        return await scope.ServiceProvider.GetRequiredService<ILocalizationService>().GetResourceAsync(key);
    }

    public async Task<Order> GetOrderAsync(Guid orderGuid)
    {
        using var scope = Scope();
        return await scope.ServiceProvider.GetRequiredService<IOrderService>().GetOrderByGuidAsync(orderGuid);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await _api.DisposeAsync();
        await _licence.DisposeAsync();
    }

    /// <summary>
    /// UseKestrel makes each factory listen on a real port, so the three hosts can call one another
    /// over HTTP instead of only through an in-memory test client.
    /// </summary>
    public sealed class Factory<T> : WebApplicationFactory<T> where T : class
    {
        private readonly Dictionary<string, string> _settings;

        public Factory(int port, Dictionary<string, string> settings)
        {
            // The caller's dictionary is copied, and urls is added so the host binds to its own
            // port.
            _settings = new(settings) { ["urls"] = $"http://127.0.0.1:{port}" };
            UseKestrel(port);
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Each entry becomes a host setting, which is how the tests' configuration keys reach
            // the programs.
            foreach (var setting in _settings)
                builder.UseSetting(setting.Key, setting.Value);
        }
    }

    /// <summary>The GoCardless replacement (its services hold the sandbox account, e.g. the creditor).</summary>
    public Factory<api::Program> Api => _api;

    /// <summary>Runs the work with the settings changed, then puts the settings back as they were.</summary>
    public async Task WithSettingsAsync(Action<GoCardlessPaymentSettings> change, Func<Task> work)
    {
        using var scope = Scope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        // The snapshot is taken before the change and saved back in finally, even when the work
        // throws.
        var saved = await settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
        await ConfigureAsync(change);
        try { await work(); }
        finally { await settingService.SaveSettingAsync(saved); }
    }
}

/// <summary>
/// Classes marked with this collection share the one fixture, and xUnit runs them one after
/// another, not in parallel.
/// </summary>
[CollectionDefinition(Name)]
public class StoreCollection : ICollectionFixture<StoreFixture>
{
    public const string Name = "store";
}

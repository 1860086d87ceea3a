// Stand-in for nopCommerce Nop.Web.Framework.Infrastructure.Extensions: the host wiring nopCommerce does at start-up
// (services, INopStartup, settings, plug-in application parts; engine, route providers, default routes, seed data).
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        internal static List<INopStartup> Startups { get; } = new();

        /// Registers every stand-in service, runs the INopStartup classes of the loaded assemblies (plug-in included),
        /// adds the plug-in assemblies as MVC application parts and makes every ISettings type injectable.
        public static IMvcBuilder ConfigureApplicationServices(this WebApplicationBuilder builder)
        {
            var services = builder.Services;
            PluginsInfo.LoadPluginAssemblies();
            var typeFinder = new AppDomainTypeFinder();
            services.AddSingleton<ITypeFinder>(typeFinder);
            var pluginsInfo = new PluginsInfo(typeFinder);
            services.AddSingleton(pluginsInfo);

            services.AddHttpContextAccessor();
            services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);

            // A singleton repository means one instance per entity type serves every request and
            // scope, whereas nopCommerce registers EntityRepository per scope.
            services.AddSingleton(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
            services.AddSingleton<ILocker, MemoryLocker>();

            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizedEntityService, LocalizedEntityService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IDateTimeHelper, DateTimeHelper>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IPaymentService, PaymentService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IWidgetPluginManager, WidgetPluginManager>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<IScheduleTaskRunner, ScheduleTaskRunner>();
            services.AddScoped<INopUrlHelper, NopUrlHelper>();

            // every settings class is loaded for the current store, as nopCommerce's dependency registrar does
            foreach (var settingsType in typeFinder.FindClassesOfType<ISettings>().Distinct())
                services.AddScoped(settingsType, provider =>
                {
                    var store = provider.GetRequiredService<IStoreContext>().GetCurrentStore();
                    return provider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, store?.Id ?? 0).GetAwaiter().GetResult();
                });

            // nopCommerce and its plug-ins are built without nullable reference types, so no field is implicitly required
            var mvcBuilder = services.AddControllersWithViews(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
            foreach (var assembly in pluginsInfo.PluginDescriptors.Select(d => d.ReferencedAssembly).Distinct())
                if (!mvcBuilder.PartManager.ApplicationParts.Any(part => part.Name == assembly.GetName().Name))
                    mvcBuilder.AddApplicationPart(assembly);

            Startups.Clear();
            Startups.AddRange(typeFinder.FindClassesOfType<INopStartup>()
                .Select(type => (INopStartup)Activator.CreateInstance(type)).OrderBy(startup => startup.Order));
            foreach (var startup in Startups)
                startup.ConfigureServices(services, builder.Configuration);

            return mvcBuilder;
        }
    }

    public static class ApplicationBuilderExtensions
    {
        /// Starts the engine, fills the in-memory tables with the store's base data, runs INopStartup.Configure,
        /// maps the plug-ins' routes (IRouteProvider by Priority) and nopCommerce's public routes.
        public static void ConfigureRequestPipeline(this WebApplication app)
        {
            // The engine is created here, after the app is built, whereas nopCommerce creates it
            // inside ConfigureApplicationServices, before the startups' ConfigureServices run.
            var engine = EngineContext.Create(app.Services);
            using (var scope = engine.CreateScope())
                NopDataSeeder.SeedAsync(scope.ServiceProvider, app.Configuration).GetAwaiter().GetResult();

            // These are the same instances that ran ConfigureServices, so any state a startup
            // keeps between its two calls survives, whereas nopCommerce's engine creates fresh
            // instances, again ordered by Order, for Configure.
            foreach (var startup in ServiceCollectionExtensions.Startups)
                startup.Configure(app);

            using (engine.CreateScope())
            {
                var typeFinder = app.Services.GetRequiredService<ITypeFinder>();
                var routeProviders = typeFinder.FindClassesOfType<IRouteProvider>()
                    .Select(type => (IRouteProvider)Activator.CreateInstance(type))
                    .OrderByDescending(provider => provider.Priority);
                foreach (var routeProvider in routeProviders)
                    routeProvider.RegisterRoutes(app);
            }

            // Only these few public routes are mapped, and after every plug-in route provider
            // whatever its Priority, whereas in nopCommerce the public routes come from Nop.Web's
            // own route provider, which is sorted by Priority together with the plug-ins'
            // providers.
            app.MapControllerRoute("Homepage", "", new { controller = "Home", action = "Index" });
            app.MapControllerRoute("CheckoutCompleted", "checkout/completed/{orderId:int?}", new { controller = "Checkout", action = "Completed" });
            app.MapControllerRoute("OrderDetails", "orderdetails/{orderId:int}", new { controller = "Order", action = "Details" });
            app.MapControllerRoute("CustomerOrders", "order/history", new { controller = "Order", action = "CustomerOrders" });
            app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
            app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        }

        /// Installs every plug-in not installed yet (its InstallAsync runs once; the descriptor is marked Installed).
        public static async Task InstallPluginsAsync(this WebApplication app)
        {
            using var scope = EngineContext.Current.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IPluginService>().InstallPluginsAsync();
        }
    }

    /// The base data nopCommerce's installation creates, reduced to what the stand-in needs.
    public static class NopDataSeeder
    {
        public static async Task SeedAsync(IServiceProvider services, Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            var languages = services.GetRequiredService<IRepository<Language>>();
            if (!languages.Table.Any())
                await languages.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", Published = true, DisplayOrder = 1 }, false);

            // the core texts the plug-in reads (nopCommerce ships them with its language pack)
            var resources = services.GetRequiredService<IRepository<LocaleStringResource>>();
            if (!resources.Table.Any())
                foreach (var language in languages.Table.ToList())
                    await resources.InsertAsync(new LocaleStringResource
                    {
                        LanguageId = language.Id, ResourceName = "admin.configuration.updated", ResourceValue = "The settings have been updated successfully."
                    }, false);

            var currencies = services.GetRequiredService<IRepository<Currency>>();
            if (!currencies.Table.Any())
            {
                await currencies.InsertAsync(new Currency { CurrencyCode = "GBP", Rate = 1m, Published = true, DisplayOrder = 1 }, false);
                await currencies.InsertAsync(new Currency { CurrencyCode = "EUR", Rate = 1.17m, Published = true, DisplayOrder = 2 }, false);
                await currencies.InsertAsync(new Currency { CurrencyCode = "USD", Rate = 1.27m, Published = true, DisplayOrder = 3 }, false);
            }

            var stores = services.GetRequiredService<IRepository<Store>>();
            if (!stores.Table.Any())
            {
                var url = StoreService.GetStoreUrl(configuration);
                await stores.InsertAsync(new Store
                {
                    Name = "Your store name", Url = url, Hosts = new Uri(url).Authority, DefaultLanguageId = 1, DisplayOrder = 1
                }, false);
            }

            var countries = services.GetRequiredService<IRepository<Country>>();
            if (!countries.Table.Any())
            {
                var order = 1;
                foreach (var (name, two) in new[]
                         {
                             ("United Kingdom", "GB"), ("Ireland", "IE"), ("Germany", "DE"),
                             ("France", "FR"), ("Netherlands", "NL"), ("Spain", "ES"),
                             ("United States", "US"), ("Sweden", "SE"), ("Denmark", "DK"),
                             ("Australia", "AU"), ("New Zealand", "NZ"), ("Canada", "CA")
                         })
                    await countries.InsertAsync(new Country { Name = name, TwoLetterIsoCode = two, Published = true, DisplayOrder = order++ }, false);
            }

            var settingService = services.GetRequiredService<ISettingService>();
            if (!await settingService.SettingExistsAsync(new CurrencySettings(), s => s.PrimaryStoreCurrencyId))
                await settingService.SaveSettingAsync(new CurrencySettings
                {
                    PrimaryStoreCurrencyId = currencies.Table.First(c => c.CurrencyCode == "GBP").Id,
                    PrimaryExchangeRateCurrencyId = currencies.Table.First(c => c.CurrencyCode == "GBP").Id
                });
        }
    }
}


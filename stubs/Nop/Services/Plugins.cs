// Stand-in for nopCommerce Nop.Services.Plugins, Nop.Services.Payments and Nop.Services.Cms: the plug-in model
// (descriptor from Plugins/<folder>/plugin.json, BasePlugin, IPaymentMethod, IWidgetPlugin, plug-in managers).
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
        Task PreparePluginToUninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
        public virtual Task PreparePluginToUninstallAsync() => Task.CompletedTask;
    }

    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public int DisplayOrder { get; set; }
        public string FileName { get; set; }
        public IList<int> LimitedToStores { get; set; } = new List<int>();
        /// <summary>
        /// Installed starts false for every plug-in and lives only in memory here, so each start
        /// reinstalls everything; nopCommerce instead keeps the installed plug-in names in a
        /// plugins.json file under App_Data, which survives restarts.
        /// </summary>
        public bool Installed { get; set; }
        [JsonIgnore]
        public Type PluginType { get; set; }
        [JsonIgnore]
        public Assembly ReferencedAssembly { get; set; }

        /// Builds the plug-in through DI (current scope) and hands it its descriptor, as nopCommerce does.
        public virtual TPlugin Instance<TPlugin>(IServiceProvider serviceProvider = null) where TPlugin : class, IPlugin
        {
            serviceProvider ??= EngineContext.Current.Resolve<IServiceProvider>();
            var instance = (serviceProvider.GetService(PluginType) ?? ActivatorUtilities.CreateInstance(serviceProvider, PluginType)) as TPlugin
                ?? throw new NopException($"Plugin '{SystemName}' is not a {typeof(TPlugin).Name}");
            instance.PluginDescriptor = this;
            return instance;
        }

        public override string ToString() => FriendlyName;

        public static PluginDescriptor FromJson(string json)
        {
            return JsonSerializer.Deserialize<PluginDescriptor>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
            });
        }
    }

    /// The host's plug-in list: one descriptor per plug-in assembly found among the loaded assemblies, read from
    /// Plugins/<folder>/plugin.json under the application folder; Installed is remembered in memory.
    public class PluginsInfo
    {
        public const string PluginsFolder = "Plugins";
        public const string DescriptionFileName = "plugin.json";

        public PluginsInfo(ITypeFinder typeFinder)
        {
            var descriptorFiles = new List<(string Folder, PluginDescriptor Descriptor)>();
            var pluginsPath = Path.Combine(AppContext.BaseDirectory, PluginsFolder);
            if (System.IO.Directory.Exists(pluginsPath))
                foreach (var file in System.IO.Directory.GetFiles(pluginsPath, DescriptionFileName, SearchOption.AllDirectories))
                    descriptorFiles.Add((Path.GetFileName(Path.GetDirectoryName(file)), PluginDescriptor.FromJson(File.ReadAllText(file))));

            foreach (var pluginType in typeFinder.FindClassesOfType<IPlugin>())
            {
                var assembly = pluginType.Assembly;
                var assemblyName = assembly.GetName().Name;
                var match = descriptorFiles.FirstOrDefault(d =>
                    string.Equals(d.Descriptor.FileName, assemblyName + ".dll", StringComparison.InvariantCultureIgnoreCase)
                    || string.Equals(d.Folder, assemblyName, StringComparison.InvariantCultureIgnoreCase));
                var descriptor = match.Descriptor ?? new PluginDescriptor
                {
                    SystemName = assemblyName, FriendlyName = assemblyName, FileName = assemblyName + ".dll", Version = assembly.GetName().Version?.ToString()
                };
                if (PluginDescriptors.Any(d => d.ReferencedAssembly == assembly))
                    continue;
                descriptor.PluginType = pluginType;
                descriptor.ReferencedAssembly = assembly;
                PluginDescriptors.Add(descriptor);
            }
        }

        public List<PluginDescriptor> PluginDescriptors { get; } = new();

        /// Loads the assemblies the plugin.json files name (FileName), from the application folder or the plug-in folder,
        /// so a plug-in the host references but never names in code is still found.
        public static void LoadPluginAssemblies()
        {
            var pluginsPath = Path.Combine(AppContext.BaseDirectory, PluginsFolder);
            if (!System.IO.Directory.Exists(pluginsPath))
                return;
            foreach (var file in System.IO.Directory.GetFiles(pluginsPath, DescriptionFileName, SearchOption.AllDirectories))
            {
                var fileName = PluginDescriptor.FromJson(File.ReadAllText(file)).FileName;
                if (string.IsNullOrWhiteSpace(fileName))
                    continue;
                var name = Path.GetFileNameWithoutExtension(fileName);
                if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name))
                    continue;
                try
                {
                    Assembly.Load(new AssemblyName(name));
                }
                catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException)
                {
                    var path = new[] { Path.Combine(Path.GetDirectoryName(file), fileName), Path.Combine(AppContext.BaseDirectory, fileName) }
                        .FirstOrDefault(File.Exists);
                    if (path != null)
                        Assembly.LoadFrom(path);
                }
            }
        }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin;
        Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null, string dependsOnSystemName = "", string friendlyName = null, string author = null)
            where TPlugin : class, IPlugin;
        Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null) where TPlugin : class, IPlugin;
        /// Host helper: calls InstallAsync of every plug-in not installed yet and marks it Installed.
        Task InstallPluginsAsync();
        /// Host helper: calls UninstallAsync of an installed plug-in and marks it not installed.
        Task UninstallPluginAsync(string systemName);
    }

    public class PluginService : IPluginService
    {
        private static readonly SemaphoreSlim _installLock = new(1, 1);
        private readonly PluginsInfo _pluginsInfo;
        private readonly IServiceProvider _serviceProvider;

        public PluginService(PluginsInfo pluginsInfo, IServiceProvider serviceProvider)
        {
            _pluginsInfo = pluginsInfo;
            _serviceProvider = serviceProvider;
        }

        private static bool FilterByLoadMode(PluginDescriptor descriptor, LoadPluginsMode loadMode) => loadMode switch
        {
            LoadPluginsMode.InstalledOnly => descriptor.Installed,
            LoadPluginsMode.NotInstalledOnly => !descriptor.Installed,
            _ => true
        };

        private static bool FilterByStore(PluginDescriptor descriptor, int storeId)
            => storeId == 0 || !descriptor.LimitedToStores.Any() || descriptor.LimitedToStores.Contains(storeId);

        public async Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null, string dependsOnSystemName = "", string friendlyName = null, string author = null)
            where TPlugin : class, IPlugin
        {
            // The customer and dependsOnSystemName arguments are ignored in this stub. In
            // nopCommerce, a customer drops plug-ins limited to customer roles that customer
            // lacks, and a non-empty dependsOnSystemName keeps only plug-ins that declare that
            // dependency.
            IList<PluginDescriptor> result = _pluginsInfo.PluginDescriptors
                .Where(d => typeof(TPlugin).IsAssignableFrom(d.PluginType) && FilterByLoadMode(d, loadMode) && FilterByStore(d, storeId)
                    && (string.IsNullOrEmpty(group) || string.Equals(group, d.Group, StringComparison.InvariantCultureIgnoreCase))
                    && (string.IsNullOrEmpty(friendlyName) || (d.FriendlyName ?? "").Contains(friendlyName, StringComparison.InvariantCultureIgnoreCase))
                    && (string.IsNullOrEmpty(author) || (d.Author ?? "").Contains(author, StringComparison.InvariantCultureIgnoreCase)))
                .OrderBy(d => d.Group).ThenBy(d => d.DisplayOrder).ToList();
            return await Task.FromResult(result);
        }

        public async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
            where TPlugin : class, IPlugin
            => (await GetPluginDescriptorsAsync<TPlugin>(loadMode, customer, storeId, group))
                .FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));

        public async Task<IList<TPlugin>> GetPluginsAsync<TPlugin>(LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly,
            Customer customer = null, int storeId = 0, string group = null) where TPlugin : class, IPlugin
            => (await GetPluginDescriptorsAsync<TPlugin>(loadMode, customer, storeId, group))
                .Select(d => d.Instance<TPlugin>(_serviceProvider)).ToList();

        public async Task InstallPluginsAsync()
        {
            await _installLock.WaitAsync();
            try
            {
                foreach (var descriptor in _pluginsInfo.PluginDescriptors.Where(d => !d.Installed).ToList())
                {
                    await descriptor.Instance<IPlugin>(_serviceProvider).InstallAsync();
                    descriptor.Installed = true;
                }
            }
            finally
            {
                _installLock.Release();
            }
        }

        public async Task UninstallPluginAsync(string systemName)
        {
            var descriptor = await GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName);
            if (descriptor == null)
                return;
            var plugin = descriptor.Instance<IPlugin>(_serviceProvider);
            await plugin.PreparePluginToUninstallAsync();
            await plugin.UninstallAsync();
            descriptor.Installed = false;
        }
    }

    public interface IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        Task<TPlugin> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
    }

    public class PluginManager<TPlugin> : IPluginManager<TPlugin> where TPlugin : class, IPlugin
    {
        private readonly IPluginService _pluginService;

        public PluginManager(IPluginService pluginService) => _pluginService = pluginService;

        public Task<IList<TPlugin>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0)
            => _pluginService.GetPluginsAsync<TPlugin>(customer: customer, storeId: storeId);

        public async Task<TPlugin> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        {
            if (string.IsNullOrEmpty(systemName))
                return null;
            return (await LoadAllPluginsAsync(customer, storeId))
                .FirstOrDefault(p => p.PluginDescriptor.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase));
        }

        public async Task<IList<TPlugin>> LoadActivePluginsAsync(List<string> systemNames, Customer customer = null, int storeId = 0)
        {
            if (systemNames == null)
                return new List<TPlugin>();
            return (await LoadAllPluginsAsync(customer, storeId))
                .Where(p => systemNames.Contains(p.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase)).ToList();
        }

        public bool IsPluginActive(TPlugin plugin, List<string> systemNames)
            => plugin?.PluginDescriptor?.SystemName is { } systemName
               && systemNames?.Any(name => systemName.Equals(name, StringComparison.InvariantCultureIgnoreCase)) == true;
    }
}

namespace Nop.Services.Payments
{
    using Nop.Services.Plugins;

    /// <summary>
    /// This stub has only NotSupported; nopCommerce also defines Manual and Automatic.
    /// </summary>
    public enum RecurringPaymentType
    {
        NotSupported = 0
    }

    /// <summary>
    /// This stub has only Redirection (15); nopCommerce also defines Unknown (0), Standard (10) and
    /// Button (20).
    /// </summary>
    public enum PaymentMethodType
    {
        Redirection = 15
    }

    /// <summary>
    /// This stub has fewer members than the nopCommerce interface, which also declares
    /// CaptureAsync, VoidAsync, ProcessRecurringPaymentAsync, CancelRecurringPaymentAsync,
    /// SupportCapture, SupportVoid and RecurringPaymentType. A plug-in that builds against this
    /// stub can still miss members that the real interface requires.
    /// </summary>
    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        Task<string> GetPaymentMethodDescriptionAsync();
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
    }

    public abstract class PaymentResultBase
    {
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public IList<string> Errors { get; set; } = new List<string>();
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public Order InitialOrder { get; set; }
        public Dictionary<string, object> CustomValues { get; set; } = new();
    }

    public class ProcessPaymentResult : PaymentResultBase
    {
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
    }

    public class CapturePaymentResult : PaymentResultBase
    {
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResultBase
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
    }

    public class VoidPaymentResult : PaymentResultBase
    {
    }

    public class CancelRecurringPaymentRequest
    {
    }

    public class CancelRecurringPaymentResult : PaymentResultBase
    {
    }

    public interface IPaymentPluginManager : IPluginManager<IPaymentMethod>
    {
        Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0);
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    public class PaymentPluginManager : PluginManager<IPaymentMethod>, IPaymentPluginManager
    {
        private readonly PaymentSettings _paymentSettings;

        public PaymentPluginManager(IPluginService pluginService, PaymentSettings paymentSettings) : base(pluginService)
            => _paymentSettings = paymentSettings;

        /// <summary>
        /// The filterByCountryId argument is dropped in this stub, so a payment method restricted
        /// in a country is still returned. nopCommerce removes payment methods whose restricted
        /// countries include a non-zero filterByCountryId.
        /// </summary>
        public Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0)
            => LoadActivePluginsAsync(_paymentSettings.ActivePaymentMethodSystemNames, customer, storeId);

        public bool IsPluginActive(IPaymentMethod paymentMethod) => IsPluginActive(paymentMethod, _paymentSettings.ActivePaymentMethodSystemNames);
    }

    public interface IPaymentService
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<bool> SupportRefundAsync(string paymentMethodSystemName);
        Task<bool> SupportPartiallyRefundAsync(string paymentMethodSystemName);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
    }

    public class PaymentService : IPaymentService
    {
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly PaymentSettings _paymentSettings;

        public PaymentService(IPaymentPluginManager paymentPluginManager, PaymentSettings paymentSettings)
        {
            _paymentPluginManager = paymentPluginManager;
            _paymentSettings = paymentSettings;
        }

        public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            if (processPaymentRequest.OrderTotal == decimal.Zero)
                return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");
            return await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
        }

        public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            if (postProcessPaymentRequest.Order.PaymentStatus == PaymentStatus.Paid)
                return;
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(postProcessPaymentRequest.Order.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");
            await paymentMethod.PostProcessPaymentAsync(postProcessPaymentRequest);
        }

        public async Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (!_paymentSettings.AllowRePostingPayments)
                return false;
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
            if (paymentMethod == null || paymentMethod.PaymentMethodType != PaymentMethodType.Redirection)
                return false;
            if (order.Deleted || order.OrderStatus == OrderStatus.Cancelled || order.PaymentStatus != PaymentStatus.Pending)
                return false;
            return await paymentMethod.CanRePostProcessPaymentAsync(order);
        }

        public async Task<bool> SupportRefundAsync(string paymentMethodSystemName)
            => (await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName))?.SupportRefund ?? false;

        public async Task<bool> SupportPartiallyRefundAsync(string paymentMethodSystemName)
            => (await _paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName))?.SupportPartiallyRefund ?? false;

        public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(refundPaymentRequest.Order.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");
            return await paymentMethod.RefundAsync(refundPaymentRequest);
        }
    }
}

namespace Nop.Services.Cms
{
    using Nop.Services.Plugins;

    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }

    public interface IWidgetPluginManager : IPluginManager<IWidgetPlugin>
    {
        Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string widgetZone = null);
    }

    public class WidgetPluginManager : PluginManager<IWidgetPlugin>, IWidgetPluginManager
    {
        private readonly WidgetSettings _widgetSettings;

        public WidgetPluginManager(IPluginService pluginService, WidgetSettings widgetSettings) : base(pluginService)
            => _widgetSettings = widgetSettings;

        public async Task<IList<IWidgetPlugin>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, string widgetZone = null)
        {
            var widgets = await LoadActivePluginsAsync(_widgetSettings.ActiveWidgetSystemNames, customer, storeId);
            if (string.IsNullOrEmpty(widgetZone))
                return widgets;
            var result = new List<IWidgetPlugin>();
            foreach (var widget in widgets)
                if ((await widget.GetWidgetZonesAsync()).Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                    result.Add(widget);
            return result;
        }
    }
}

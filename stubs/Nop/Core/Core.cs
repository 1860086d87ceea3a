// Stand-in for nopCommerce Nop.Core (BaseEntity, contexts, web helper, exceptions): in-memory, only what the plug-in uses.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Core
{
    public abstract partial class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
        public NopException(string message, Exception innerException) : base(message, innerException) { }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Vendor> GetCurrentVendorAsync();
        Task<Currency> GetWorkingCurrencyAsync();
        Task SetWorkingCurrencyAsync(Currency currency);
        Task<Language> GetWorkingLanguageAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Store GetCurrentStore();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetCurrentIpAddress();
        string GetCurrentRequestProtocol();
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IConfiguration _configuration;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IConfiguration configuration)
        {
            _httpContextAccessor = httpContextAccessor;
            _configuration = configuration;
        }

        private HttpRequest Request => _httpContextAccessor.HttpContext?.Request;

        public bool IsCurrentConnectionSecured() => Request?.IsHttps ?? false;

        public string GetCurrentRequestProtocol() => IsCurrentConnectionSecured() ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = Request;
            if (request == null || !request.Host.HasValue)
            {
                var url = _configuration?["Nop:StoreUrl"] ?? Nop.Services.Stores.StoreService.DefaultStoreUrl;
                return url.EndsWith('/') ? url : url + "/";
            }
            var scheme = useSsl.HasValue ? (useSsl.Value ? Uri.UriSchemeHttps : Uri.UriSchemeHttp) : request.Scheme;
            var location = $"{scheme}://{request.Host}{request.PathBase}";
            return location.EndsWith('/') ? location : location + "/";
        }

        public string GetCurrentIpAddress()
        {
            var context = _httpContextAccessor.HttpContext;
            var forwarded = context?.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrEmpty(forwarded))
                return forwarded.Split(',')[0].Trim();
            return context?.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
        }
    }

    public class WebWorkContext : IWorkContext
    {
        public const string CustomerCookieName = ".Nop.Customer";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Currency> _currencyRepository;
        private readonly IRepository<Language> _languageRepository;
        private readonly Nop.Services.Configuration.ISettingService _settingService;
        private Customer _cachedCustomer;

        public WebWorkContext(IHttpContextAccessor httpContextAccessor, IRepository<Customer> customerRepository,
            IRepository<Currency> currencyRepository, IRepository<Language> languageRepository,
            Nop.Services.Configuration.ISettingService settingService)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerRepository = customerRepository;
            _currencyRepository = currencyRepository;
            _languageRepository = languageRepository;
            _settingService = settingService;
        }

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;

            var context = _httpContextAccessor.HttpContext;
            Customer customer = null;
            if (context != null && context.Request.Cookies.TryGetValue(CustomerCookieName, out var value) && Guid.TryParse(value, out var guid))
                customer = _customerRepository.Table.FirstOrDefault(c => c.CustomerGuid == guid && !c.Deleted);

            // Only the cookie identifies the customer here, never a signed-in user, and the new
            // guest is a bare Customer with no Guests role. nopCommerce asks its authentication
            // service first and inserts guests with the Guests role.
            if (customer == null)
            {
                customer = new Customer { CustomerGuid = Guid.NewGuid() };
                await _customerRepository.InsertAsync(customer);
                if (context != null && !context.Response.HasStarted)
                    context.Response.Cookies.Append(CustomerCookieName, customer.CustomerGuid.ToString(),
                        new CookieOptions { HttpOnly = true, Expires = DateTimeOffset.UtcNow.AddYears(1), IsEssential = true });
            }

            _cachedCustomer = customer;
            return customer;
        }

        /// <summary>
        /// Always null in this stub, whereas nopCommerce returns the active vendor the current
        /// customer is linked to.
        /// </summary>
        public Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            Currency currency = null;
            if (customer.CurrencyId.HasValue)
                currency = await _currencyRepository.GetByIdAsync(customer.CurrencyId.Value);
            if (currency == null || !currency.Published)
            {
                var settings = await _settingService.LoadSettingAsync<Nop.Core.Domain.Directory.CurrencySettings>();
                currency = await _currencyRepository.GetByIdAsync(settings.PrimaryStoreCurrencyId)
                    ?? _currencyRepository.Table.Where(c => c.Published).OrderBy(c => c.DisplayOrder).FirstOrDefault();
            }
            return currency;
        }

        public async Task SetWorkingCurrencyAsync(Currency currency)
        {
            var customer = await GetCurrentCustomerAsync();
            customer.CurrencyId = currency?.Id;
            await _customerRepository.UpdateAsync(customer);
        }

        public async Task<Language> GetWorkingLanguageAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            Language language = null;
            if (customer.LanguageId.HasValue)
                language = await _languageRepository.GetByIdAsync(customer.LanguageId.Value);
            return language ?? _languageRepository.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).FirstOrDefault();
        }
    }

    public class WebStoreContext : IStoreContext
    {
        public const string StoreScopeName = "storeScope";
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IRepository<Store> _storeRepository;

        public WebStoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeRepository = storeRepository;
        }

        public Store GetCurrentStore()
        {
            var host = _httpContextAccessor.HttpContext?.Request.Host.Value;
            var stores = _storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList();
            // With no store rows this stub returns null, whereas nopCommerce throws an exception
            // when no store can be loaded.
            return stores.FirstOrDefault(s => !string.IsNullOrEmpty(host) && s.ContainsHostValue(host)) ?? stores.FirstOrDefault();
        }

        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(GetCurrentStore());

        public Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            if (_storeRepository.Table.Count() < 2)
                return Task.FromResult(0);
            var request = _httpContextAccessor.HttpContext?.Request;
            // The scope comes from a storeScope query value or cookie in this stub. nopCommerce
            // keeps it as a generic attribute of the current customer, set through the admin store
            // scope switch.
            string value = request?.Query[StoreScopeName].FirstOrDefault();
            if (string.IsNullOrEmpty(value))
                request?.Cookies.TryGetValue(StoreScopeName, out value);
            else if (!request.HttpContext.Response.HasStarted)
                request.HttpContext.Response.Cookies.Append(StoreScopeName, value); //the chosen scope stays for the next requests, as nopCommerce keeps it per admin
            if (int.TryParse(value, out var storeId) && _storeRepository.Table.Any(s => s.Id == storeId))
                return Task.FromResult(storeId);
            return Task.FromResult(0);
        }
    }

    public static class CommonHelper
    {
        public static object To(object value, Type destinationType) => To(value, destinationType, CultureInfo.InvariantCulture);

        public static object To(object value, Type destinationType, CultureInfo culture)
        {
            if (value == null)
                return null;
            var sourceType = value.GetType();
            if (destinationType.IsAssignableFrom(sourceType))
                return value;
            var underlying = Nullable.GetUnderlyingType(destinationType);
            if (underlying != null)
            {
                if (value is string s && string.IsNullOrEmpty(s))
                    return null;
                destinationType = underlying;
            }
            if (destinationType == typeof(List<string>) && value is string list)
                return list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (value is List<string> strings && destinationType == typeof(string))
                return string.Join(",", strings);
            var destinationConverter = TypeDescriptor.GetConverter(destinationType);
            if (destinationConverter.CanConvertFrom(sourceType))
                return destinationConverter.ConvertFrom(null, culture, value);
            var sourceConverter = TypeDescriptor.GetConverter(sourceType);
            if (sourceConverter.CanConvertTo(destinationType))
                return sourceConverter.ConvertTo(null, culture, value, destinationType);
            if (destinationType.IsEnum && value is int)
                return Enum.ToObject(destinationType, (int)value);
            return Convert.ChangeType(value, destinationType, culture);
        }

        public static T To<T>(object value) => (T)To(value, typeof(T));
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
        }

        public CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var cacheKey = new CacheKey(Key, Prefixes.ToArray());
            if (!keyObjects.Any())
                return cacheKey;
            cacheKey.Key = string.Format(cacheKey.Key, keyObjects.Select(createCacheKeyParameters).ToArray());
            for (var i = 0; i < cacheKey.Prefixes.Count; i++)
                cacheKey.Prefixes[i] = string.Format(cacheKey.Prefixes[i], keyObjects.Select(createCacheKeyParameters).ToArray());
            return cacheKey;
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; } = new();
    }

    /// <summary>
    /// Only removal is offered in this stub, and nothing adds to the dictionary below, so removals
    /// find no entries. nopCommerce's static cache manager also gets and sets cached items.
    /// </summary>
    public interface IStaticCacheManager
    {
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime Expires, List<string> Prefixes)> _items = new();

        /// <summary>
        /// Collections of ids or of entities fall to the last arm here and are formatted with their
        /// ToString, whereas nopCommerce turns them into a hash of their ids.
        /// </summary>
        private static object CreateParameter(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            decimal d => d.ToString(CultureInfo.InvariantCulture),
            _ => parameter
        };

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
            => cacheKey.Create(CreateParameter, cacheKeyParameters);

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            if (prefixParameters?.Length > 0)
                prefix = string.Format(prefix, prefixParameters.Select(CreateParameter).ToArray());
            foreach (var pair in _items)
                if (pair.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || pair.Value.Prefixes.Contains(prefix))
                    _items.TryRemove(pair.Key, out _);
            return Task.CompletedTask;
        }
    }

    public interface ILocker
    {
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }

    public class MemoryLocker : ILocker
    {
        private readonly ConcurrentDictionary<string, DateTime> _held = new();

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            var now = DateTime.UtcNow;
            var expires = now.Add(expirationTime);
            while (true)
            {
                if (_held.TryAdd(resource, expires))
                    break;
                if (_held.TryGetValue(resource, out var held) && held <= now && _held.TryUpdate(resource, expires, held))
                    break;
                return false;
            }
            try
            {
                await action();
                return true;
            }
            finally
            {
                _held.TryRemove(new KeyValuePair<string, DateTime>(resource, expires));
            }
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        public static string DefaultHttpClient => "default";
    }
}

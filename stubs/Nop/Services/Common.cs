// Stand-in for nopCommerce Nop.Services.{Logging, Messages, Helpers, Security, Stores, Common, Customers, Directory, Catalog}:
// in-memory services over IRepository<T>.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
        Task<IList<Log>> GetAllLogsAsync(DateTime? fromUtc = null, DateTime? toUtc = null, string message = "", LogLevel? logLevel = null);
    }

    public class DefaultLogger : ILogger
    {
        private readonly IRepository<Log> _logRepository;

        public DefaultLogger(IRepository<Log> logRepository)
        {
            _logRepository = logRepository;
        }

        /// <summary>
        /// The customer argument is dropped; nopCommerce stores the customer's id with the log,
        /// along with the IP address and page URLs.
        /// </summary>
        public async Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
        {
            var log = new Log
            {
                LogLevel = logLevel,
                ShortMessage = shortMessage,
                FullMessage = fullMessage,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _logRepository.InsertAsync(log, false);
            return log;
        }

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
            => InsertLogAsync(LogLevel.Warning, message, exception?.ToString() ?? string.Empty, customer);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
            => InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty, customer);

        /// <summary>
        /// Returns every match in one list, newest first; nopCommerce's version also takes a page
        /// index and size and returns only one page.
        /// </summary>
        public Task<IList<Log>> GetAllLogsAsync(DateTime? fromUtc = null, DateTime? toUtc = null, string message = "", LogLevel? logLevel = null)
            => Task.FromResult<IList<Log>>(_logRepository.Table
                .Where(l => (!fromUtc.HasValue || l.CreatedOnUtc >= fromUtc) && (!toUtc.HasValue || l.CreatedOnUtc <= toUtc)
                    && (!logLevel.HasValue || l.LogLevelId == (int)logLevel.Value)
                    && (string.IsNullOrEmpty(message) || (l.ShortMessage ?? "").Contains(message) || (l.FullMessage ?? "").Contains(message)))
                .OrderByDescending(l => l.CreatedOnUtc).ThenByDescending(l => l.Id).ToList());
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; }
    }

    public static class NopMessageDefaults
    {
        public static string NotificationListKey => "NotificationList";
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception, bool logException = true);
    }

    /// Keeps notifications in TempData (key NopMessageDefaults.NotificationListKey, a JSON list of NotifyData) for the next view.
    public class NotificationService : INotificationService
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;
        private readonly Nop.Services.Logging.ILogger _logger;
        private readonly IWorkContext _workContext;

        public NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory,
            Nop.Services.Logging.ILogger logger, IWorkContext workContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _tempDataDictionaryFactory = tempDataDictionaryFactory;
            _logger = logger;
            _workContext = workContext;
        }

        /// Reads (and consumes) the pending notifications, for the host's layout.
        public static IList<NotifyData> ReadNotifications(ITempDataDictionary tempData)
            => tempData?[NopMessageDefaults.NotificationListKey] is string json
                ? JsonSerializer.Deserialize<List<NotifyData>>(json) ?? new List<NotifyData>()
                : new List<NotifyData>();

        public void Notification(NotifyType type, string message, bool encode = true)
        {
            var context = _httpContextAccessor.HttpContext;
            if (context == null)
                return;
            var tempData = _tempDataDictionaryFactory.GetTempData(context);
            var messages = tempData.Peek(NopMessageDefaults.NotificationListKey) is string json
                ? JsonSerializer.Deserialize<List<NotifyData>>(json) ?? new List<NotifyData>()
                : new List<NotifyData>();
            messages.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            tempData[NopMessageDefaults.NotificationListKey] = JsonSerializer.Serialize(messages);
        }

        public void SuccessNotification(string message, bool encode = true) => Notification(NotifyType.Success, message, encode);

        public void WarningNotification(string message, bool encode = true) => Notification(NotifyType.Warning, message, encode);

        public void ErrorNotification(string message, bool encode = true) => Notification(NotifyType.Error, message, encode);

        public async Task ErrorNotificationAsync(Exception exception, bool logException = true)
        {
            if (exception == null)
                return;
            if (logException)
                await _logger.ErrorAsync(exception.Message, exception, await _workContext.GetCurrentCustomerAsync());
            ErrorNotification(exception.Message);
        }
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    }

    /// The user's time zone is UTC.
    public class DateTimeHelper : IDateTimeHelper
    {
        public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
        {
            dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
            return Task.FromResult(sourceDateTimeKind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc));
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Orders
        {
            public const string ORDERS_VIEW = "Orders.OrdersView";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// The stand-in's admin is open: every permission is granted.
    public class PermissionService : IPermissionService
    {
        /// <summary>
        /// Any non-empty name is granted without looking at the customer's roles, where nopCommerce
        /// checks the current customer's role permissions; a null or empty name gives false in
        /// both.
        /// </summary>
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(!string.IsNullOrEmpty(permissionSystemName));
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
        Task InsertStoreAsync(Store store);
    }

    public class StoreService : IStoreService
    {
        public const string DefaultStoreUrl = "http://127.0.0.1:5080/";
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public static string GetStoreUrl(IConfiguration configuration)
        {
            var url = configuration?["Nop:StoreUrl"];
            url = string.IsNullOrWhiteSpace(url) ? DefaultStoreUrl : url.Trim();
            return url.EndsWith('/') ? url : url + "/";
        }

        public Task<IList<Store>> GetAllStoresAsync()
            => Task.FromResult<IList<Store>>(_storeRepository.Table.Where(s => !s.Deleted).OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList());

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        public Task InsertStoreAsync(Store store) => _storeRepository.InsertAsync(store);
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
            => _genericAttributeRepository = genericAttributeRepository;

        private GenericAttribute Find(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _genericAttributeRepository.Table.FirstOrDefault(ga => ga.EntityId == entity.Id && ga.KeyGroup == keyGroup
                && ga.StoreId == storeId && ga.Key.ToLower() == key.ToLower());
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var attribute = Find(entity, key, storeId);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
                return Task.FromResult(defaultValue);
            return Task.FromResult(CommonHelper.To<TPropType>(attribute.Value));
        }
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

        /// <summary>
        /// The address is stored as given; nopCommerce's version first sets CreatedOnUtc and turns
        /// a CountryId or StateProvinceId of 0 into null.
        /// </summary>
        public Task InsertAddressAsync(Address address)
        {
            return _addressRepository.InsertAsync(address);
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task UpdateCustomerAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;

        public CustomerService(IRepository<Customer> customerRepository) => _customerRepository = customerRepository;

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;
        private readonly ISettingService _settingService;

        public CurrencyService(IRepository<Currency> currencyRepository, ISettingService settingService)
        {
            _currencyRepository = currencyRepository;
            _settingService = settingService;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
            => Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null
                : _currencyRepository.Table.FirstOrDefault(c => c.CurrencyCode.ToLower() == currencyCode.ToLower()));

        /// <summary>
        /// storeId is ignored here, unlike nopCommerce, which keeps only currencies mapped to that
        /// store when it is above zero.
        /// </summary>
        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0)
            => Task.FromResult<IList<Currency>>(_currencyRepository.Table.Where(c => showHidden || c.Published)
                .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToList());

        private async Task<Currency> GetPrimaryExchangeRateCurrencyAsync()
        {
            var settings = await _settingService.LoadSettingAsync<CurrencySettings>();
            return await GetCurrencyByIdAsync(settings.PrimaryExchangeRateCurrencyId)
                ?? throw new NopException("Primary exchange rate currency cannot be loaded");
        }

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrencyCode)
        {
            var settings = await _settingService.LoadSettingAsync<CurrencySettings>();
            var primary = await GetCurrencyByIdAsync(settings.PrimaryStoreCurrencyId);
            var exchange = await GetPrimaryExchangeRateCurrencyAsync();
            // The amount goes to the exchange-rate currency by dividing by the primary's rate,
            // then to the target by multiplying by its rate: 10 with a primary rate of 2 and a
            // target rate of 3 gives 10 / 2 = 5, then 5 * 3 = 15. A primary rate of 0 throws
            // DivideByZeroException here and a target rate of 0 gives 0, where nopCommerce throws
            // NopException for either.
            var inExchange = primary.Id == exchange.Id ? amount : amount / primary.Rate;
            return targetCurrencyCode.Id == exchange.Id ? inExchange : inExchange * targetCurrencyCode.Rate;
        }
    }

    public interface ICountryService
    {
        Task<Country> GetCountryByAddressAsync(Address address);
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

        public Task<Country> GetCountryByAddressAsync(Address address) => _countryRepository.GetByIdAsync(address?.CountryId ?? 0);

        /// <summary>
        /// languageId is ignored and countries are sorted by their stored name; nopCommerce sorts
        /// by the name localized into that language and filters by store mapping.
        /// </summary>
        public Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false)
            => Task.FromResult<IList<Country>>(_countryRepository.Table.Where(c => showHidden || c.Published)
                .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToList());
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository) => _stateProvinceRepository = stateProvinceRepository;

        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => _stateProvinceRepository.GetByIdAsync(address?.StateProvinceId ?? 0);
    }
}

namespace Nop.Services.Catalog
{
    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    /// Rounds as nopCommerce's default rounding type (Rounding001): two decimals.
    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// The currency argument is ignored; nopCommerce takes the rounding type from the given
        /// currency, or from the working currency when none is given.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) => Task.FromResult(Math.Round(value, 2));
    }
}

namespace Nop.Services.Seo { internal static class NamespaceMarker { } }
namespace Nop.Services.Shipping.Pickup { internal static class NamespaceMarker { } }

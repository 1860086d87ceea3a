// Stand-in for nopCommerce Nop.Services.Configuration (ISettingService): settings kept in memory as strings,
// keyed "<settingsclass>.<property>" in lower case, per store (store 0 = all stores).
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration
{
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", NopEntityCacheDefaults.AllPrefix);
        public static string NopEntityCachePrefix => NopEntityCacheDefaults.AllPrefix;
    }

    internal static class NopEntityCacheDefaults
    {
        public const string AllPrefix = "Nop.setting.";
    }

    /// Converts a List of strings to and from its comma list, as nopCommerce's GenericListTypeConverter does.
    public class GenericListTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            => value is string s
                ? s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                : base.ConvertFrom(context, culture, value);

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            => destinationType == typeof(string) && value is IEnumerable<string> list
                ? string.Join(",", list)
                : base.ConvertTo(context, culture, value, destinationType);
    }

    public interface ISettingService
    {
        Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task ClearCacheAsync();
        string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new();
    }

    public class SettingService : ISettingService
    {
        private readonly IRepository<Setting> _settingRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        static SettingService()
        {
            // Only List<string> gets a string converter in this stub, while nopCommerce also
            // registers list converters for other types such as List<int>. Here a List<int>
            // property has no converter from string, so SaveSettingAsync skips it and
            // LoadSettingAsync leaves it at its default.
            TypeDescriptor.AddAttributes(typeof(List<string>), new TypeConverterAttribute(typeof(GenericListTypeConverter)));
        }

        public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
        {
            _settingRepository = settingRepository;
            _staticCacheManager = staticCacheManager;
        }

        private static string Normalize(string key) => key?.Trim().ToLowerInvariant() ?? string.Empty;

        private static IEnumerable<PropertyInfo> SettingProperties(Type type)
            => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

        private static string ToStoredValue(object value)
        {
            if (value == null)
                return string.Empty;
            var converter = TypeDescriptor.GetConverter(value.GetType());
            return converter.CanConvertTo(typeof(string))
                ? converter.ConvertToInvariantString(value) ?? string.Empty
                : value.ToString();
        }

        private static bool TryFromStoredValue(string value, Type type, out object result)
        {
            result = null;
            var converter = TypeDescriptor.GetConverter(type);
            if (!converter.CanConvertFrom(typeof(string)))
                return false;
            try
            {
                if (Nullable.GetUnderlyingType(type) != null && string.IsNullOrEmpty(value))
                    return true;
                result = converter.ConvertFromInvariantString(value);
                return true;
            }
            catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException)
            {
                return false;
            }
        }

        public Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
        {
            if (string.IsNullOrEmpty(key))
                return Task.FromResult<Setting>(null);
            key = Normalize(key);
            // Each call queries the repository table directly, with no cache, while nopCommerce
            // looks the key up in a cached dictionary of all settings. So ClearCacheAsync does not
            // change what this stub reads.
            var settings = _settingRepository.Table.Where(s => s.Name == key).ToList();
            var setting = settings.FirstOrDefault(s => s.StoreId == storeId);
            if (setting == null && storeId > 0 && loadSharedValueIfNotFound)
                setting = settings.FirstOrDefault(s => s.StoreId == 0);
            return Task.FromResult(setting);
        }

        public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
        {
            ArgumentNullException.ThrowIfNull(key);
            key = Normalize(key);
            var valueStr = ToStoredValue(value);
            var setting = await GetSettingAsync(key, storeId);
            if (setting != null)
            {
                setting.Value = valueStr;
                await _settingRepository.UpdateAsync(setting, false);
            }
            else
                await _settingRepository.InsertAsync(new Setting { Name = key, Value = valueStr, StoreId = storeId }, false);
            if (clearCache)
                await ClearCacheAsync();
        }

        public async Task DeleteSettingAsync(Setting setting)
        {
            await _settingRepository.DeleteAsync(setting, false);
            await ClearCacheAsync();
        }

        public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
            => await GetSettingAsync(GetSettingKey(settings, keySelector), storeId) != null;

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
            => (T)await LoadSettingAsync(typeof(T), storeId);

        public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var prop in SettingProperties(type))
            {
                var setting = await GetSettingAsync(type.Name + "." + prop.Name, storeId, true);
                if (setting == null)
                    continue;
                if (TryFromStoredValue(setting.Value, prop.PropertyType, out var value))
                    prop.SetValue(settings, value);
            }
            return settings;
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var prop in SettingProperties(typeof(T)))
            {
                if (!TypeDescriptor.GetConverter(prop.PropertyType).CanConvertFrom(typeof(string)))
                    continue;
                await SetSettingAsync(typeof(T).Name + "." + prop.Name, prop.GetValue(settings), storeId, false);
            }
            await ClearCacheAsync();
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (keySelector.Body is not MemberExpression { Member: PropertyInfo propInfo })
                throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property.");
            var key = GetSettingKey(settings, keySelector);
            var value = (TPropType)propInfo.GetValue(settings, null);
            if (value != null)
                await SetSettingAsync(key, value, storeId, clearCache);
            else
                await SetSettingAsync(key, string.Empty, storeId, clearCache);
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else if (storeId > 0)
                await DeleteSettingAsync(settings, keySelector, storeId);
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var keys = SettingProperties(typeof(T)).Select(p => Normalize(typeof(T).Name + "." + p.Name)).ToHashSet();
            await _settingRepository.DeleteAsync(s => keys.Contains(s.Name));
            await ClearCacheAsync();
        }

        public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
        {
            var setting = await GetSettingAsync(GetSettingKey(settings, keySelector), storeId);
            if (setting != null)
                await DeleteSettingAsync(setting);
        }

        public Task ClearCacheAsync() => _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.NopEntityCachePrefix);

        public string GetSettingKey<TSettings, T>(TSettings settings, Expression<Func<TSettings, T>> keySelector) where TSettings : ISettings, new()
        {
            if (keySelector.Body is not MemberExpression { Member: PropertyInfo propInfo })
                throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property.");
            return Normalize(typeof(TSettings).Name + "." + propInfo.Name);
        }
    }
}

// Stand-in for nopCommerce Nop.Services.Localization (ILocalizationService, ILanguageService, ILocalizedEntityService):
// in-memory resource table, one default language "English" (en-US, id 1).
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public class LanguageService : ILanguageService
    {
        private readonly IRepository<Language> _languageRepository;

        public LanguageService(IRepository<Language> languageRepository) => _languageRepository = languageRepository;

        /// <summary>
        /// storeId is ignored in this stub. For a store id above zero, nopCommerce keeps only the
        /// languages that store mapping allows for that store.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
            => Task.FromResult<IList<Language>>(_languageRepository.Table.Where(l => showHidden || l.Published)
                .OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToList());

        public Task<Language> GetLanguageByIdAsync(int languageId) => _languageRepository.GetByIdAsync(languageId);
    }

    public interface ILocalizedEntityService
    {
        Task<string> GetLocalizedValueAsync(int languageId, int entityId, string localeKeyGroup, string localeKey);
        Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity;
    }

    public class LocalizedEntityService : ILocalizedEntityService
    {
        private readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

        public LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository)
            => _localizedPropertyRepository = localizedPropertyRepository;

        public Task<string> GetLocalizedValueAsync(int languageId, int entityId, string localeKeyGroup, string localeKey)
            => Task.FromResult(_localizedPropertyRepository.Table.FirstOrDefault(lp => lp.LanguageId == languageId && lp.EntityId == entityId
                && lp.LocaleKeyGroup == localeKeyGroup && lp.LocaleKey == localeKey)?.LocaleValue ?? string.Empty);

        public async Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            if (keySelector.Body is not MemberExpression { Member: PropertyInfo propInfo })
                throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property.");
            var localeKeyGroup = entity.GetType().Name;
            var localeKey = propInfo.Name;
            var prop = _localizedPropertyRepository.Table.FirstOrDefault(lp => lp.EntityId == entity.Id && lp.LocaleKey == localeKey
                && lp.LocaleKeyGroup == localeKeyGroup && lp.LanguageId == languageId);
            if (prop != null)
            {
                if (string.IsNullOrWhiteSpace(localeValue))
                    await _localizedPropertyRepository.DeleteAsync(prop, false);
                else
                {
                    prop.LocaleValue = localeValue;
                    await _localizedPropertyRepository.UpdateAsync(prop, false);
                }
            }
            else if (!string.IsNullOrWhiteSpace(localeValue))
                await _localizedPropertyRepository.InsertAsync(new LocalizedProperty
                {
                    EntityId = entity.Id, LanguageId = languageId, LocaleKey = localeKey, LocaleKeyGroup = localeKeyGroup, LocaleValue = localeValue
                }, false);
        }
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourceAsync(string resourceName);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();
        Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new();
    }

    public class LocalizationService : ILocalizationService
    {
        private readonly IRepository<LocaleStringResource> _resourceRepository;
        private readonly ILanguageService _languageService;
        private readonly ILocalizedEntityService _localizedEntityService;
        private readonly ISettingService _settingService;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository, ILanguageService languageService,
            ILocalizedEntityService localizedEntityService, ISettingService settingService, IWorkContext workContext, ILogger logger)
        {
            _resourceRepository = resourceRepository;
            _languageService = languageService;
            _localizedEntityService = localizedEntityService;
            _settingService = settingService;
            _workContext = workContext;
            _logger = logger;
        }

        private static string Normalize(string key) => key?.Trim().ToLowerInvariant() ?? string.Empty;

        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            // With no working language this stub returns the key itself, while nopCommerce returns
            // an empty string.
            return language == null ? resourceKey ?? string.Empty : await GetResourceAsync(resourceKey, language.Id);
        }

        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
        {
            resourceKey = resourceKey?.Trim() ?? string.Empty;
            var key = Normalize(resourceKey);
            var result = _resourceRepository.Table.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName == key)?.ResourceValue;
            if (!string.IsNullOrEmpty(result))
                return result;

            if (logIfNotFound)
                await _logger.WarningAsync($"Resource string ({resourceKey}) is not found. Language ID = {languageId}");

            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;
            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            var languageIds = languageId.HasValue
                ? new List<int> { languageId.Value }
                : (await _languageService.GetAllLanguagesAsync(true)).Select(l => l.Id).ToList();
            foreach (var id in languageIds)
                foreach (var resource in resources)
                    await SetResourceAsync(id, resource.Key, resource.Value);
        }

        private async Task SetResourceAsync(int languageId, string resourceName, string resourceValue)
        {
            var key = Normalize(resourceName);
            var existing = _resourceRepository.Table.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName == key);
            if (existing != null)
            {
                existing.ResourceValue = resourceValue;
                await _resourceRepository.UpdateAsync(existing, false);
            }
            else
                await _resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = languageId, ResourceName = key, ResourceValue = resourceValue }, false);
        }

        public Task DeleteLocaleResourceAsync(string resourceName) => DeleteLocaleResourcesAsync(new List<string> { resourceName });

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var keys = resourceNames.Select(Normalize).ToHashSet();
            await _resourceRepository.DeleteAsync(r => (!languageId.HasValue || r.LanguageId == languageId.Value) && keys.Contains(r.ResourceName));
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = Normalize(resourceNamePrefix);
            await _resourceRepository.DeleteAsync(r => (!languageId.HasValue || r.LanguageId == languageId.Value) && r.ResourceName.StartsWith(prefix));
        }

        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("T must be an enumerated type");
            var resourceName = $"Enums.{typeof(TEnum)}.{enumValue}";
            var language = languageId ?? (await _workContext.GetWorkingLanguageAsync())?.Id ?? 0;
            var result = await GetResourceAsync(resourceName, language, false, string.Empty, true);
            return string.IsNullOrEmpty(result) ? ConvertEnum(enumValue.ToString()) : result;
        }

        /// nopCommerce's CommonHelper.ConvertEnum: "PartiallyRefunded" becomes "Partially Refunded".
        public static string ConvertEnum(string value) => Regex.Replace(value ?? string.Empty, "(?<=[a-z0-9])([A-Z])", " $1");

        public async Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
        {
            var key = _settingService.GetSettingKey(settings, keySelector);
            var setting = await _settingService.GetSettingAsync(key, storeId, true);
            if (setting == null)
                return null;

            if (ensureTwoPublishedLanguages && (await _languageService.GetAllLanguagesAsync()).Count < 2)
                return returnDefaultValue ? setting.Value : string.Empty;

            var localizedValue = await _localizedEntityService.GetLocalizedValueAsync(languageId, setting.Id, nameof(Setting), nameof(Setting.Value));
            if (!string.IsNullOrEmpty(localizedValue))
                return localizedValue;
            return returnDefaultValue ? setting.Value : string.Empty;
        }

        public async Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector,
            int languageId, string value) where TSettings : ISettings, new()
        {
            var key = _settingService.GetSettingKey(settings, keySelector);
            var setting = await _settingService.GetSettingAsync(key);
            if (setting == null)
                return;
            await _localizedEntityService.SaveLocalizedValueAsync(setting, x => x.Value, value, languageId);
        }
    }
}

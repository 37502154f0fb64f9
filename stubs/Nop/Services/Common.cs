// Stand-in for nopCommerce's Nop.Services.Configuration/Localization/Common/Logging/Events/Messages/Security and the
// request contexts: settings per store, locale resources, generic attributes, addresses, logger, event dispatch.
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.Stores;

namespace Nop.Services.Configuration
{
	public static class NopSettingsDefaults
	{
		public static string SettingsPrefix => "Nop.setting.";
		public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", SettingsPrefix);
	}

	public interface ISettingService
	{
		Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
		Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
		Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
		Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
		Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
		Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
		Task DeleteSettingAsync<T>() where T : ISettings, new();
		Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
		Task<IList<Setting>> GetAllSettingsAsync();
		Task DeleteSettingsAsync(IList<Setting> settings);
		Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);
		Task ClearCacheAsync();
	}

	// One setting per property ("ClassName.Property") per store; store 0 is shared, a store's own value overrides it.
	public class SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager) : ISettingService
	{
		private Task<Dictionary<string, List<Setting>>> GetAllDictionaryAsync() =>
			staticCacheManager.GetAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey, () => Task.FromResult(
				settingRepository.Table.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
					.ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase)));

		private async Task<Setting> FindAsync(string key, int storeId, bool loadShared)
		{
			if (!(await GetAllDictionaryAsync()).TryGetValue(key, out var list))
				return null;
			return list.FirstOrDefault(s => s.StoreId == storeId) ?? (loadShared && storeId > 0 ? list.FirstOrDefault(s => s.StoreId == 0) : null);
		}

		private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
		{
			var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
			if (body is not MemberExpression { Member: PropertyInfo property })
				throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.");
			return typeof(T).Name + "." + property.Name;
		}

		private static IEnumerable<PropertyInfo> Properties(Type type) => type.GetProperties().Where(p => p.CanRead && p.CanWrite);

		public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

		public async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
		{
			var settings = (ISettings)Activator.CreateInstance(type);
			foreach (var property in Properties(type))
			{
				var setting = await FindAsync(type.Name + "." + property.Name, storeId, true);
				if (setting == null)
					continue;
				try
				{
					property.SetValue(settings, CommonHelper.To(setting.Value, property.PropertyType));
				}
				catch (Exception exc) when (exc is FormatException or ArgumentException or InvalidCastException or OverflowException or Newtonsoft.Json.JsonException)
				{
					//a value that does not fit the property keeps the class default
				}
			}
			return settings;
		}

		public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
		{
			foreach (var property in Properties(typeof(T)))
				await SetSettingAsync(typeof(T).Name + "." + property.Name, property.GetValue(settings), storeId, false);
			await ClearCacheAsync();
		}

		public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
			SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), storeId, clearCache);

		public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
		{
			if (overrideForStore || storeId == 0)
				await SaveSettingAsync(settings, keySelector, storeId, clearCache);
			else
				await DeleteSettingAsync(settings, keySelector, storeId);
		}

		public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
			await FindAsync(GetKey(keySelector), storeId, false) != null;

		public async Task DeleteSettingAsync<T>() where T : ISettings, new()
		{
			var prefix = typeof(T).Name + ".";
			foreach (var setting in settingRepository.Table.Where(s => s.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
				await settingRepository.DeleteAsync(setting);
			await ClearCacheAsync();
		}

		public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
		{
			var key = GetKey(keySelector);
			foreach (var setting in settingRepository.Table.Where(s => s.StoreId == storeId && s.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList())
				await settingRepository.DeleteAsync(setting);
			await ClearCacheAsync();
		}

		public Task<IList<Setting>> GetAllSettingsAsync() =>
			Task.FromResult<IList<Setting>>(settingRepository.Table.OrderBy(s => s.Name).ThenBy(s => s.StoreId).ToList());

		public async Task DeleteSettingsAsync(IList<Setting> settings)
		{
			foreach (var setting in settings)
				await settingRepository.DeleteAsync(setting);
			await ClearCacheAsync();
		}

		public async Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
		{
			var text = CommonHelper.ToInvariantString(value) ?? string.Empty;
			var setting = settingRepository.Table.FirstOrDefault(s => s.StoreId == storeId && s.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
			if (setting != null)
			{
				setting.Value = text;
				await settingRepository.UpdateAsync(setting);
			}
			else
				await settingRepository.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
			if (clearCache)
				await ClearCacheAsync();
		}

		public Task ClearCacheAsync() => staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsPrefix);
	}
}

namespace Nop.Services.Localization
{
	public interface ILanguageService
	{
		Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
	}

	public class LanguageService(IRepository<Language> languageRepository) : ILanguageService
	{
		/// <summary>
		/// storeId is ignored in this stub, whereas nopCommerce limits the list to languages mapped
		/// to that store when storeId is above 0.
		/// </summary>
		public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
			Task.FromResult<IList<Language>>(languageRepository.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToList());

	}

	public interface ILocalizationService
	{
		Task<string> GetResourceAsync(string resourceKey);
		Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false);
		Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
		Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
		Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
		Task<string> GetLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId, bool returnDefaultValue = true) where TPlugin : IPlugin;
		Task SaveLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId, string localizedFriendlyName) where TPlugin : IPlugin;
	}

	// Resources per language; an unknown key comes back as the key itself
	public class LocalizationService(IRepository<LocaleStringResource> resourceRepository, ILanguageService languageService,
		IHttpContextAccessor httpContextAccessor) : ILocalizationService
	{
		private LocaleStringResource Find(string name, int languageId) =>
			resourceRepository.Table.FirstOrDefault(r => r.LanguageId == languageId && r.ResourceName.Equals(name, StringComparison.OrdinalIgnoreCase));

		private async Task<IEnumerable<int>> LanguageIdsAsync(int? languageId) =>
			languageId.HasValue ? [languageId.Value] : (await languageService.GetAllLanguagesAsync(true)).Select(l => l.Id);

		private static string FriendlyNameKey(IPlugin plugin) => "Plugins.FriendlyName." + plugin.PluginDescriptor?.SystemName;

		public async Task<string> GetResourceAsync(string resourceKey)
		{
			var workContext = httpContextAccessor.HttpContext?.RequestServices.GetService<IWorkContext>();
			var language = workContext != null
				? await workContext.GetWorkingLanguageAsync()
				: (await languageService.GetAllLanguagesAsync()).FirstOrDefault();
			return await GetResourceAsync(resourceKey, language?.Id ?? 0);
		}

		/// <summary>
		/// logIfNotFound is ignored in this stub and a missing resource is never logged, whereas
		/// nopCommerce writes a warning to the log in that case.
		/// </summary>
		public Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "", bool returnEmptyIfNotFound = false)
		{
			var resource = string.IsNullOrEmpty(resourceKey) ? null : Find(resourceKey.Trim(), languageId);
			if (resource != null)
				return Task.FromResult(resource.ResourceValue);
			if (!string.IsNullOrEmpty(defaultValue))
				return Task.FromResult(defaultValue);
			return Task.FromResult(returnEmptyIfNotFound ? string.Empty : resourceKey);
		}

		public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
		{
			foreach (var id in await LanguageIdsAsync(languageId))
				foreach (var (name, value) in resources)
					await SetAsync(name, value, id);
		}

		private async Task SetAsync(string name, string value, int languageId)
		{
			var resource = Find(name, languageId);
			if (resource == null)
				await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = languageId, ResourceName = name, ResourceValue = value });
			else
			{
				resource.ResourceValue = value;
				await resourceRepository.UpdateAsync(resource);
			}
		}

		public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
		{
			var names = new HashSet<string>(resourceNames.Where(n => !string.IsNullOrEmpty(n)), StringComparer.OrdinalIgnoreCase);
			foreach (var resource in resourceRepository.Table.Where(r => names.Contains(r.ResourceName) && (!languageId.HasValue || r.LanguageId == languageId)).ToList())
				await resourceRepository.DeleteAsync(resource);
		}

		public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
		{
			if (string.IsNullOrEmpty(resourceNamePrefix))
				return;
			foreach (var resource in resourceRepository.Table.Where(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase) && (!languageId.HasValue || r.LanguageId == languageId)).ToList())
				await resourceRepository.DeleteAsync(resource);
		}

		public Task<string> GetLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId, bool returnDefaultValue = true) where TPlugin : IPlugin
		{
			ArgumentNullException.ThrowIfNull(plugin);
			var value = Find(FriendlyNameKey(plugin), languageId)?.ResourceValue;
			return Task.FromResult(!string.IsNullOrEmpty(value) ? value : returnDefaultValue ? plugin.PluginDescriptor?.FriendlyName : null);
		}

		public async Task SaveLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId, string localizedFriendlyName) where TPlugin : IPlugin
		{
			ArgumentNullException.ThrowIfNull(plugin);
			if (string.IsNullOrWhiteSpace(localizedFriendlyName))
				await DeleteLocaleResourcesAsync([FriendlyNameKey(plugin)], languageId);
			else
				await SetAsync(FriendlyNameKey(plugin), localizedFriendlyName, languageId);
		}
	}
}

namespace Nop.Services.Common
{
	public interface IGenericAttributeService
	{
		Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup);
		Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
		Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
		Task DeleteAttributeAsync(GenericAttribute attribute);
	}

	// Values kept as text (see CommonHelper.ToInvariantString); an empty value deletes the attribute
	public class GenericAttributeService(IRepository<GenericAttribute> attributeRepository) : IGenericAttributeService
	{
		private GenericAttribute Find(BaseEntity entity, string key, int storeId) =>
			attributeRepository.Table.FirstOrDefault(a => a.EntityId == entity.Id && a.KeyGroup == entity.GetType().Name && a.StoreId == storeId &&
				a.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

		public Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup) =>
			Task.FromResult<IList<GenericAttribute>>(attributeRepository.Table.Where(a => a.EntityId == entityId && a.KeyGroup == keyGroup).ToList());

		public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
		{
			ArgumentNullException.ThrowIfNull(entity);
			var attribute = Find(entity, key, storeId);
			return Task.FromResult(attribute == null || string.IsNullOrEmpty(attribute.Value) ? defaultValue : CommonHelper.To<TPropType>(attribute.Value));
		}

		public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
		{
			ArgumentNullException.ThrowIfNull(entity);
			var text = CommonHelper.ToInvariantString(value);
			var attribute = Find(entity, key, storeId);
			if (string.IsNullOrEmpty(text))
			{
				if (attribute != null)
					await attributeRepository.DeleteAsync(attribute);
			}
			else if (attribute == null)
				await attributeRepository.InsertAsync(new GenericAttribute
				{
					EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId,
				});
			else
			{
				attribute.Value = text;
				await attributeRepository.UpdateAsync(attribute);
			}
		}

		public Task DeleteAttributeAsync(GenericAttribute attribute) => attributeRepository.DeleteAsync(attribute);
	}

	public interface IAddressService
	{
		Task<Address> GetAddressByIdAsync(int addressId);
		Task InsertAddressAsync(Address address);
		Task UpdateAddressAsync(Address address);
		Task DeleteAddressAsync(Address address);
	}

	public class AddressService(IRepository<Address> addressRepository) : IAddressService
	{
		public Task<Address> GetAddressByIdAsync(int addressId) => addressRepository.GetByIdAsync(addressId);

		public Task InsertAddressAsync(Address address)
		{
			if (address.CreatedOnUtc == default)
				address.CreatedOnUtc = DateTime.UtcNow;
			return addressRepository.InsertAsync(address);
		}

		public Task UpdateAddressAsync(Address address) => addressRepository.UpdateAsync(address);
		public Task DeleteAddressAsync(Address address) => addressRepository.DeleteAsync(address);
	}

	// The current customer is the one active customer the host seeds (the admin who is also the shopper)
	public class WorkContext(IRepository<Customer> customerRepository, ILanguageService languageService, ICurrencyService currencyService,
		IGenericAttributeService genericAttributeService, IStoreContext storeContext, CurrencySettings currencySettings, TaxSettings taxSettings) : IWorkContext
	{
		private Customer _customer;
		private Language _language;
		private Currency _currency;

		public Task<Customer> GetCurrentCustomerAsync() =>
			Task.FromResult(_customer ??= customerRepository.Table.Where(c => c.Active && !c.Deleted).OrderBy(c => c.Id).FirstOrDefault());

		private async Task<int> StoreIdAsync() => (await storeContext.GetCurrentStoreAsync())?.Id ?? 0;

		public async Task<Language> GetWorkingLanguageAsync()
		{
			if (_language != null)
				return _language;
			var languages = await languageService.GetAllLanguagesAsync();
			var customer = await GetCurrentCustomerAsync();
			var id = customer == null ? 0 : await genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.LanguageIdAttribute, await StoreIdAsync());
			return _language = languages.FirstOrDefault(l => l.Id == id) ?? languages.FirstOrDefault();
		}

		public async Task<Currency> GetWorkingCurrencyAsync()
		{
			if (_currency != null)
				return _currency;
			var currencies = await currencyService.GetAllCurrenciesAsync();
			var customer = await GetCurrentCustomerAsync();
			var id = customer == null ? 0 : await genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.CurrencyIdAttribute, await StoreIdAsync());
			return _currency = currencies.FirstOrDefault(c => c.Id == id)
				?? currencies.FirstOrDefault(c => c.Id == currencySettings.PrimaryStoreCurrencyId)
				?? currencies.FirstOrDefault();
		}

		/// <summary>
		/// Returns the store setting only in this stub, whereas nopCommerce lets the customer's own
		/// tax display choice win when customers are allowed to select it.
		/// </summary>
		public Task<TaxDisplayType> GetTaxDisplayTypeAsync() => Task.FromResult(taxSettings.TaxDisplayType);
	}

	public class StoreContext(IStoreService storeService, IHttpContextAccessor httpContextAccessor) : IStoreContext
	{
		private const string StoreScopeSessionKey = "Nop.AdminAreaStoreScopeConfiguration";
		private Store _store;

		private ISession Session => httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;

		public async Task<Store> GetCurrentStoreAsync()
		{
			if (_store != null)
				return _store;
			//one store is served; the first by display order
			return _store = (await storeService.GetAllStoresAsync()).FirstOrDefault();
		}

		// 0 (all stores) unless there are several stores and one was chosen
		public async Task<int> GetActiveStoreScopeConfigurationAsync()
		{
			var stores = await storeService.GetAllStoresAsync();
			// The chosen scope lives in the session in this stub, so it is lost with the session
			// and is 0 without one, whereas nopCommerce keeps it as a generic attribute on the
			// current customer.
			if (stores.Count < 2 || Session?.GetInt32(StoreScopeSessionKey) is not int storeId)
				return 0;
			return stores.Any(s => s.Id == storeId) ? storeId : 0;
		}

		public Task SetActiveStoreScopeConfigurationAsync(int storeId)
		{
			// Without a session the call does nothing in this stub, whereas nopCommerce saves the
			// store id as a generic attribute on the current customer.
			Session?.SetInt32(StoreScopeSessionKey, storeId);
			return Task.CompletedTask;
		}
	}

	public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreService storeService) : IWebHelper
	{
		public string GetStoreLocation(bool? useSsl = null)
		{
			var request = httpContextAccessor.HttpContext?.Request;
			if (request != null)
			{
				var scheme = useSsl == null ? request.Scheme : useSsl.Value ? "https" : "http";
				return $"{scheme}://{request.Host}{request.PathBase}".TrimEnd('/') + "/";
			}
			var url = storeService.GetAllStoresAsync().GetAwaiter().GetResult().FirstOrDefault()?.Url ?? string.Empty;
			return url.TrimEnd('/') + "/";
		}
	}
}

namespace Nop.Services.Logging
{
	public interface ILogger
	{
		Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null);
		Task WarningAsync(string message, Exception exception = null, Customer customer = null);
		Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
	}

	// The host's log, kept in IRepository<Log>
	public class DefaultLogger(IRepository<Log> logRepository) : ILogger
	{
		public async Task<Log> InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "", Customer customer = null)
		{
			// The log entry gets no IP address, page URL or referrer in this stub, and no level or
			// ignore-word filter applies, unlike nopCommerce, which fills these from the request
			// and skips ignored messages.
			var log = new Log
			{
				LogLevel = logLevel, ShortMessage = shortMessage, FullMessage = fullMessage ?? string.Empty, CustomerId = customer?.Id, CreatedOnUtc = DateTime.UtcNow
			};
			await logRepository.InsertAsync(log);
			return log;
		}

		public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertLogAsync(LogLevel.Warning, message, exception?.ToString(), customer);
		public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertLogAsync(LogLevel.Error, message, exception?.ToString(), customer);
	}
}

namespace Nop.Services.Events
{
	public interface IConsumer<T>
	{
		Task HandleEventAsync(T eventMessage);
	}

	public interface IEventPublisher
	{
		Task PublishAsync<TEvent>(TEvent @event);
	}

	// Every registered IConsumer<TEvent> of the current scope runs; one that throws is logged and the others still run
	public class EventPublisher(IServiceProvider serviceProvider, ILogger logger) : IEventPublisher
	{
		public async Task PublishAsync<TEvent>(TEvent @event)
		{
			foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
			{
				try
				{
					await consumer.HandleEventAsync(@event);
				}
				catch (Exception exc)
				{
					await logger.ErrorAsync($"{consumer.GetType().Name} failed on {typeof(TEvent).Name}: {exc.Message}", exc);
				}
			}
		}
	}
}

namespace Nop.Services.Messages
{
	public enum NotifyType { Success, Error, Warning }

	public record NotifyData(NotifyType Type, string Message, bool Encode);

	public interface INotificationService
	{
		IList<NotifyData> Notifications { get; }
		void SuccessNotification(string message, bool encode = true);
		void WarningNotification(string message, bool encode = true);
		void ErrorNotification(string message, bool encode = true);
	}

	// kept for the current request, for the page to show
	public class NotificationService : INotificationService
	{
		/// <summary>
		/// The list lives only for this object in this stub, whereas nopCommerce keeps
		/// notifications in TempData so they survive a redirect.
		/// </summary>
		public IList<NotifyData> Notifications { get; } = new List<NotifyData>();
		public void SuccessNotification(string message, bool encode = true) => Notifications.Add(new(NotifyType.Success, message, encode));
		public void WarningNotification(string message, bool encode = true) => Notifications.Add(new(NotifyType.Warning, message, encode));
		public void ErrorNotification(string message, bool encode = true) => Notifications.Add(new(NotifyType.Error, message, encode));
	}
}

namespace Nop.Services.Security
{
	public static partial class StandardPermission
	{
		public static class Configuration
		{
			public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
		}
	}

}

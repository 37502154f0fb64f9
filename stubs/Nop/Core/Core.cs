// Stand-in for nopCommerce's Nop.Core basics: base entity, helpers, async LINQ over in-memory tables, the context
// contracts, settings marker, session JSON extensions, static cache and the engine (service locator, file provider).
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;

namespace Nop.Core
{
	public abstract class BaseEntity
	{
		public int Id { get; set; }
	}

	public class NopException : Exception
	{
		public NopException() { }
		public NopException(string message) : base(message) { }
		public NopException(string message, Exception innerException) : base(message, innerException) { }
	}

	public static class CommonHelper
	{
		private static readonly Regex _email = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

		public static bool IsValidEmail(string email) => !string.IsNullOrWhiteSpace(email) && _email.IsMatch(email.Trim());

		public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
		{
			if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
				return str;
			var len = maxLength - (postfix?.Length ?? 0);
			return (len > 0 ? str[..len] : string.Empty) + postfix;
		}

		// Text form of a stored value (settings, generic attributes, custom values): invariant culture,
		// enums by name, string lists comma-separated, anything else as JSON.
		public static string ToInvariantString(object value) => value switch
		{
			null => null,
			string s => s,
			Enum e => e.ToString(),
			IEnumerable<string> list => string.Join(",", list),
			DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
			IConvertible c => c.ToString(CultureInfo.InvariantCulture),
			Guid g => g.ToString(),
			_ => JsonConvert.SerializeObject(value)
		};

		public static object To(string value, Type type)
		{
			var underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
				return string.IsNullOrEmpty(value) ? null : To(value, underlying);
			if (type == typeof(string))
				return value;
			if (string.IsNullOrEmpty(value))
				return type.IsValueType ? Activator.CreateInstance(type) : type == typeof(List<string>) ? new List<string>() : null;
			if (type.IsEnum)
				return Enum.Parse(type, value, true);
			if (type == typeof(List<string>) || type == typeof(IList<string>))
				return value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
			if (type == typeof(Guid))
				return Guid.Parse(value);
			if (type == typeof(DateTime))
				return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
			if (typeof(IConvertible).IsAssignableFrom(type))
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			return JsonConvert.DeserializeObject(value, type);
		}

		public static T To<T>(string value) => (T)To(value, typeof(T));
	}

	// Async LINQ helpers over the in-memory tables (IRepository<T>.Table)
	public static class AsyncIQueryableExtensions
	{
		/// <summary>
		/// In this stub the query runs at once and an already completed task is returned, whereas
		/// nopCommerce runs these queries asynchronously through LinqToDB.
		/// </summary>
		public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());

		public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null) =>
			Task.FromResult(predicate == null ? source.Any() : source.Any(predicate));

		public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null) =>
			Task.FromResult(predicate == null ? source.FirstOrDefault() : source.FirstOrDefault(predicate));
	}

	public interface IWorkContext
	{
		Task<Customer> GetCurrentCustomerAsync();
		Task<Language> GetWorkingLanguageAsync();
		Task<Currency> GetWorkingCurrencyAsync();
		Task<TaxDisplayType> GetTaxDisplayTypeAsync();
	}

	public interface IStoreContext
	{
		Task<Store> GetCurrentStoreAsync();
		Task<int> GetActiveStoreScopeConfigurationAsync();
		Task SetActiveStoreScopeConfigurationAsync(int storeId);
	}

	public interface IWebHelper
	{
		string GetStoreLocation(bool? useSsl = null);
	}
}

namespace Nop.Core.Configuration
{
	public interface ISettings { }
}

namespace Nop.Core.Http.Extensions
{
	// Session values are kept as JSON
	public static class SessionExtensions
	{
		public static async Task SetAsync<T>(this ISession session, string key, T value)
		{
			await session.LoadAsync();
			session.SetString(key, JsonConvert.SerializeObject(value));
		}

		public static async Task<T> GetAsync<T>(this ISession session, string key)
		{
			await session.LoadAsync();
			var value = session.GetString(key);
			return value == null ? default : JsonConvert.DeserializeObject<T>(value);
		}

		public static async Task RemoveAsync(this ISession session, string key)
		{
			await session.LoadAsync();
			session.Remove(key);
		}
	}
}

namespace Nop.Core.Caching
{
	public class CacheKey
	{
		public const int DefaultCacheTime = 60;

		public CacheKey(string key, params string[] prefixes)
		{
			Key = key;
			Prefixes.AddRange(prefixes.Where(p => !string.IsNullOrEmpty(p)));
		}

		public string Key { get; protected set; }
		public List<string> Prefixes { get; protected set; } = new();
		// minutes; 0 = not cached
		public int CacheTime { get; set; } = DefaultCacheTime;
	}

	public interface IStaticCacheManager
	{
		Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
		Task SetAsync<T>(CacheKey key, T data);
		Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
		Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
		CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters);
		CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
	}

	public static class StaticCacheManagerExtensions
	{
		// synchronous acquire; a null acquire returns the cached value or default
		public static Task<T> GetAsync<T>(this IStaticCacheManager cacheManager, CacheKey key, Func<T> acquire) =>
			cacheManager.GetAsync(key, acquire == null ? (Func<Task<T>>)null : () => Task.FromResult(acquire()));
	}

	public class MemoryCacheManager : IStaticCacheManager
	{
		private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items = new(StringComparer.OrdinalIgnoreCase);

		public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
		{
			if (_items.TryGetValue(key.Key, out var entry))
			{
				if (entry.ExpiresUtc > DateTime.UtcNow)
					return entry.Value is T value ? value : default;
				_items.TryRemove(key.Key, out _);
			}
			if (acquire == null)
				return default;
			var result = await acquire();
			if (result != null)
				await SetAsync(key, result);
			return result;
		}

		public Task SetAsync<T>(CacheKey key, T data)
		{
			if (key.CacheTime > 0 && data != null)
				_items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
			return Task.CompletedTask;
		}

		public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
		{
			_items.TryRemove(PrepareKey(cacheKey, cacheKeyParameters).Key, out _);
			return Task.CompletedTask;
		}

		public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
		{
			prefix = Format(prefix, prefixParameters);
			foreach (var key in _items.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
				_items.TryRemove(key, out _);
			return Task.CompletedTask;
		}

		public CacheKey PrepareKey(CacheKey cacheKey, params object[] cacheKeyParameters) =>
			new(Format(cacheKey.Key, cacheKeyParameters), cacheKey.Prefixes.Select(p => Format(p, cacheKeyParameters)).ToArray())
			{ CacheTime = cacheKey.CacheTime };

		public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
		{
			var key = PrepareKey(cacheKey, cacheKeyParameters);
			// This stub fixes the time at 60 minutes, whereas nopCommerce takes the default cache
			// time from its cache configuration.
			key.CacheTime = CacheKey.DefaultCacheTime;
			return key;
		}

		private static string Format(string text, object[] parameters) =>
			parameters == null || parameters.Length == 0
				? text
				: string.Format(CultureInfo.InvariantCulture, text, parameters.Select(p => p switch
				{
					null => "null",
					BaseEntity e => e.Id,
					IEnumerable<BaseEntity> list => string.Join(",", list.Select(e => e.Id)),
					_ => p
				}).ToArray());
	}
}

namespace Nop.Core.Infrastructure
{
	public interface INopStartup
	{
		void ConfigureServices(IServiceCollection services, IConfiguration configuration);
		void Configure(IApplicationBuilder application);
		int Order { get; }
	}

	// Service locator: the current request's services, else an ambient scope (BeginScope), else the root provider
	public class NopEngine
	{
		private IServiceProvider _root;
		private readonly AsyncLocal<IServiceProvider> _ambient = new();

		public IServiceProvider ServiceProvider => _root;

		public void Initialize(IServiceProvider rootProvider) => _root = rootProvider;

		public IServiceProvider CurrentProvider =>
			(_root ?? throw new NopException("EngineContext is not initialized")).GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
			?? _ambient.Value ?? _root;

		public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

		/// <summary>
		/// In this stub GetRequiredService throws for a type that is not registered, whereas
		/// nopCommerce's engine calls GetService and returns null.
		/// </summary>
		public object Resolve(Type type) => CurrentProvider.GetRequiredService(type);

		public IDisposable BeginScope()
		{
			var scope = _root.CreateScope();
			var previous = _ambient.Value;
			_ambient.Value = scope.ServiceProvider;
			return new ScopeHandle(() =>
			{
				_ambient.Value = previous;
				scope.Dispose();
			});
		}

		private sealed class ScopeHandle(Action onDispose) : IDisposable
		{
			public void Dispose() => onDispose();
		}
	}

	public static class EngineContext
	{
		public static NopEngine Current { get; } = new();
	}

	public interface INopFileProvider
	{
		string MapPath(string path);
		bool FileExists(string filePath);
	}

	// Paths relative to the host's content root ("~/x", "/x" and "x" alike)
	public class NopFileProvider(string rootPath) : INopFileProvider
	{
		public string Root { get; } = rootPath;

		public string MapPath(string path)
		{
			path = (path ?? string.Empty).Replace("~/", string.Empty).TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
			return Path.Combine(Root, path);
		}

		public bool FileExists(string filePath) => File.Exists(filePath);
	}
}

// Stand-in for nopCommerce's Nop.Services.Plugins and Nop.Services.Payments: plug-ins registered by system name,
// payment requests/results, and the payment service dispatching to the payment plug-in.
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Plugins
{
	// read from the plug-in's plugin.json; PluginType is the plug-in class the host found in the assembly
	public class PluginDescriptor
	{
		public string Group { get; set; } public string FriendlyName { get; set; } public string SystemName { get; set; }
		public string Version { get; set; } public int DisplayOrder { get; set; }
		public string FileName { get; set; } public string Description { get; set; } public bool Installed { get; set; }
		[JsonIgnore]
		public Type PluginType { get; set; }
	}

	public interface IPlugin
	{
		PluginDescriptor PluginDescriptor { get; set; }
		string GetConfigurationPageUrl();
		Task InstallAsync();
		Task UninstallAsync();
		Task UpdateAsync(string currentVersion, string targetVersion);
	}

	public abstract class BasePlugin : IPlugin
	{
		public virtual PluginDescriptor PluginDescriptor { get; set; }
		public virtual string GetConfigurationPageUrl() => null;
		public virtual Task InstallAsync() => Task.CompletedTask;
		public virtual Task UninstallAsync() => Task.CompletedTask;
		public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
	}

	public interface IMiscPlugin : IPlugin { }

	public interface IPluginService
	{
		void RegisterPlugin(PluginDescriptor descriptor);
		IList<PluginDescriptor> GetPluginDescriptors(bool onlyInstalled = false);
		PluginDescriptor GetPluginDescriptorBySystemName(string systemName, bool onlyInstalled = true);
		IPlugin CreateInstance(PluginDescriptor descriptor, IServiceProvider services);
		Task InstallPluginAsync(string systemName, IServiceProvider services);
		Task UninstallPluginAsync(string systemName, IServiceProvider services);
		Task UpdatePluginAsync(string systemName, string targetVersion, IServiceProvider services);
	}

	// The host's plug-in list: install state is kept in memory
	public class PluginService : IPluginService
	{
		private readonly List<PluginDescriptor> _descriptors = new();

		public void RegisterPlugin(PluginDescriptor descriptor)
		{
			lock (_descriptors)
			{
				_descriptors.RemoveAll(d => d.SystemName.Equals(descriptor.SystemName, StringComparison.OrdinalIgnoreCase));
				_descriptors.Add(descriptor);
			}
		}

		public IList<PluginDescriptor> GetPluginDescriptors(bool onlyInstalled = false)
		{
			lock (_descriptors)
				return _descriptors.Where(d => !onlyInstalled || d.Installed).OrderBy(d => d.DisplayOrder).ToList();
		}

		public PluginDescriptor GetPluginDescriptorBySystemName(string systemName, bool onlyInstalled = true) =>
			GetPluginDescriptors(onlyInstalled).FirstOrDefault(d => d.SystemName.Equals(systemName ?? string.Empty, StringComparison.OrdinalIgnoreCase));

		public IPlugin CreateInstance(PluginDescriptor descriptor, IServiceProvider services)
		{
			var plugin = (IPlugin)ActivatorUtilities.CreateInstance(services, descriptor.PluginType);
			plugin.PluginDescriptor = descriptor;
			return plugin;
		}

		private PluginDescriptor Get(string systemName) =>
			GetPluginDescriptorBySystemName(systemName, false) ?? throw new NopException($"Plugin '{systemName}' is not registered");

		public async Task InstallPluginAsync(string systemName, IServiceProvider services)
		{
			var descriptor = Get(systemName);
			if (descriptor.Installed)
				return;
			// The plug-in's install runs at once here. nopCommerce only marks the plug-in for
			// installation and installs it when the application restarts.
			await CreateInstance(descriptor, services).InstallAsync();
			descriptor.Installed = true;
		}

		public async Task UninstallPluginAsync(string systemName, IServiceProvider services)
		{
			var descriptor = Get(systemName);
			if (!descriptor.Installed)
				return;
			await CreateInstance(descriptor, services).UninstallAsync();
			descriptor.Installed = false;
		}

		public async Task UpdatePluginAsync(string systemName, string targetVersion, IServiceProvider services)
		{
			var descriptor = Get(systemName);
			await CreateInstance(descriptor, services).UpdateAsync(descriptor.Version, targetVersion);
			descriptor.Version = targetVersion;
		}
	}
}

namespace Nop.Services.Payments
{
	public enum RecurringPaymentType { NotSupported = 0, Manual = 10, Automatic = 20 }

	public enum PaymentMethodType { Unknown = 0, Standard = 10, Redirection = 15, Button = 20 }

	public enum CustomValueDisplayLocation { Payment, Shipping }

	public class CustomValue(string name, object value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment, bool displayToCustomer = true)
	{
		public string Name { get; } = name;
		public object Value { get; set; } = value; public CustomValueDisplayLocation DisplayLocation { get; set; } = displayLocation;
		public bool DisplayToCustomer { get; set; } = displayToCustomer;
	}

	// Custom values of a payment request; kept with the order as XML (Order.CustomValuesXml)
	public class CustomValues : IEnumerable<CustomValue>
	{
		private readonly List<CustomValue> _values = new();

		private CustomValue Find(string name) => _values.FirstOrDefault(v => v.Name == name);

		public object this[string name]
		{
			get => Find(name)?.Value;
			set
			{
				if (Find(name) is { } existing)
					existing.Value = value;
				else
					_values.Add(new CustomValue(name, value));
			}
		}

		public int Count => _values.Count;

		public void Add(CustomValue value)
		{
			Remove(value.Name);
			_values.Add(value);
		}

		public bool Remove(string name) => _values.RemoveAll(v => v.Name == name) > 0;

		public string GetXml() => _values.Count == 0
			? null
			: new XElement("CustomValues", _values.Select(v => new XElement("item",
				new XAttribute("key", v.Name), new XAttribute("location", v.DisplayLocation), new XAttribute("display", v.DisplayToCustomer),
				CommonHelper.ToInvariantString(v.Value)))).ToString(SaveOptions.DisableFormatting);

		public static CustomValues FromXml(string xml)
		{
			var values = new CustomValues();
			if (string.IsNullOrWhiteSpace(xml))
				return values;
			foreach (var item in XElement.Parse(xml).Elements("item"))
				values.Add(new CustomValue((string)item.Attribute("key"), item.Value,
					Enum.TryParse<CustomValueDisplayLocation>((string)item.Attribute("location"), out var location) ? location : CustomValueDisplayLocation.Payment,
					(bool?)item.Attribute("display") ?? true));
			return values;
		}

		public IEnumerator<CustomValue> GetEnumerator() => _values.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class ProcessPaymentRequest
	{
		public int StoreId { get; set; } public int CustomerId { get; set; } public Guid OrderGuid { get; set; }
		public decimal OrderTotal { get; set; } public string PaymentMethodSystemName { get; set; }
		public CustomValues CustomValues { get; set; } = new();
	}

	public class PostProcessPaymentRequest { public Order Order { get; set; } }
	public class CapturePaymentRequest { public Order Order { get; set; } }
	public class VoidPaymentRequest { public Order Order { get; set; } }
	public class CancelRecurringPaymentRequest { public Order Order { get; set; } }

	public class RefundPaymentRequest
	{
		public Order Order { get; set; } public decimal AmountToRefund { get; set; } public bool IsPartialRefund { get; set; }
	}

	public abstract class PaymentResultBase
	{
		public IList<string> Errors { get; set; } = new List<string>();
		public bool Success => Errors.Count == 0;
		public void AddError(string error) => Errors.Add(error);
	}

	public class ProcessPaymentResult : PaymentResultBase
	{
		public string AvsResult { get; set; } public string Cvv2Result { get; set; } public string AuthorizationTransactionId { get; set; }
		public string AuthorizationTransactionCode { get; set; } public string AuthorizationTransactionResult { get; set; }
		public string CaptureTransactionId { get; set; } public string CaptureTransactionResult { get; set; }
		public string SubscriptionTransactionId { get; set; } public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
	}

	public class CapturePaymentResult : PaymentResultBase
	{
		public string CaptureTransactionId { get; set; } public string CaptureTransactionResult { get; set; }
		public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
	}

	public class RefundPaymentResult : PaymentResultBase
	{
		public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
	}

	public class VoidPaymentResult : PaymentResultBase
	{
		public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
	}

	public class CancelRecurringPaymentResult : PaymentResultBase { }

	public interface IPaymentMethod : IPlugin
	{
		Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
		Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
		Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
		Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
		Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
		Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
		Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
		Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
		Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
		Task<bool> CanRePostProcessPaymentAsync(Order order);
		Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
		Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
		Type GetPublicViewComponent();
		Task<string> GetPaymentMethodDescriptionAsync();
		bool SupportCapture { get; }
		bool SupportPartiallyRefund { get; }
		bool SupportRefund { get; }
		bool SupportVoid { get; }
		RecurringPaymentType RecurringPaymentType { get; }
		PaymentMethodType PaymentMethodType { get; }
		bool SkipPaymentInfo { get; }
	}

	public interface IPaymentPluginManager
	{
		Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
		Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0);
		bool IsPluginActive(IPaymentMethod paymentMethod);
		Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);
	}

	// Installed payment plug-ins, created in the current scope; active = listed in PaymentSettings.ActivePaymentMethodSystemNames
	public class PaymentPluginManager(IPluginService pluginService, IServiceProvider serviceProvider, PaymentSettings paymentSettings) : IPaymentPluginManager
	{
		private readonly Dictionary<string, IPaymentMethod> _loaded = new(StringComparer.OrdinalIgnoreCase);

		private IPaymentMethod Load(PluginDescriptor descriptor)
		{
			if (!_loaded.TryGetValue(descriptor.SystemName, out var plugin))
				_loaded[descriptor.SystemName] = plugin = (IPaymentMethod)pluginService.CreateInstance(descriptor, serviceProvider);
			return plugin;
		}

		private static bool IsPayment(PluginDescriptor d) => d.PluginType != null && typeof(IPaymentMethod).IsAssignableFrom(d.PluginType);

		/// <summary>
		/// customer and storeId are ignored here. nopCommerce uses them to restrict the plug-in by
		/// customer roles and store.
		/// </summary>
		public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
			Task.FromResult(pluginService.GetPluginDescriptorBySystemName(systemName) is { } d && IsPayment(d) ? Load(d) : null);

		/// <summary>
		/// customer, storeId and filterByCountryId are ignored, so every installed payment plug-in
		/// listed as active is returned. nopCommerce also filters by customer roles, store mapping
		/// and the payment method's country restrictions.
		/// </summary>
		public Task<IList<IPaymentMethod>> LoadActivePluginsAsync(Customer customer = null, int storeId = 0, int filterByCountryId = 0) =>
			Task.FromResult<IList<IPaymentMethod>>(pluginService.GetPluginDescriptors(true).Where(IsPayment).Select(Load).Where(IsPluginActive).ToList());

		public bool IsPluginActive(IPaymentMethod paymentMethod) =>
			paymentMethod?.PluginDescriptor != null && paymentMethod.PluginDescriptor.Installed &&
			paymentSettings.ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase);

		public async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0) =>
			IsPluginActive(await LoadPluginBySystemNameAsync(systemName, customer, storeId));
	}

	public interface IPaymentService
	{
		Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
		Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
		Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName);
		Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
		Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
		Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
		CustomValues DeserializeCustomValues(Order order);
	}

	public class PaymentService(IPaymentPluginManager paymentPluginManager, ShoppingCartSettings shoppingCartSettings) : IPaymentService
	{
		private async Task<IPaymentMethod> RequireAsync(string systemName) =>
			await paymentPluginManager.LoadPluginBySystemNameAsync(systemName) ?? throw new NopException("Payment method couldn't be loaded");

		public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
		{
			//nothing to pay
			if (processPaymentRequest.OrderTotal == decimal.Zero)
				return new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Paid };
			return await (await RequireAsync(processPaymentRequest.PaymentMethodSystemName)).ProcessPaymentAsync(processPaymentRequest);
		}

		public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
		{
			if (postProcessPaymentRequest.Order.PaymentStatus != PaymentStatus.Paid)
				await (await RequireAsync(postProcessPaymentRequest.Order.PaymentMethodSystemName)).PostProcessPaymentAsync(postProcessPaymentRequest);
		}

		public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName)
		{
			if (string.IsNullOrEmpty(paymentMethodSystemName) || await paymentPluginManager.LoadPluginBySystemNameAsync(paymentMethodSystemName) is not { } method)
				return decimal.Zero;
			var fee = Math.Max(decimal.Zero, await method.GetAdditionalHandlingFeeAsync(cart));
			return shoppingCartSettings.RoundPricesDuringCalculation ? Math.Round(fee, 2, MidpointRounding.AwayFromZero) : fee;
		}

		public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest) =>
			await (await RequireAsync(capturePaymentRequest.Order.PaymentMethodSystemName)).CaptureAsync(capturePaymentRequest);

		public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest) =>
			await (await RequireAsync(refundPaymentRequest.Order.PaymentMethodSystemName)).RefundAsync(refundPaymentRequest);

		public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest) =>
			await (await RequireAsync(voidPaymentRequest.Order.PaymentMethodSystemName)).VoidAsync(voidPaymentRequest);

		public CustomValues DeserializeCustomValues(Order order) => CustomValues.FromXml(order?.CustomValuesXml);
	}
}

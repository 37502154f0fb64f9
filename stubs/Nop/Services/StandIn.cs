// Stand-in for the host's own service registration: every in-memory implementation of the Nop.Core/Nop.Data/
// Nop.Services contracts, and the registration of ISettings classes loaded for the current store.
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Core.Infrastructure
{
	public static class NopStandInServiceCollectionExtensions
	{
		// Stores, repositories and stateless services are singletons; what depends on the request
		// (contexts, settings of the current store, plug-in instances, notifications) is scoped.
		public static IServiceCollection AddNopStandIn(this IServiceCollection services)
		{
			services.AddHttpContextAccessor();
			// nopCommerce registers its repositories and these services as scoped; here they are
			// singletons, so one instance serves every request and scope for the whole life of the
			// application.
			services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
			services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
			services.AddSingleton<INopFileProvider>(sp =>
				new NopFileProvider(sp.GetService<IWebHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory));

			services.AddSingleton<ISettingService, SettingService>();
			services.AddSingleton<ILanguageService, LanguageService>();
			services.AddSingleton<ILocalizationService, LocalizationService>();
			services.AddSingleton<ILogger, DefaultLogger>();
			services.AddSingleton<IPluginService, PluginService>();
			services.AddSingleton<IGenericAttributeService, GenericAttributeService>();
			services.AddSingleton<IAddressService, AddressService>();
			services.AddSingleton<ICustomerService, CustomerService>();
			services.AddSingleton<ICountryService, CountryService>();
			services.AddSingleton<IStateProvinceService, StateProvinceService>();
			services.AddSingleton<IStoreService, StoreService>();
			services.AddSingleton<IProductService, ProductService>();
			services.AddSingleton<IPriceCalculationService, PriceCalculationService>();
			services.AddSingleton<IShoppingCartService, ShoppingCartService>();
			services.AddSingleton<IGiftCardService, GiftCardService>();
			services.AddSingleton<IOrderService, OrderService>();
			services.AddSingleton<IShippingService, ShippingService>();
			services.AddSingleton<IWebHelper, WebHelper>();
			services.AddSingleton(typeof(IAttributeParser<,>), typeof(AttributeParser<,>));

			services.AddScoped<IWorkContext, WorkContext>();
			services.AddScoped<IStoreContext, StoreContext>();
			services.AddScoped<ICurrencyService, CurrencyService>();
			services.AddScoped<IPriceFormatter, PriceFormatter>();
			services.AddScoped<ITaxService, TaxService>();
			services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
			services.AddScoped<IPaymentService, PaymentService>();
			services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
			services.AddScoped<IOrderProcessingService, OrderProcessingService>();
			services.AddScoped<IEventPublisher, EventPublisher>();
			services.AddScoped<INotificationService, NotificationService>();

			services.AddNopSettings<PaymentSettings>();
			services.AddNopSettings<ShoppingCartSettings>();
			services.AddNopSettings<ShippingSettings>();
			services.AddNopSettings<TaxSettings>();
			services.AddNopSettings<RewardPointsSettings>();
			services.AddNopSettings<CurrencySettings>();
			return services;
		}

		public static IServiceCollection AddNopSettings<TSettings>(this IServiceCollection services) where TSettings : class, ISettings, new() =>
			services.AddNopSettings(typeof(TSettings));

		// an ISettings class as a scoped service, loaded for the current store
		public static IServiceCollection AddNopSettings(this IServiceCollection services, Type settingsType)
		{
			services.AddScoped(settingsType, sp =>
			{
				var store = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
				return sp.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType, store?.Id ?? 0).GetAwaiter().GetResult();
			});
			return services;
		}
	}
}

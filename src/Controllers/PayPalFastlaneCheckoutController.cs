/*
 * Serves the plug-in's one-page checkout. Index GET builds the page model from the current
 * customer, store, settings and cart, and Index POST saves the contact email, shipping option and
 * payment method. It then lets the chosen method validate its form and either places the order or
 * redisplays the page with warnings. The Ajax actions change addresses, shipping and payment
 * without a reload, storing each choice on the customer or in generic attributes for later
 * requests. CreatePayPalOrder makes a PayPal order for a wallet button and records its id. Each
 * action first loads that context and does nothing further when the plug-in is disabled.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Extensions;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Topics;
using Nop.Web.Framework.Controllers;
using Nop.Web.Models.Checkout;
using Nop.Web.Models.Common;

// the plug-in's root namespace: RouteProvider names this controller without a using
namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
	// The shopper's one-page checkout (routes: RouteProvider)
	public class PayPalFastlaneCheckoutController : BasePluginController
	{
		#region Ctor

		private readonly IAddressService _addressService;
		private readonly ICountryService _countryService;
		private readonly ICurrencyService _currencyService;
		private readonly ICustomerService _customerService;
		private readonly IGenericAttributeService _genericAttributeService;
		private readonly ILocalizationService _localizationService;
		/// <summary>
		/// The host log, which LogAsync always writes to as a warning.
		/// </summary>
		private readonly ILogger _logger;
		private readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
		private readonly IOrderProcessingService _orderProcessingService;
		private readonly IOrderTotalCalculationService _orderTotalCalculationService;
		private readonly IPaymentPluginManager _paymentPluginManager;
		private readonly IPaymentService _paymentService;
		private readonly IPictureService _pictureService;
		private readonly IPluginService _pluginService;
		private readonly IPriceFormatter _priceFormatter;
		private readonly ISettingService _settingService;
		private readonly IShoppingCartService _shoppingCartService;
		private readonly IStateProvinceService _stateProvinceService;
		private readonly IStoreContext _storeContext;
		private readonly ITopicService _topicService;
		private readonly IWorkContext _workContext;
		/// <summary>
		/// Converts a cart total for PayPal; this controller keeps only the currency code, and also
		/// uses the service to create orders for the wallet buttons.
		/// </summary>
		private readonly IPayPalService _payPalService;
		/// <summary>
		/// Must be given the store's settings through UseSettings before each token request.
		/// </summary>
		private readonly PayPalFastlaneApiClient _apiClient;
		private readonly IContactEmailService _contactEmailService;
		/// <summary>
		/// Computes shipping options for a cart and address; only the first element of its tuple
		/// result is used here.
		/// </summary>
		private readonly IShippingOptionsCacheService _shippingOptionsCacheService;
		private readonly ShoppingCartSettings _shoppingCartSettings;
		private readonly OrderSettings _orderSettings;
		/// <summary>
		/// Receives messages only when the store's settings have showDebugInfo turned on.
		/// </summary>
		private readonly ZENDATRALogger _zendatraLogger;

		public PayPalFastlaneCheckoutController(IAddressService addressService,
			ICountryService countryService,
			ICurrencyService currencyService,
			ICustomerService customerService,
			IGenericAttributeService genericAttributeService,
			ILocalizationService localizationService,
			ILogger logger,
			INewsLetterSubscriptionService newsLetterSubscriptionService,
			IOrderProcessingService orderProcessingService,
			IOrderTotalCalculationService orderTotalCalculationService,
			IPaymentPluginManager paymentPluginManager,
			IPaymentService paymentService,
			IPictureService pictureService,
			IPluginService pluginService,
			IPriceFormatter priceFormatter,
			ISettingService settingService,
			IShoppingCartService shoppingCartService,
			IStateProvinceService stateProvinceService,
			IStoreContext storeContext,
			ITopicService topicService,
			IWorkContext workContext,
			IPayPalService payPalService,
			PayPalFastlaneApiClient apiClient,
			IContactEmailService contactEmailService,
			IShippingOptionsCacheService shippingOptionsCacheService,
			ShoppingCartSettings shoppingCartSettings,
			OrderSettings orderSettings,
			ZENDATRALogger zendatraLogger)
		{
			_addressService = addressService;
			_countryService = countryService;
			_currencyService = currencyService;
			_customerService = customerService;
			_genericAttributeService = genericAttributeService;
			_localizationService = localizationService;
			_logger = logger;
			_newsLetterSubscriptionService = newsLetterSubscriptionService;
			_orderProcessingService = orderProcessingService;
			_orderTotalCalculationService = orderTotalCalculationService;
			_paymentPluginManager = paymentPluginManager;
			_paymentService = paymentService;
			_pictureService = pictureService;
			_pluginService = pluginService;
			_priceFormatter = priceFormatter;
			_settingService = settingService;
			_shoppingCartService = shoppingCartService;
			_stateProvinceService = stateProvinceService;
			_storeContext = storeContext;
			_topicService = topicService;
			_workContext = workContext;
			_payPalService = payPalService;
			_apiClient = apiClient;
			_contactEmailService = contactEmailService;
			_shippingOptionsCacheService = shippingOptionsCacheService;
			_shoppingCartSettings = shoppingCartSettings;
			_orderSettings = orderSettings;
			_zendatraLogger = zendatraLogger;
		}

		#endregion

		#region Utilities

		/// <summary>
		/// Wraps the view name in the configured prefix and suffix; both Index actions render the
		/// same resulting path.
		/// </summary>
		private static string GetViewPath(string viewName) =>
			PayPalFastlaneCheckoutDefaults.DeferredPrefix + viewName + PayPalFastlaneCheckoutDefaults.DeferredSuffix;

		/// <summary>
		/// The fallback when the plug-in is off for the store, so shoppers land on the regular cart
		/// route.
		/// </summary>
		private IActionResult RedirectToCart() => RedirectToRoute("ShoppingCart");

		/// <summary>
		/// Every key passed in is relative: "Address.NotFound" is looked up as AgentResource
		/// followed by "Address.NotFound".
		/// </summary>
		private Task<string> ResourceAsync(string key) => _localizationService.GetResourceAsync(PayPalFastlaneDefaults.AgentResource + key);

		/// <summary>
		/// Identifies an option by name and rate method joined with three underscores, e.g. name
		/// "Ground" and method "Shipping.ByWeight" give "Ground___Shipping.ByWeight". This string
		/// is what the page posts back and what SaveShippingOptionAsync and the selection check
		/// compare, so the rate plays no part and two options with equal name and method cannot be
		/// told apart.
		/// </summary>
		private static string ShippingValue(ShippingOption option) => $"{option.Name}___{option.ShippingRateComputationMethodSystemName}";

		/// <summary>
		/// Always writes a prefixed warning with the exception to the host log, and mirrors the
		/// bare message to the ZENDATRALogger only when showDebugInfo is on.
		/// </summary>
		private async Task LogAsync(PayPalFastlaneCheckoutSettings settings, string message, Exception exception = null)
		{
			await _logger.WarningAsync("PayPal Fastlane checkout: " + message, exception);
			if (settings.showDebugInfo)
				await _zendatraLogger.LogMessageAsync(message);
		}

		/// <summary>
		/// Loads the four values every action starts from: settings come from the current store id,
		/// so each store enables the plug-in on its own, and the cart is the ShoppingCart type
		/// only, without wishlist items.
		/// </summary>
		private async Task<(Customer Customer, Store Store, PayPalFastlaneCheckoutSettings Settings, IList<ShoppingCartItem> Cart)> GetContextAsync()
		{
			var customer = await _workContext.GetCurrentCustomerAsync();
			var store = await _storeContext.GetCurrentStoreAsync();
			var settings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(store.Id);
			var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
			return (customer, store, settings, cart);
		}

		// The plug-in's system name, from its descriptor (plugin.json)
		private string GetSystemName() =>
			_pluginService.GetPluginDescriptors().FirstOrDefault(d => d.PluginType == typeof(PayPalFastlaneCheckoutPlugin))?.SystemName;

		/// <summary>
		/// Null and non-positive ids give null without a query, because the lifted comparison of a
		/// null int with 0 is false.
		/// </summary>
		private async Task<Address> GetAddressAsync(int? addressId) =>
			addressId > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;

		// The primary address is the billing one when UseBillingAddressAsPrimary, else the shipping one
		private async Task<(Address Primary, Address Secondary)> GetPrimaryAndSecondaryAsync(Customer customer, PayPalFastlaneCheckoutSettings settings)
		{
			// Either id may be unset, so either element of the result may be null and callers
			// check for that.
			var billing = await GetAddressAsync(customer.BillingAddressId);
			var shipping = await GetAddressAsync(customer.ShippingAddressId);
			// Example: with UseBillingAddressAsPrimary off, the shipping address is Primary and
			// the billing address is Secondary.
			return settings.UseBillingAddressAsPrimary ? (billing, shipping) : (shipping, billing);
		}

		/// <summary>
		/// Expects a non-null address; unset country or state ids are looked up as 0 and their
		/// names are copied null-safely.
		/// </summary>
		private async Task<AddressModel> ToModelAsync(Address address)
		{
			var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
			var state = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);
			return new AddressModel
			{
				Id = address.Id, FirstName = address.FirstName, LastName = address.LastName, Email = address.Email, Company = address.Company,
				CountryId = address.CountryId, CountryName = country?.Name, StateProvinceId = address.StateProvinceId, StateProvinceName = state?.Name,
				County = address.County, City = address.City, Address1 = address.Address1, Address2 = address.Address2,
				ZipPostalCode = address.ZipPostalCode, PhoneNumber = address.PhoneNumber, FaxNumber = address.FaxNumber
			};
		}

		/// <summary>
		/// A null model yields an empty Address; strings are trimmed and non-positive country and
		/// state ids become null, so a select list's 0 is stored as no country or state.
		/// </summary>
		private static Address ToEntity(AddressModel model) => new()
		{
			FirstName = model?.FirstName?.Trim(), LastName = model?.LastName?.Trim(), Email = model?.Email?.Trim(), Company = model?.Company?.Trim(),
			CountryId = model?.CountryId > 0 ? model.CountryId : null, StateProvinceId = model?.StateProvinceId > 0 ? model.StateProvinceId : null,
			County = model?.County?.Trim(), City = model?.City?.Trim(), Address1 = model?.Address1?.Trim(), Address2 = model?.Address2?.Trim(),
			ZipPostalCode = model?.ZipPostalCode?.Trim(), PhoneNumber = model?.PhoneNumber?.Trim(), FaxNumber = model?.FaxNumber?.Trim()
		};

		// An address form: the saved address or a new one in the default country, with the countries and their states (each state grouped under its country id)
		private async Task<AddressModel> PrepareAddressModelAsync(Address address, int defaultCountryId)
		{
			// A new form preselects DefaultCountryId only when it is positive, otherwise no
			// country.
			var model = address == null ? new AddressModel { CountryId = defaultCountryId > 0 ? defaultCountryId : null } : await ToModelAsync(address);
			foreach (var country in await _countryService.GetAllCountriesAsync())
			{
				// One option per country the service returns, marked selected when it equals the
				// model's CountryId.
				model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString(), country.Id == model.CountryId));
				// The group name is the country id as text, so the page can show only the states
				// whose group matches the chosen country; this runs one state query per country.
				var group = new SelectListGroup { Name = country.Id.ToString() };
				foreach (var state in await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id))
					model.AvailableStates.Add(new SelectListItem(state.Name, state.Id.ToString(), state.Id == model.StateProvinceId) { Group = group });
			}
			return model;
		}

		// Checks an address as the host does: required fields, a valid email, a published country and a state of that country
		private async Task<IList<string>> ValidateAddressAsync(Address address)
		{
			var errors = new List<string>();
			// A missing address gives a single error and skips all field checks.
			if (address == null)
			{
				errors.Add(await ResourceAsync("Address.NotFound"));
				return errors;
			}

			// Each blank required field adds its own message keyed Address.{field}Required, e.g. a
			// blank City adds Address.CityRequired.
			foreach (var (field, value) in new[] { ("FirstName", address.FirstName), ("LastName", address.LastName), ("Email", address.Email),
				("Address1", address.Address1), ("City", address.City), ("ZipPostalCode", address.ZipPostalCode) })
				if (string.IsNullOrWhiteSpace(value))
					errors.Add(await ResourceAsync($"Address.{field}Required"));

			// The format check runs only on a non-blank email, so a missing one is reported once,
			// as required.
			if (!string.IsNullOrWhiteSpace(address.Email) && !CommonHelper.IsValidEmail(address.Email))
				errors.Add(await ResourceAsync("Address.InvalidEmail"));

			var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
			// An unpublished country is rejected as if it were unknown, and its states are then
			// not checked.
			if (country == null || !country.Published)
				errors.Add(await ResourceAsync("Address.InvalidCountry"));
			else
			{
				var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id);
				// If the country has states, the address must name one of them; if it has none,
				// any positive state id is an error. Example: a country without states and
				// StateProvinceId 12 fails, while null or 0 passes.
				if (states.Any() ? !states.Any(s => s.Id == address.StateProvinceId) : address.StateProvinceId > 0)
					errors.Add(await ResourceAsync("Address.InvalidState"));
			}
			return errors;
		}

		// Makes an address the primary or secondary one; without a secondary address (chosen or saved) the primary is both billing and shipping
		private async Task SetAddressAsync(Customer customer, PayPalFastlaneCheckoutSettings settings, int addressId, bool secondary, bool useSecondaryAddress)
		{
			// Maps the role onto the customer's fields: the primary role is billing when
			// UseBillingAddressAsPrimary is on and shipping otherwise, and the secondary role is
			// the other one. Example: with the setting off, secondary=false sets
			// ShippingAddressId.
			if (secondary == settings.UseBillingAddressAsPrimary)
				customer.ShippingAddressId = addressId;
			else
				customer.BillingAddressId = addressId;

			// A primary change copies the id to both fields unless a separate secondary address is
			// wanted, allowed and both fields are already set; so a shopper's first address, or
			// turning the secondary off, makes one address serve both roles.
			if (!secondary && (!useSecondaryAddress || !settings.AllowSecondaryAddress || customer.BillingAddressId == null || customer.ShippingAddressId == null))
				customer.BillingAddressId = customer.ShippingAddressId = addressId;

			// The customer is saved once, after both fields are settled.
			await _customerService.UpdateCustomerAsync(customer);
		}

		private async Task<GetShippingOptionResponse> GetShippingOptionsAsync(Customer customer, Store store, IList<ShoppingCartItem> cart)
		{
			// Options are always computed for the customer's current shipping address, which is
			// null when none is set.
			var (response, _) = await _shippingOptionsCacheService.GetShippingOptionsAsync(cart, await GetAddressAsync(customer.ShippingAddressId), customer, store);
			return response;
		}

		private async Task<(IList<CheckoutShippingMethodModel.ShippingMethodModel> Methods, IList<string> Warnings)> PrepareShippingMethodsAsync(
			Customer customer, Store store, IList<ShoppingCartItem> cart)
		{
			var response = await GetShippingOptionsAsync(customer, store, cart);
			// The stored selection is compared by ShippingValue, not by reference, so an option
			// recalculated with a new rate still shows as selected.
			var selected = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
			var currency = await _workContext.GetWorkingCurrencyAsync();
			var methods = new List<CheckoutShippingMethodModel.ShippingMethodModel>();
			// Rates are in the primary store currency: Fee is converted to the working currency
			// before formatting, while Rate keeps the unconverted value.
			foreach (var option in response.ShippingOptions)
				methods.Add(new()
				{
					ShippingRateComputationMethodSystemName = option.ShippingRateComputationMethodSystemName,
					Name = option.Name,
					Description = option.Description,
					Rate = option.Rate,
					Fee = await _priceFormatter.FormatShippingPriceAsync(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(option.Rate, currency), true),
					ShippingOption = option,
					Selected = selected != null && ShippingValue(selected) == ShippingValue(option)
				});
			// The service's errors go back to the page as shipping warnings.
			return (methods, response.Errors);
		}

		// Saves the posted shipping option when it is one of those offered for the shipping address
		private async Task<bool> SaveShippingOptionAsync(Customer customer, Store store, IList<ShoppingCartItem> cart, string value)
		{
			var option = string.IsNullOrEmpty(value) ? null
				: (await GetShippingOptionsAsync(customer, store, cart)).ShippingOptions.FirstOrDefault(o => ShippingValue(o) == value);
			if (option == null)
				return false;

			await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, option, store.Id);
			return true;
		}

		private async Task<IActionResult> AddressResultAsync(Customer customer, Store store, IList<ShoppingCartItem> cart, int addressId, IList<string> errors)
		{
			// Empty lists keep the JSON shape the same when errors skip the shipping lookup.
			IList<CheckoutShippingMethodModel.ShippingMethodModel> methods = new List<CheckoutShippingMethodModel.ShippingMethodModel>();
			IList<string> warnings = new List<string>();
			// Shipping methods are reloaded only after an error-free address change and only when
			// some cart item needs shipping, since the new address can change which options exist.
			if (!errors.Any() && await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
				(methods, warnings) = await PrepareShippingMethodsAsync(customer, store, cart);

			// addressId is 0 on any failure; each method's value is the ShippingValue string the
			// page posts back to AjaxOrderSummary or Index.
			return Json(new
			{
				addressId,
				errors,
				shippingMethods = methods.Select(m => new { value = ShippingValue(m.ShippingOption), m.Name, m.Description, m.Fee, m.Selected }),
				shippingWarnings = warnings
			});
		}

		/// <summary>
		/// True unless the cart total is exactly zero; a null total, when none could be computed,
		/// also counts as needing payment.
		/// </summary>
		private async Task<bool> IsPaymentWorkflowRequiredAsync(IList<ShoppingCartItem> cart) =>
			(await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal is not 0m;

		// Active payment methods for the cart that are not hidden; the plug-in's own method is offered once as the card method and once per enabled PayPal funding source
		private async Task<IList<FastlanePaymentMethodModel>> PreparePaymentMethodsAsync(Customer customer, Store store,
			PayPalFastlaneCheckoutSettings settings, IList<ShoppingCartItem> cart, IList<Type> buttonViewComponents)
		{
			var methods = new List<FastlanePaymentMethodModel>();
			var language = await _workContext.GetWorkingLanguageAsync();
			var currency = await _workContext.GetWorkingCurrencyAsync();
			// The billing country filters which payment plug-ins load as active; it is 0 when
			// there is no billing address or country.
			var billingCountryId = (await GetAddressAsync(customer.BillingAddressId))?.CountryId ?? 0;

			foreach (var paymentMethod in await _paymentPluginManager.LoadActivePluginsAsync(customer, store.Id, billingCountryId))
			{
				// Methods that hide themselves for this cart are skipped entirely, buttons
				// included.
				if (await paymentMethod.HidePaymentMethodAsync(cart))
					continue;

				// Button-type methods are never listed as options; their view components are
				// collected for the page only when express checkout buttons are shown.
				if (paymentMethod.PaymentMethodType == PaymentMethodType.Button)
				{
					if (settings.ShowExpressCheckoutButtons)
						buttonViewComponents.Add(paymentMethod.GetPublicViewComponent());
					continue;
				}

				var systemName = paymentMethod.PluginDescriptor.SystemName;
				// The handling fee is in the primary currency; a zero or negative fee shows no fee
				// text.
				var fee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, systemName);
				var feeText = fee > 0
					? await _priceFormatter.FormatPaymentMethodAdditionalFeeAsync(await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(fee, currency), true)
					: null;

				// Any other plug-in is listed once with its localized name, keyed by its system
				// name alone.
				if (paymentMethod is not PayPalFastlaneCheckoutPlugin)
				{
					methods.Add(new FastlanePaymentMethodModel
					{
						PaymentMethodSystemName = systemName, Value = systemName, Fee = feeText,
						Name = await _localizationService.GetLocalizedFriendlyNameAsync(paymentMethod, language.Id),
						Description = await paymentMethod.GetPaymentMethodDescriptionAsync()
					});
					continue;
				}

				// The plug-in's card entry uses the configured name, or the default one when the
				// setting is blank.
				var card = new FastlanePaymentMethodModel
				{
					PaymentMethodSystemName = systemName, Value = systemName, Fee = feeText,
					Name = string.IsNullOrWhiteSpace(settings.PaymentMethodName) ? PayPalFastlaneCheckoutDefaults.DefaultPaymentMethodName : settings.PaymentMethodName,
					Description = await paymentMethod.GetPaymentMethodDescriptionAsync()
				};
				// Logos come from the plug-in's folder: either its single logo.png, none at all,
				// or one image per card brand from the brand folder.
				var folder = $"~/Plugins/{systemName}/";
				if (settings.PaymentMethodLogo == PayPalFastlaneCheckoutDefaults.PaymentMethodLogoPlugin)
					card.LogoUrls.Add(Url.Content(folder + "logo.png"));
				else if (settings.PaymentMethodLogo != PayPalFastlaneCheckoutDefaults.PaymentMethodLogoNone)
					foreach (var logo in PayPalFastlaneCheckoutDefaults.CardBrandLogos)
						card.LogoUrls.Add(Url.Content($"{folder}{PayPalFastlaneCheckoutDefaults.CardBrandLogosFolder}/{logo.FileName}"));
				methods.Add(card);

				// Each enabled funding source becomes its own option sharing the plug-in's system
				// name and fee, with a value built by PaymentMethodValueHelper.Join, so the
				// plug-in can appear several times in the list.
				foreach (var fundingSource in PayPalSdkUrlBuilder.GetEnabledFundingSources(settings))
					methods.Add(new FastlanePaymentMethodModel
					{
						PaymentMethodSystemName = systemName, FundingSource = fundingSource, Fee = feeText,
						Value = PaymentMethodValueHelper.Join(systemName, fundingSource),
						Name = await ResourceAsync("Funding." + fundingSource)
					});
			}

			//the stored choice, else the first method
			var selected = PaymentMethodValueHelper.Join(
				await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id),
				await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.SelectedFundingSource, store.Id));
			(methods.FirstOrDefault(m => m.Value == selected) ?? methods.FirstOrDefault())?.Selected = true;
			// When the stored pair matches no offered value, the first option is selected instead;
			// an empty list selects nothing.
			return methods;
		}

		// Saves a posted {systemName}|{fundingSource} value as the selected payment method and funding source (The payment method, or null when it is not offered)
		private async Task<IPaymentMethod> SavePaymentMethodAsync(Customer customer, Store store, PayPalFastlaneCheckoutSettings settings,
			IList<ShoppingCartItem> cart, string value)
		{
			// Split separates the posted value into system name and funding source; a blank or
			// missing system name is rejected at once.
			var (systemName, fundingSource) = PaymentMethodValueHelper.Split(value?.Trim());
			if (string.IsNullOrEmpty(systemName))
				return null;

			var paymentMethod = await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName, customer, store.Id);
			// The method must still load, be active and not hide itself for this cart, so a stale
			// or forged value is refused.
			if (paymentMethod == null || !_paymentPluginManager.IsPluginActive(paymentMethod) || await paymentMethod.HidePaymentMethodAsync(cart))
				return null;

			// A funding source is accepted only for the plug-in's own method and only when it is
			// known and enabled in settings; any other combination returns null before anything is
			// saved.
			if (!string.IsNullOrEmpty(fundingSource) && (paymentMethod is not PayPalFastlaneCheckoutPlugin
				|| !PaymentMethodValueHelper.IsKnownFundingSource(fundingSource) || !PayPalSdkUrlBuilder.IsFundingSourceEnabled(settings, fundingSource)))
				return null;

			// Both attributes are written together, so choosing a method without a funding source
			// replaces any earlier wallet choice with the empty one.
			await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentMethod.PluginDescriptor.SystemName, store.Id);
			await _genericAttributeService.SaveAttributeAsync(customer, PayPalFastlaneDefaults.SelectedFundingSource, fundingSource, store.Id);
			return paymentMethod;
		}

		// The checkout page model for the current customer, store and cart
		private async Task<PayPalFastlaneCheckoutModel> PrepareModelAsync(Customer customer, Store store, PayPalFastlaneCheckoutSettings settings, IList<ShoppingCartItem> cart)
		{
			// A missing color or one not matching CheckoutColorRegexPattern falls back to the
			// default brand color.
			var model = new PayPalFastlaneCheckoutModel
			{
				PluginSettings = settings,
				StoreName = store.Name,
				BrandColor = Regex.IsMatch(settings.BrandColor ?? string.Empty, PayPalFastlaneCheckoutDefaults.CheckoutColorRegexPattern)
					? settings.BrandColor : PayPalFastlaneCheckoutDefaults.DefaultCheckoutBrandColor,
				ShowNewsletterSignup = settings.ShowNewsletterSignup,
				TermsOfServiceOnOrderConfirmPage = _orderSettings.TermsOfServiceOnOrderConfirmPage,
				TermsOfServicePopup = _orderSettings.TermsOfServicePopup
			};
			// The discount and gift card boxes follow the host's cart settings.
			model.DiscountBox.Display = _shoppingCartSettings.ShowDiscountBox;
			model.GiftCardBox.Display = _shoppingCartSettings.ShowGiftCardBox;

			//logo and footer
			if (settings.LogoMode == PayPalFastlaneCheckoutLogoMode.Picture && settings.LogoPictureId > 0)
				model.LogoUrl = await _pictureService.GetPictureUrlAsync(settings.LogoPictureId, showDefaultPicture: false);
			else if (settings.LogoMode == PayPalFastlaneCheckoutLogoMode.Text)
				model.LogoText = string.IsNullOrWhiteSpace(settings.LogoText) ? store.Name : settings.LogoText;

			// FooterTopicSystemNames is a comma list; blank entries are dropped and names without
			// a topic in this store are skipped. Example: " shipping, ,privacy " looks up shipping
			// and privacy.
			foreach (var systemName in (settings.FooterTopicSystemNames ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
				if (await _topicService.GetTopicBySystemNameAsync(systemName, store.Id) is { } topic)
					model.FooterTopics.Add(new() { Title = topic.Title, Url = Url.RouteUrl("Topic", new { SeName = topic.SystemName }) });

			//contact emails, the preferred first
			var emails = await _contactEmailService.GetContactEmailsAsync(customer,
				await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.ContactEmail, store.Id));
			// Ordering by a bool puts false first, so the preferred email comes first and the
			// others keep their order, as OrderBy is stable.
			model.ContactEmails = emails.All.OrderBy(e => e != emails.Preferred).ToList();
			// The newsletter box starts checked only when an active subscription exists for the
			// preferred email in this store.
			if (model.ShowNewsletterSignup && emails.Preferred != null)
				model.SubscribeNewsletter = (await _newsLetterSubscriptionService.GetNewsLetterSubscriptionByEmailAndStoreIdAsync(emails.Preferred, store.Id))?.Active == true;

			// With an empty cart the page keeps only header, contact and footer data and hides the
			// checkout button; addresses, shipping and payment are not prepared.
			if (!cart.Any())
			{
				model.HideCheckoutButton = true;
				model.Warnings.Add(await ResourceAsync("Checkout.EmptyCart"));
				return model;
			}

			//addresses
			var (primary, secondary) = await GetPrimaryAndSecondaryAsync(customer, settings);
			// Every saved address is converted once and shared by the primary and secondary
			// pickers.
			var existing = new List<AddressModel>();
			foreach (var address in await _customerService.GetAddressesByCustomerIdAsync(customer.Id))
				existing.Add(await ToModelAsync(address));
			// The primary form shows the saved primary address or a blank one in the default
			// country.
			model.PrimaryAddress = await PrepareAddressModelAsync(primary, settings.DefaultCountryId);
			if (settings.AllowToSelectTheAddress)
				model.ExistingPrimaryAddresses = existing;
			if (settings.AllowSecondaryAddress)
			{
				// A secondary address counts as used only when both exist and differ; the same
				// address in both roles means one address for everything.
				model.UseSecondaryAddress = primary != null && secondary != null && primary.Id != secondary.Id;
				// At most one of these flags is true: the secondary role is billing when shipping
				// is primary and shipping when billing is primary.
				model.UseSecondaryAddressForBilling = model.UseSecondaryAddress && !settings.UseBillingAddressAsPrimary;
				model.UseSecondaryAddressForShipping = model.UseSecondaryAddress && settings.UseBillingAddressAsPrimary;
				model.SecondaryAddress = await PrepareAddressModelAsync(model.UseSecondaryAddress ? secondary : null, settings.DefaultCountryId);
				model.ExistingSecondaryAddresses = existing;
			}

			//shipping
			model.RequiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);
			// Shipping methods are listed only once a shipping address is set, since the options
			// depend on it.
			if (model.RequiresShipping && customer.ShippingAddressId > 0)
			{
				(model.ShippingMethods, model.WarningsShipping) = await PrepareShippingMethodsAsync(customer, store, cart);
				// The preselected value is the ShippingValue of the stored option, or null when no
				// current option matches it.
				model.Shippingoption = model.ShippingMethods.FirstOrDefault(m => m.Selected) is { } method ? ShippingValue(method.ShippingOption) : null;
			}

			//payment
			model.isPaymentWorkflowRequired = await IsPaymentWorkflowRequiredAsync(cart);
			// Also fills ButtonPaymentMethodViewComponents as a side effect.
			model.PaymentMethods = await PreparePaymentMethodsAsync(customer, store, settings, cart, model.ButtonPaymentMethodViewComponents);
			model.Paymentmethod = model.PaymentMethods.FirstOrDefault(m => m.Selected)?.Value;
			// The stored PayPal order id and funding source are handed to the page so it can see a
			// wallet choice made earlier.
			model.PayPalOrderId = await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.PaypalOrderId, store.Id);
			model.PayPalFundingSource = await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.SelectedFundingSource, store.Id);

			//Fastlane and PayPal buttons, when the plug-in's method is offered
			model.FastlanePaymentMethodSystemName = GetSystemName();
			if (model.PaymentMethods.Any(m => m.PaymentMethodSystemName == model.FastlanePaymentMethodSystemName))
			{
				model.FastlaneClientId = settings.ClientId;
				model.FastlaneUseSandbox = settings.UseSandbox;
				try
				{
					// UseSettings must come before the token request so the call uses this store's
					// settings.
					_apiClient.UseSettings(settings);
					// The token is requested for the request's host name; any failure is logged
					// and leaves the token null, which turns Fastlane off while the PayPal buttons
					// can still be active.
					model.FastlaneClientToken = await _apiClient.GenerateClientTokenAsync(Request.Host.Host);
				}
				catch (Exception exception)
				{
					await LogAsync(settings, "no client token: " + exception.Message, exception);
				}
				model.FastlaneActive = !string.IsNullOrEmpty(model.FastlaneClientToken);
				model.PayPalButtonsActive = PayPalSdkUrlBuilder.AnyButtonEnabled(settings);
				// Express checkout needs both an enabled PayPal button and the express checkout
				// setting.
				model.ShowExpressCheckout = model.PayPalButtonsActive && settings.ShowExpressCheckoutButtons;
				model.PayPalEnableApplePay = settings.EnableApplePay;
				model.PayPalEnableGooglePay = settings.EnableGooglePay;
				model.PayPalButtonColor = settings.ButtonColor;
				model.PayPalButtonShape = settings.ButtonShape;
				// Pay Later messages need Pay Later itself enabled as well as the message option.
				model.ShowPayLaterMessages = settings.EnablePayLater && settings.ShowPayLaterMessages;
				// A null cart total is treated as 0 here; only the currency code from
				// GetPayPalAmountAsync is kept, and it goes into the SDK URL.
				var total = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal ?? 0;
				(_, model.PayPalCurrencyCode) = await _payPalService.GetPayPalAmountAsync(total);
				model.FastlaneSdkUrl = PayPalSdkUrlBuilder.Build(settings, model.PayPalCurrencyCode, model.FastlaneActive);
			}

			//Google address autocomplete
			model.GoogleAutocompleteActive = settings.EnableGoogleAutocomplete && !string.IsNullOrWhiteSpace(settings.GoogleMapApiKey);
			if (model.GoogleAutocompleteActive)
			{
				model.GoogleAutocompleteApiKey = settings.GoogleMapApiKey;
				// Only the language part of the culture is passed, e.g. "de-DE" becomes "de".
				model.GoogleAutocompleteLanguage = (await _workContext.GetWorkingLanguageAsync())?.LanguageCulture?.Split('-')[0];
				// Maps each country id to its two-letter ISO code so the page can translate a
				// chosen country id.
				foreach (var country in await _countryService.GetAllCountriesAsync())
					model.GoogleAutocompleteCountryCodes[country.Id] = country.TwoLetterIsoCode;
			}

			return model;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Renders the checkout page, or sends the shopper to the regular cart when the plug-in is
		/// off for this store.
		/// </summary>
		[HttpGet]
		public async Task<IActionResult> Index()
		{
			var (customer, store, settings, cart) = await GetContextAsync();
			if (!settings.Enable)
				return RedirectToCart();

			return View(GetViewPath("Index"), await PrepareModelAsync(customer, store, settings, cart));
		}

		/// <summary>
		/// Places the order in a fixed sequence: contact email, shipping option, payment method,
		/// the method's own form check, then PlaceOrderAsync. Each step only adds warnings, and any
		/// warning skips placing the order and redisplays the page.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> Index(PayPalFastlaneCheckoutModel model, string contactEmail)
		{
			var (customer, store, settings, cart) = await GetContextAsync();
			if (!settings.Enable)
				return RedirectToCart();

			var warnings = new List<string>();
			IPaymentMethod paymentMethod = null;
			// The trimmed email is reused for the newsletter subscription after a successful
			// order.
			contactEmail = contactEmail?.Trim();
			// An empty cart skips all saving and reports only that the cart is empty.
			if (!cart.Any())
				warnings.Add(await ResourceAsync("Checkout.EmptyCart"));
			else
			{
				//contact email, also the billing address's when it has none
				if (!CommonHelper.IsValidEmail(contactEmail))
					warnings.Add(await ResourceAsync("Checkout.EmailInvalid"));
				else
				{
					// A valid email is saved even when later steps fail, so the redisplayed page
					// keeps it.
					await _genericAttributeService.SaveAttributeAsync(customer, PayPalFastlaneDefaults.ContactEmail, contactEmail, store.Id);
					// Only a billing address with no email is filled in; an existing email is
					// never replaced.
					if (await GetAddressAsync(customer.BillingAddressId) is { } billing && string.IsNullOrWhiteSpace(billing.Email))
					{
						billing.Email = contactEmail;
						await _addressService.UpdateAddressAsync(billing);
					}
				}

				// A blank posted option adds no warning here; only a value missing from the
				// current options does.
				if (!string.IsNullOrEmpty(model.Shippingoption) && await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart)
					&& !await SaveShippingOptionAsync(customer, store, cart, model.Shippingoption))
					warnings.Add(await ResourceAsync("Checkout.ShippingMethodRequired"));

				// The assignment sits inside the condition: for a zero total no method is saved
				// and paymentMethod stays null, otherwise a rejected value gives null and a
				// warning.
				if (await IsPaymentWorkflowRequiredAsync(cart)
					&& (paymentMethod = await SavePaymentMethodAsync(customer, store, settings, cart, model.Paymentmethod)) == null)
					warnings.Add(await ResourceAsync("Checkout.PaymentMethodRequired"));
			}

			//the chosen payment method checks and reads its form
			if (!warnings.Any() && paymentMethod != null)
				warnings.AddRange(await paymentMethod.ValidatePaymentFormAsync(Request.Form));

			if (!warnings.Any())
			{
				// Without a payment method an empty request is used, and the system name is then
				// null for the zero-total order.
				var request = paymentMethod != null ? await paymentMethod.GetPaymentInfoAsync(Request.Form) : new ProcessPaymentRequest();
				request.StoreId = store.Id;
				request.CustomerId = customer.Id;
				request.PaymentMethodSystemName = paymentMethod?.PluginDescriptor.SystemName;
				// A new GUID per attempt, so a repeated POST is a separate order request.
				request.OrderGuid = Guid.NewGuid();

				var result = await _orderProcessingService.PlaceOrderAsync(request);
				if (result.Success)
				{
					// The subscription happens only after the order succeeds, reactivating an
					// inactive one instead of adding a second.
					if (settings.ShowNewsletterSignup && model.SubscribeNewsletter)
					{
						var subscription = await _newsLetterSubscriptionService.GetNewsLetterSubscriptionByEmailAndStoreIdAsync(contactEmail, store.Id);
						if (subscription == null)
							await _newsLetterSubscriptionService.InsertNewsLetterSubscriptionAsync(new() { Email = contactEmail, Active = true, StoreId = store.Id });
						else if (!subscription.Active)
						{
							subscription.Active = true;
							await _newsLetterSubscriptionService.UpdateNewsLetterSubscriptionAsync(subscription);
						}
					}
					// The payment plug-in's post-processing runs before redirecting to the
					// completed page with the new order id.
					await _paymentService.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
					return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
				}
				// Order placement errors are shown the same way as validation warnings.
				warnings.AddRange(result.Errors);
			}

			//the page again, with the warnings
			var page = await PrepareModelAsync(customer, store, settings, await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id));
			// Warnings PrepareModelAsync already added, such as the empty-cart message, are not
			// listed twice.
			foreach (var warning in warnings.Where(w => !page.Warnings.Contains(w)))
				page.Warnings.Add(warning);
			return View(GetViewPath("Index"), page);
		}

		/// <summary>
		/// Saves a posted shipping option when it is offered and returns the refreshed totals; an
		/// unknown option is ignored and the totals reflect the previous choice.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> AjaxOrderSummary(string shippingoption)
		{
			var (customer, store, settings, cart) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			if (!string.IsNullOrEmpty(shippingoption))
				await SaveShippingOptionAsync(customer, store, cart, shippingoption);

			return ViewComponent("PayPalFastlaneCheckoutOrderTotals");
		}

		/// <summary>
		/// Saves the posted primary or secondary address form and returns JSON with the address id,
		/// errors and the shipping methods for the resulting shipping address.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> AjaxChangeAddress(PayPalFastlaneCheckoutModel model, bool secondary, string contactEmail)
		{
			var (customer, store, settings, cart) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();
			// A secondary address is refused when the setting is off, before any form data is
			// read.
			if (secondary && !settings.AllowSecondaryAddress)
				return await AddressResultAsync(customer, store, cart, 0, [await ResourceAsync("Address.NotAllowed")]);

			var address = ToEntity(secondary ? model.SecondaryAddress : model.PrimaryAddress);
			// A form without email takes the posted contact email, else the stored one, so
			// ValidateAddressAsync does not reject it for an email the shopper gave elsewhere.
			if (string.IsNullOrEmpty(address.Email))
				address.Email = !string.IsNullOrWhiteSpace(contactEmail) ? contactEmail.Trim()
					: await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.ContactEmail, store.Id);

			var errors = await ValidateAddressAsync(address);
			if (errors.Any())
				return await AddressResultAsync(customer, store, cart, 0, errors);

			//an equal saved address is reused
			Address saved = null;
			// The first saved address equal to the posted one is reused, so repeated submits do
			// not pile up copies.
			foreach (var candidate in await _customerService.GetAddressesByCustomerIdAsync(customer.Id))
				if (await AddressServiceExtention.IsEqualsAddressAsync(candidate, address))
				{
					saved = candidate;
					break;
				}
			if (saved == null)
			{
				// The address is inserted first so it has an id before it is linked to the
				// customer.
				await _addressService.InsertAddressAsync(address);
				await _customerService.InsertCustomerAddressAsync(customer, address);
				saved = address;
			}

			// errors is empty at this point, so AddressResultAsync also returns the shipping
			// methods.
			await SetAddressAsync(customer, settings, saved.Id, secondary, model.UseSecondaryAddress);
			return await AddressResultAsync(customer, store, cart, saved.Id, errors);
		}

		/// <summary>
		/// Assigns one of this customer's saved addresses to the primary or secondary role; an id
		/// belonging to someone else is not found.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> SelectAddress(int addressId, bool secondary, bool useSecondaryAddress)
		{
			var (customer, store, settings, cart) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			// Choosing a primary address needs AllowToSelectTheAddress and choosing a secondary
			// one needs AllowSecondaryAddress.
			if (!(secondary ? settings.AllowSecondaryAddress : settings.AllowToSelectTheAddress))
				return await AddressResultAsync(customer, store, cart, 0, [await ResourceAsync("Address.NotAllowed")]);

			var address = await _customerService.GetCustomerAddressAsync(customer.Id, addressId);
			if (address == null)
				return await AddressResultAsync(customer, store, cart, 0, [await ResourceAsync("Address.NotFound")]);

			await SetAddressAsync(customer, settings, address.Id, secondary, useSecondaryAddress);
			return await AddressResultAsync(customer, store, cart, address.Id, new List<string>());
		}

		/// <summary>
		/// Returns a result for the primary address and, only when the secondary is allowed,
		/// present and different from it, for the secondary too; a missing primary reports
		/// Address.NotFound with id 0.
		/// </summary>
		public async Task<IActionResult> ValidateAddresses()
		{
			var (customer, _, settings, _) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			var (primary, secondary) = await GetPrimaryAndSecondaryAsync(customer, settings);
			var results = new List<AddressValidationResultModel>();
			foreach (var (type, address) in new[] { ("primary", primary), ("secondary", secondary) })
			{
				if (type == "secondary" && (!settings.AllowSecondaryAddress || address == null || address.Id == primary?.Id))
					continue;
				var errors = await ValidateAddressAsync(address);
				results.Add(new AddressValidationResultModel { AddressType = type, AddressId = address?.Id ?? 0, IsValid = !errors.Any(), Errors = errors });
			}
			return Json(results);
		}

		/// <summary>
		/// Turns a Fastlane profile address into this store's address form model without saving it;
		/// the country is found by two-letter code and the state by AdminArea1 as an abbreviation.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> MapFastlaneAddress([FromBody] FastlaneAddress fastlaneAddress)
		{
			var (_, _, settings, _) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			var errors = new List<string>();
			var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(fastlaneAddress?.Address?.CountryCode ?? string.Empty);
			// The state is looked up only when the country is known and AdminArea1 is not blank.
			var state = country == null || string.IsNullOrWhiteSpace(fastlaneAddress.Address.AdminArea1) ? null
				: await _stateProvinceService.GetStateProvinceByAbbreviationAsync(fastlaneAddress.Address.AdminArea1.Trim(), country.Id);
			// A missing state is an error only for countries that have states.
			if (country == null)
				errors.Add(await ResourceAsync("Address.InvalidCountry"));
			else if (state == null && (await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id)).Any())
				errors.Add(await ResourceAsync("Address.InvalidState"));
			if (errors.Any())
				return Json(new { errors });

			var name = fastlaneAddress.Name;
			var fullName = (name?.FullName ?? string.Empty).Trim();
			// Without split names, FullName is divided at its last space: "Mary Ann Lee" gives
			// "Mary Ann" and "Lee", while a single word becomes the first name and the last name
			// stays null.
			var space = fullName.LastIndexOf(' ');
			var phone = fastlaneAddress.PhoneNumber;
			// AdminArea2 becomes the city. A phone with country code 44 and number 2071234567
			// becomes "+44 2071234567", a phone without a country code keeps the bare number, and
			// one without a national number is dropped.
			var address = new AddressModel
			{
				FirstName = name?.FirstName ?? (space > 0 ? fullName[..space] : fullName),
				LastName = name?.LastName ?? (space > 0 ? fullName[(space + 1)..] : null),
				Address1 = fastlaneAddress.Address.AddressLine1,
				Address2 = fastlaneAddress.Address.AddressLine2,
				City = fastlaneAddress.Address.AdminArea2,
				ZipPostalCode = fastlaneAddress.Address.PostalCode,
				CountryId = country.Id,
				CountryName = country.Name,
				StateProvinceId = state?.Id,
				StateProvinceName = state?.Name,
				PhoneNumber = string.IsNullOrEmpty(phone?.NationalNumber) ? null
					: string.IsNullOrEmpty(phone.CountryCode) ? phone.NationalNumber : $"+{phone.CountryCode} {phone.NationalNumber}"
			};
			// errors is empty here; it is kept so both responses share one shape.
			return Json(new { address, errors });
		}

		/// <summary>
		/// Returns the ISO country code and state abbreviation of one of the customer's saved
		/// addresses, with null codes for unset parts.
		/// </summary>
		public async Task<IActionResult> GetAddressCodes(int addressId)
		{
			var (customer, _, settings, _) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			var address = await _customerService.GetCustomerAddressAsync(customer.Id, addressId);
			if (address == null)
				return Json(new { error = await ResourceAsync("Address.NotFound") });

			var country = await _countryService.GetCountryByIdAsync(address.CountryId ?? 0);
			var state = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId ?? 0);
			return Json(new { countryCode = country?.TwoLetterIsoCode, stateCode = state?.Abbreviation });
		}

		/// <summary>
		/// Saves the chosen method and tells the page whether a payment info form must be loaded.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> AjaxPaymentMethod(string paymentmethod)
		{
			var (customer, store, settings, cart) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			var paymentMethod = await SavePaymentMethodAsync(customer, store, settings, cart, paymentmethod);
			if (paymentMethod == null)
				return Json(new { error = await ResourceAsync("Checkout.PaymentMethodRequired") });

			// The value is rebuilt from the loaded plug-in's system name and the posted funding
			// source; paymentInfoRequired is false for methods that skip payment info and for zero
			// totals.
			return Json(new
			{
				selected = PaymentMethodValueHelper.Join(paymentMethod.PluginDescriptor.SystemName, PaymentMethodValueHelper.Split(paymentmethod.Trim()).FundingSource),
				paymentInfoRequired = !paymentMethod.SkipPaymentInfo && await IsPaymentWorkflowRequiredAsync(cart)
			});
		}

		/// <summary>
		/// Renders the payment form of the stored method, or an empty response when none is stored
		/// or it is inactive.
		/// </summary>
		public async Task<IActionResult> AjaxPaymentInfo()
		{
			var (customer, store, settings, _) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			var systemName = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id);
			var paymentMethod = string.IsNullOrEmpty(systemName) ? null : await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName, customer, store.Id);
			if (paymentMethod == null || !_paymentPluginManager.IsPluginActive(paymentMethod))
				return Content(string.Empty);

			return ViewComponent(paymentMethod.GetPublicViewComponent());
		}

		/// <summary>
		/// Sets the session flag only when the plug-in is enabled, and redirects to the cart either
		/// way.
		/// </summary>
		public async Task<IActionResult> ShowCart()
		{
			var (_, _, settings, _) = await GetContextAsync();
			if (settings.Enable)
				await HttpContext.Session.SetAsync(PayPalFastlaneCheckoutDefaults.ShowShoppingCart, true);

			return RedirectToCart();
		}

		/// <summary>
		/// Creates a PayPal order for a wallet button; the funding source is trimmed and
		/// lower-cased, then must be known and enabled, and the cart must not be empty.
		/// </summary>
		[HttpPost]
		public async Task<IActionResult> CreatePayPalOrder(string fundingSource)
		{
			var (customer, store, settings, cart) = await GetContextAsync();
			if (!settings.Enable)
				return NotFound();

			fundingSource = (fundingSource ?? string.Empty).Trim().ToLowerInvariant();
			if (!PaymentMethodValueHelper.IsKnownFundingSource(fundingSource) || !PayPalSdkUrlBuilder.IsFundingSourceEnabled(settings, fundingSource))
				return Json(new { error = await ResourceAsync("Checkout.FundingSourceNotEnabled") });
			if (!cart.Any())
				return Json(new { error = await ResourceAsync("Checkout.EmptyCart") });

			try
			{
				//the button is the plug-in's method: its fee is part of the PayPal order
				await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, GetSystemName(), store.Id);
				// The stored contact email is passed along and may be null when the shopper has
				// not given one.
				var email = await _genericAttributeService.GetAttributeAsync<string>(customer, PayPalFastlaneDefaults.ContactEmail, store.Id);
				// Only the order is kept from the service's result.
				var (order, _, _) = await _payPalService.CreateOrderForButtonsAsync(customer, store, cart, fundingSource, false, email);

				//the payment method trusts only the order created here for this customer and store
				await _genericAttributeService.SaveAttributeAsync(customer, PayPalFastlaneDefaults.CreatedPayPalOrderId, order.Id, store.Id);
				// Stored only after the order is created; an exception leaves the earlier funding
				// source in place.
				await _genericAttributeService.SaveAttributeAsync(customer, PayPalFastlaneDefaults.SelectedFundingSource, fundingSource, store.Id);
				return Json(new { orderId = order.Id });
			}
			catch (Exception exception)
			{
				// The exception message is both logged and returned to the page as the error.
				await LogAsync(settings, $"PayPal order for {fundingSource} failed: {exception.Message}", exception);
				return Json(new { error = exception.Message });
			}
		}

		#endregion

		#region Nested classes

		// the address object of PayPal's Fastlane SDK (profile shipping address)
		public record FastlaneAddress(FastlaneName Name, FastlaneAddressLines Address, FastlanePhone PhoneNumber);

		/// <summary>
		/// Either the split names or FullName may be present; MapFastlaneAddress handles both.
		/// </summary>
		public record FastlaneName(string FirstName, string LastName, string FullName);

		/// <summary>
		/// AdminArea1 is read as a state abbreviation and AdminArea2 as the city; CountryCode is
		/// matched as a two-letter ISO code.
		/// </summary>
		public record FastlaneAddressLines(string AddressLine1, string AddressLine2, string AdminArea1, string AdminArea2, string PostalCode, string CountryCode);

		/// <summary>
		/// CountryCode is a dialing prefix without the plus sign, which MapFastlaneAddress adds.
		/// </summary>
		public record FastlanePhone(string CountryCode, string NationalNumber);

		#endregion
	}
}

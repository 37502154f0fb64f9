// Stand-in for nopCommerce's Nop.Services.Customers/Directory/Stores/Catalog/Tax/Attributes/Shipping: in-memory
// customers and addresses, countries, currencies, products, price formatting, a flat tax rate and flat-rate shipping.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Directory;

namespace Nop.Services.Customers
{
	public interface ICustomerService
	{
		Task<Customer> GetCustomerByIdAsync(int customerId);
		Task UpdateCustomerAsync(Customer customer);
		Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);
		Task<Address> GetCustomerAddressAsync(int customerId, int addressId);
		Task InsertCustomerAddressAsync(Customer customer, Address address);
		Task RemoveCustomerAddressAsync(Customer customer, Address address);
		Task<int[]> GetCustomerRoleIdsAsync(Customer customer, bool showHidden = false);
	}

	public class CustomerService(IRepository<Customer> customerRepository, IRepository<Address> addressRepository,
		IRepository<CustomerAddressMapping> addressMappingRepository, IRepository<CustomerRole> roleRepository,
		IRepository<CustomerCustomerRoleMapping> roleMappingRepository) : ICustomerService
	{
		public Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);

		public Task UpdateCustomerAsync(Customer customer) => customerRepository.UpdateAsync(customer);

		public Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId)
		{
			var ids = addressMappingRepository.Table.Where(m => m.CustomerId == customerId).Select(m => m.AddressId).ToHashSet();
			return Task.FromResult<IList<Address>>(addressRepository.Table.Where(a => ids.Contains(a.Id)).ToList());
		}

		public async Task<Address> GetCustomerAddressAsync(int customerId, int addressId) =>
			addressMappingRepository.Table.Any(m => m.CustomerId == customerId && m.AddressId == addressId)
				? await addressRepository.GetByIdAsync(addressId)
				: null;

		public async Task InsertCustomerAddressAsync(Customer customer, Address address)
		{
			// When the address is unsaved (Id 0), this stub inserts it first and stamps
			// CreatedOnUtc. nopCommerce's version leaves that to the caller and only adds the
			// mapping.
			if (address.Id == 0)
			{
				address.CreatedOnUtc = DateTime.UtcNow;
				await addressRepository.InsertAsync(address);
			}
			if (!addressMappingRepository.Table.Any(m => m.CustomerId == customer.Id && m.AddressId == address.Id))
				await addressMappingRepository.InsertAsync(new CustomerAddressMapping { CustomerId = customer.Id, AddressId = address.Id });
		}

		public async Task RemoveCustomerAddressAsync(Customer customer, Address address)
		{
			foreach (var mapping in addressMappingRepository.Table.Where(m => m.CustomerId == customer.Id && m.AddressId == address.Id).ToList())
				await addressMappingRepository.DeleteAsync(mapping);
			if (customer.BillingAddressId == address.Id)
				customer.BillingAddressId = null;
			if (customer.ShippingAddressId == address.Id)
				customer.ShippingAddressId = null;
			await UpdateCustomerAsync(customer);
		}

		public Task<int[]> GetCustomerRoleIdsAsync(Customer customer, bool showHidden = false)
		{
			var ids = roleMappingRepository.Table.Where(m => m.CustomerId == customer.Id).Select(m => m.CustomerRoleId).ToHashSet();
			return Task.FromResult(roleRepository.Table.Where(r => ids.Contains(r.Id) && (showHidden || r.Active)).Select(r => r.Id).ToArray());
		}
	}
}

namespace Nop.Services.Directory
{
	public interface ICountryService
	{
		Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
		Task<Country> GetCountryByIdAsync(int countryId);
		Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
	}

	public class CountryService(IRepository<Country> countryRepository) : ICountryService
	{
		/// <summary>
		/// languageId is ignored here, so the sort uses the stored Name; nopCommerce sorts by the
		/// localized name when languageId is above zero.
		/// </summary>
		public Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
			Task.FromResult<IList<Country>>(countryRepository.Table.Where(c => showHidden || c.Published).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToList());

		public Task<Country> GetCountryByIdAsync(int countryId) => countryRepository.GetByIdAsync(countryId);

		public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) =>
			countryRepository.Table.FirstOrDefaultAsync(c => c.TwoLetterIsoCode != null && c.TwoLetterIsoCode.Equals(twoLetterIsoCode, StringComparison.OrdinalIgnoreCase));
	}

	public interface IStateProvinceService
	{
		Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
		Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
		Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
	}

	public class StateProvinceService(IRepository<StateProvince> stateRepository) : IStateProvinceService
	{
		public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => stateRepository.GetByIdAsync(stateProvinceId);

		public Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) =>
			stateRepository.Table.FirstOrDefaultAsync(s => s.Abbreviation != null && s.Abbreviation.Equals(abbreviation, StringComparison.OrdinalIgnoreCase)
				&& (!countryId.HasValue || s.CountryId == countryId));

		public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
			Task.FromResult<IList<StateProvince>>(stateRepository.Table.Where(s => s.CountryId == countryId && (showHidden || s.Published))
				.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ToList());
	}

	public interface ICurrencyService
	{
		Task<Currency> GetCurrencyByIdAsync(int currencyId);
		Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
		Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
		Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
	}

	// Rates are against the primary store currency (CurrencySettings.PrimaryStoreCurrencyId)
	public class CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings) : ICurrencyService
	{
		public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencyRepository.GetByIdAsync(currencyId);

		public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
			currencyRepository.Table.FirstOrDefaultAsync(c => c.CurrencyCode != null && c.CurrencyCode.Equals(currencyCode, StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// storeId is ignored here; nopCommerce keeps only currencies mapped to that store when
		/// storeId is above zero.
		/// </summary>
		public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0) =>
			Task.FromResult<IList<Currency>>(currencyRepository.Table.Where(c => showHidden || c.Published).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToList());

		private async Task<decimal> PrimaryRateAsync() =>
			(await GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId))?.Rate is decimal rate and > 0 ? rate : 1;

		public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency) =>
			targetCurrency == null ? amount : amount * targetCurrency.Rate / await PrimaryRateAsync();
	}
}

namespace Nop.Services.Stores
{
	public interface IStoreService
	{
		Task<Store> GetStoreByIdAsync(int storeId);
		Task<IList<Store>> GetAllStoresAsync();
	}

	public class StoreService(IRepository<Store> storeRepository) : IStoreService
	{
		public Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);

		public Task<IList<Store>> GetAllStoresAsync() =>
			Task.FromResult<IList<Store>>(storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList());
	}
}

namespace Nop.Services.Catalog
{
	public interface IProductService
	{
		Task<Product> GetProductByIdAsync(int productId);
		Task<string> FormatSkuAsync(Product product, string attributesXml = null);
	}

	public class ProductService(IRepository<Product> productRepository) : IProductService
	{
		public Task<Product> GetProductByIdAsync(int productId) => productRepository.GetByIdAsync(productId);

		// no attribute combinations in the stand-in: the product's own SKU
		public Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku ?? string.Empty);
	}

	public interface IPriceCalculationService
	{
		Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
	}

	public class PriceCalculationService : IPriceCalculationService
	{
		/// <summary>
		/// The currency argument is ignored: the value is always rounded to two decimals with
		/// halves away from zero, so 2.345 gives 2.35. nopCommerce rounds by the currency's own
		/// rounding type.
		/// </summary>
		public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) => Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
	}

	public interface IPriceFormatter
	{
		Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
		Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax = true);
		Task<string> FormatShippingPriceAsync(decimal price, bool showCurrency);
		Task<string> FormatPaymentMethodAdditionalFeeAsync(decimal price, bool showCurrency);
		string FormatTaxRate(decimal taxRate);
	}

	// Amounts are already in the target currency; formatting uses the currency's locale, else its code
	public class PriceFormatter(IWorkContext workContext) : IPriceFormatter
	{
		public static string Format(decimal price, bool showCurrency, Currency currency)
		{
			var number = price.ToString("N2", CultureInfo.InvariantCulture);
			if (!showCurrency || currency == null)
				return number;
			if (!string.IsNullOrEmpty(currency.DisplayLocale))
			{
				try
				{
					return price.ToString("C", new CultureInfo(currency.DisplayLocale));
				}
				catch (CultureNotFoundException)
				{
				}
			}
			return $"{number} {currency.CurrencyCode}";
		}

		public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax) =>
			Format(price, showCurrency, await workContext.GetWorkingCurrencyAsync());

		/// <summary>
		/// languageId, priceIncludesTax and showTax are ignored, so no tax suffix is ever appended;
		/// nopCommerce adds its localized incl./excl. tax suffix when showTax is set.
		/// </summary>
		public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax = true) =>
			Task.FromResult(Format(price, showCurrency, targetCurrency));

		public Task<string> FormatShippingPriceAsync(decimal price, bool showCurrency) => FormatPriceAsync(price, showCurrency, false);
		public Task<string> FormatPaymentMethodAdditionalFeeAsync(decimal price, bool showCurrency) => FormatPriceAsync(price, showCurrency, false);
		public string FormatTaxRate(decimal taxRate) => taxRate.ToString("G29", CultureInfo.InvariantCulture);
	}
}

namespace Nop.Services.Tax
{
	public interface ITaxService
	{
		Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
		Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer);
		Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, Customer customer);
		Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
		Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer);
	}

	// Prices are entered excluding tax; taxable amounts carry the flat TaxSettings.DefaultTaxRate
	public class TaxService(TaxSettings taxSettings) : ITaxService
	{
		private (decimal price, decimal taxRate) Apply(decimal price, bool taxable, bool includingTax, Customer customer)
		{
			var rate = taxable && customer?.IsTaxExempt != true ? taxSettings.DefaultTaxRate : 0;
			return (includingTax ? price * (1 + rate / 100) : price, rate);
		}

		public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) =>
			Task.FromResult(Apply(price, product?.IsTaxExempt != true, includingTax, customer));

		public Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer) =>
			Task.FromResult(Apply(price, taxSettings.ShippingIsTaxable, includingTax, customer));

		public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, Customer customer) =>
			GetPaymentMethodAdditionalFeeAsync(price, taxSettings.TaxDisplayType == TaxDisplayType.IncludingTax, customer);

		public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer) =>
			Task.FromResult(Apply(price, taxSettings.PaymentMethodAdditionalFeeIsTaxable, includingTax, customer));

		public Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer) =>
			Task.FromResult(Apply(cav?.PriceAdjustment ?? 0, ca?.IsTaxExempt != true, includingTax, customer));
	}
}

namespace Nop.Services.Attributes
{
	public interface IAttributeParser<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
	{
		IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml);
	}

	// <Attributes><CheckoutAttribute ID="1"><CheckoutAttributeValue><Value>2</Value></CheckoutAttributeValue></CheckoutAttribute></Attributes>
	public class AttributeParser<TAttribute, TAttributeValue>(IRepository<TAttribute> attributeRepository, IRepository<TAttributeValue> valueRepository)
		: IAttributeParser<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
	{
		private static XElement Parse(string xml)
		{
			try
			{
				return string.IsNullOrWhiteSpace(xml) ? null : XElement.Parse(xml);
			}
			catch (XmlException)
			{
				return null;
			}
		}

		public async IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml)
		{
			var root = Parse(attributesXml);
			if (root == null)
				yield break;
			foreach (var element in root.Elements(typeof(TAttribute).Name))
			{
				if (!int.TryParse((string)element.Attribute("ID"), out var id) || await attributeRepository.GetByIdAsync(id) is not { } attribute)
					continue;
				var valueIds = element.Elements(typeof(TAttributeValue).Name)
					.Select(v => int.TryParse((string)v.Element("Value"), out var valueId) ? valueId : 0).ToList();
				yield return (attribute, ValuesAsync(valueIds));
			}
		}

		private async IAsyncEnumerable<TAttributeValue> ValuesAsync(List<int> ids)
		{
			foreach (var id in ids)
				if (await valueRepository.GetByIdAsync(id) is { } value)
					yield return value;
		}

	}
}

namespace Nop.Services.Shipping
{
	public class GetShippingOptionResponse
	{
		public IList<ShippingOption> ShippingOptions { get; set; } = new List<ShippingOption>();
		public bool ShippingFromMultipleLocations { get; set; } public IList<string> Errors { get; set; } = new List<string>();
		public bool Success => !Errors.Any();
		public void AddError(string error) => Errors.Add(error);
	}

	public interface IShippingService
	{
		Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress, Customer customer = null,
			string allowedShippingRateComputationMethodSystemName = "", int storeId = 0);
	}

	// One flat-rate computation method over the host's table of ShippingMethod rows
	public class ShippingService(IRepository<ShippingMethod> shippingMethodRepository, ICountryService countryService) : IShippingService
	{
		public const string FlatRateSystemName = "Shipping.FlatRate";

		public async Task<GetShippingOptionResponse> GetShippingOptionsAsync(IList<ShoppingCartItem> cart, Address shippingAddress, Customer customer = null,
			string allowedShippingRateComputationMethodSystemName = "", int storeId = 0)
		{
			var response = new GetShippingOptionResponse();
			if (cart == null || !cart.Any())
				response.AddError("Shopping cart is empty");
			else if (shippingAddress == null)
				response.AddError("Shipping address is not set");
			else if (await countryService.GetCountryByIdAsync(shippingAddress.CountryId ?? 0) is not { } country)
				response.AddError("Shipping country is not set");
			else if (!country.AllowsShipping)
				response.AddError($"Shipping to {country.Name} is not allowed");
			else if (!string.IsNullOrEmpty(allowedShippingRateComputationMethodSystemName)
					 && !allowedShippingRateComputationMethodSystemName.Equals(FlatRateSystemName, StringComparison.OrdinalIgnoreCase))
				response.AddError("Shipping rate computation method could not be loaded");
			else
			{
				// Each rate is rounded to two decimals here whatever
				// ShoppingCartSettings.RoundPricesDuringCalculation says; nopCommerce rounds
				// shipping rates only when that setting is on.
				foreach (var method in shippingMethodRepository.Table.OrderBy(m => m.DisplayOrder).ThenBy(m => m.Id))
					response.ShippingOptions.Add(new ShippingOption
					{
						ShippingRateComputationMethodSystemName = FlatRateSystemName,
						Name = method.Name,
						Description = method.Description,
						Rate = Math.Round(method.Rate, 2, MidpointRounding.AwayFromZero),
						TransitDays = method.TransitDays,
						DisplayOrder = method.DisplayOrder
					});
				if (!response.ShippingOptions.Any())
					response.AddError("No shipping options could be loaded");
			}
			return response;
		}
	}
}

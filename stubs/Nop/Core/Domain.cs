// Stand-in for nopCommerce's Nop.Core.Domain.*: the entities, enums, settings classes and events the plug-in uses,
// kept in the in-memory repositories.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common
{
	public class Address : BaseEntity
	{
		public string FirstName { get; set; } public string LastName { get; set; } public string Email { get; set; }
		public string Company { get; set; } public int? CountryId { get; set; } public int? StateProvinceId { get; set; }
		public string County { get; set; } public string City { get; set; } public string Address1 { get; set; } public string Address2 { get; set; }
		public string ZipPostalCode { get; set; } public string PhoneNumber { get; set; } public string FaxNumber { get; set; }
		public string CustomAttributes { get; set; } public DateTime CreatedOnUtc { get; set; }
	}

	public class GenericAttribute : BaseEntity
	{
		public int EntityId { get; set; } public string KeyGroup { get; set; } public string Key { get; set; } public string Value { get; set; }
		public int StoreId { get; set; }
	}
}

namespace Nop.Core.Domain.Configuration
{
	public class Setting : BaseEntity
	{
		public string Name { get; set; } public string Value { get; set; } public int StoreId { get; set; }
		public override string ToString() => Name;
	}
}

namespace Nop.Core.Domain.Customers
{
	public class Customer : BaseEntity
	{
		public string Email { get; set; }
		public string FirstName { get; set; } public string LastName { get; set; } public int? BillingAddressId { get; set; }
		public int? ShippingAddressId { get; set; } public bool IsTaxExempt { get; set; } public bool Active { get; set; }
		public bool Deleted { get; set; } public DateTime CreatedOnUtc { get; set; }
	}

	public class CustomerRole : BaseEntity
	{
		public string Name { get; set; } public string SystemName { get; set; } public bool Active { get; set; }
	}

	public class CustomerCustomerRoleMapping : BaseEntity
	{
		public int CustomerId { get; set; } public int CustomerRoleId { get; set; }
	}

	public class CustomerAddressMapping : BaseEntity
	{
		public int CustomerId { get; set; } public int AddressId { get; set; }
	}

	// generic attribute names kept on a customer
	public static class NopCustomerDefaults
	{
		public static string LanguageIdAttribute => "LanguageId";
		public static string CurrencyIdAttribute => "CurrencyId";
		public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
		public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
		public static string CheckoutAttributes => "CheckoutAttributes";
		public static string DiscountCouponCodeAttribute => "DiscountCouponCode";
	}

	public class RewardPointsSettings : ISettings
	{
		public bool Enabled { get; set; } public bool DisplayHowMuchWillBeEarned { get; set; }
		// points given per full amount spent
		public decimal PointsForPurchases_Amount { get; set; } = 10; public int PointsForPurchases_Points { get; set; } = 1;
	}
}

namespace Nop.Core.Domain.Directory
{
	public class Country : BaseEntity
	{
		public string Name { get; set; } public string TwoLetterIsoCode { get; set; }
		/// <summary>
		/// AllowsShipping and Published start true in this stub; nopCommerce's Country declares
		/// them without initializers, so they start false.
		/// </summary>
		public bool AllowsShipping { get; set; } = true;
		public bool Published { get; set; } = true; public int DisplayOrder { get; set; }
	}

	public class StateProvince : BaseEntity
	{
		public int CountryId { get; set; } public string Name { get; set; } public string Abbreviation { get; set; }
		public bool Published { get; set; } = true; public int DisplayOrder { get; set; }
	}

	public class Currency : BaseEntity
	{
		public string Name { get; set; } public string CurrencyCode { get; set; }
		// exchange rate against the primary store currency (whose rate is 1)
		public decimal Rate { get; set; } = 1; public string DisplayLocale { get; set; }
		/// <summary>
		/// Published starts true and Rate, above, starts at 1 in this stub; nopCommerce's Currency
		/// gives them the type defaults, false and 0.
		/// </summary>
		public bool Published { get; set; } = true; public int DisplayOrder { get; set; }
	}

	public class CurrencySettings : ISettings
	{
		public int PrimaryStoreCurrencyId { get; set; }
	}
}

namespace Nop.Core.Domain.Localization
{
	public class Language : BaseEntity
	{
		public string Name { get; set; } public string LanguageCulture { get; set; }
		public bool Published { get; set; } = true; public int DisplayOrder { get; set; }
	}

	public class LocaleStringResource : BaseEntity
	{
		public int LanguageId { get; set; } public string ResourceName { get; set; } public string ResourceValue { get; set; }
	}
}

namespace Nop.Core.Domain.Logging
{
	public enum LogLevel { Debug = 10, Information = 20, Warning = 30, Error = 40, Fatal = 50 }

	public class Log : BaseEntity
	{
		public LogLevel LogLevel { get; set; } public string ShortMessage { get; set; } public string FullMessage { get; set; }
		public int? CustomerId { get; set; } public DateTime CreatedOnUtc { get; set; }
	}
}

namespace Nop.Core.Domain.Stores
{
	public class Store : BaseEntity
	{
		public string Name { get; set; } public string Url { get; set; }
		public int DisplayOrder { get; set; }
	}
}

namespace Nop.Core.Domain.Catalog
{
	public class Product : BaseEntity
	{
		public string Name { get; set; } public string ShortDescription { get; set; } public string Sku { get; set; }
		/// <summary>
		/// IsShipEnabled and Published start true in this stub; nopCommerce's Product has no
		/// initializers, so both start false.
		/// </summary>
		public decimal Price { get; set; } public bool IsShipEnabled { get; set; } = true; public bool IsDownload { get; set; }
		public bool IsTaxExempt { get; set; } public bool Published { get; set; } = true; public bool Deleted { get; set; }
	}

	public enum RecurringProductCyclePeriod { Days = 0, Weeks = 10, Months = 20, Years = 30 }
}

namespace Nop.Core.Domain.Discounts
{
	// no discount engine: lists of applied discounts stay empty
	public class Discount : BaseEntity
	{
		public string Name { get; set; }
	}
}

namespace Nop.Core.Domain.Orders
{
	public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

	public enum ShoppingCartType { ShoppingCart = 1, Wishlist = 2 }

	public class Order : BaseEntity
	{
		public Guid OrderGuid { get; set; } public int StoreId { get; set; }
		public int CustomerId { get; set; } public int BillingAddressId { get; set; } public int? ShippingAddressId { get; set; }
		/// <summary>
		/// In this stub these are plain enum properties preset to Pending. nopCommerce's Order
		/// stores OrderStatusId and PaymentStatusId integers behind them and presets neither, and
		/// its CurrencyRate starts at 0 rather than 1.
		/// </summary>
		public OrderStatus OrderStatus { get; set; } = OrderStatus.Pending;
		public Payments.PaymentStatus PaymentStatus { get; set; } = Payments.PaymentStatus.Pending;
		public string PaymentMethodSystemName { get; set; } public string CustomerCurrencyCode { get; set; }
		public decimal CurrencyRate { get; set; } = 1; public decimal OrderSubtotalInclTax { get; set; }
		public decimal OrderSubtotalExclTax { get; set; } public decimal OrderShippingInclTax { get; set; }
		public decimal OrderShippingExclTax { get; set; } public decimal PaymentMethodAdditionalFeeInclTax { get; set; }
		public decimal PaymentMethodAdditionalFeeExclTax { get; set; } public decimal OrderTax { get; set; } public decimal OrderTotal { get; set; }
		public decimal RefundedAmount { get; set; } public string ShippingMethod { get; set; }
		public string ShippingRateComputationMethodSystemName { get; set; } public string CustomValuesXml { get; set; }
		public string AuthorizationTransactionId { get; set; } public string AuthorizationTransactionCode { get; set; }
		public string AuthorizationTransactionResult { get; set; } public string CaptureTransactionId { get; set; }
		public string CaptureTransactionResult { get; set; } public string SubscriptionTransactionId { get; set; }
		public DateTime? PaidDateUtc { get; set; } public bool Deleted { get; set; } public DateTime CreatedOnUtc { get; set; }
	}

	public class OrderItem : BaseEntity
	{
		public int OrderId { get; set; } public int ProductId { get; set; } public int Quantity { get; set; }
		public decimal PriceExclTax { get; set; } public decimal PriceInclTax { get; set; }
	}

	public class OrderNote : BaseEntity
	{
		public int OrderId { get; set; } public string Note { get; set; } public bool DisplayToCustomer { get; set; }
		public DateTime CreatedOnUtc { get; set; }
	}

	public class ShoppingCartItem : BaseEntity
	{
		public int StoreId { get; set; } public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
		public int CustomerId { get; set; } public int ProductId { get; set; } public string AttributesXml { get; set; }
		public decimal CustomerEnteredPrice { get; set; } public int Quantity { get; set; } public DateTime? RentalStartDateUtc { get; set; }
		public DateTime? RentalEndDateUtc { get; set; } public DateTime CreatedOnUtc { get; set; } public DateTime UpdatedOnUtc { get; set; }
	}

	public class ShoppingCartSettings : ISettings
	{
		/// <summary>
		/// These flags start true in this stub; nopCommerce's settings class has no initializers
		/// for them and takes their values from stored settings.
		/// </summary>
		public bool RoundPricesDuringCalculation { get; set; } = true; public bool ShowDiscountBox { get; set; } = true;
		public bool ShowGiftCardBox { get; set; } = true;
	}

	public class CheckoutAttribute : BaseEntity
	{
		public string Name { get; set; } public bool IsTaxExempt { get; set; } public int DisplayOrder { get; set; }
	}

	public class CheckoutAttributeValue : BaseEntity
	{
		public string Name { get; set; } public decimal PriceAdjustment { get; set; }
	}

	public class GiftCard : BaseEntity
	{
		public string GiftCardCouponCode { get; set; } public decimal Amount { get; set; }
	}

	public class OrderPlacedEvent(Order order)
	{
		public Order Order { get; } = order;
	}
}

namespace Nop.Core.Domain.Payments
{
	public enum PaymentStatus { Pending = 10, Authorized = 20, Paid = 30, PartiallyRefunded = 35, Refunded = 40, Voided = 50 }

	public class PaymentSettings : ISettings
	{
		public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
	}
}

namespace Nop.Core.Domain.Shipping
{
	public class ShippingOption
	{
		public string ShippingRateComputationMethodSystemName { get; set; } public decimal Rate { get; set; } public string Name { get; set; }
		public string Description { get; set; } public int? TransitDays { get; set; } public bool IsPickupInStore { get; set; }
		public int? DisplayOrder { get; set; }
	}

	// the host's small table of shipping methods with their flat rates
	public class ShippingMethod : BaseEntity
	{
		public string Name { get; set; } public string Description { get; set; } public decimal Rate { get; set; }
		public int? TransitDays { get; set; } public int DisplayOrder { get; set; }
	}

	public class ShippingSettings : ISettings
	{
		public List<string> ActiveShippingRateComputationMethodSystemNames { get; set; } = new(); public bool HideShippingTotal { get; set; }
		public bool UseWarehouseLocation { get; set; } public int ShippingOriginAddressId { get; set; }
		/// <summary>
		/// ReturnValidOptionsIfThereAreAny starts true in this stub; nopCommerce's ShippingSettings
		/// starts it false and loads it from stored settings.
		/// </summary>
		public bool ShipSeparatelyOneItemEach { get; set; } public bool ReturnValidOptionsIfThereAreAny { get; set; } = true;
	}
}

namespace Nop.Core.Domain.Tax
{
	public enum TaxDisplayType { IncludingTax = 0, ExcludingTax = 10 }

	public class TaxSettings : ISettings
	{
		/// <summary>
		/// Starts as ExcludingTax in this stub; nopCommerce's TaxSettings has no initializer, so it
		/// starts as IncludingTax, the zero value.
		/// </summary>
		public TaxDisplayType TaxDisplayType { get; set; } = TaxDisplayType.ExcludingTax;
		// the flat tax rate (percent) applied to taxable amounts
		public decimal DefaultTaxRate { get; set; } public bool ShippingIsTaxable { get; set; }
		public bool PaymentMethodAdditionalFeeIsTaxable { get; set; } public bool DisplayTaxRates { get; set; } public bool HideZeroTax { get; set; }
		public bool HideTaxInOrderSummary { get; set; } public bool ForceTaxExclusionFromOrderSubtotal { get; set; }
	}
}

// Stand-in for nopCommerce's public-site and admin view models (Nop.Web.Models.*, Nop.Web.Areas.Admin.Models.Common)
// that the plug-in builds or fills.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Shipping;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Web.Models.ShoppingCart
{
    public record OrderTotalsModel : BaseNopModel
    {
        public bool IsEditable { get; set; }
        public string SubTotal { get; set; }
        public string SubTotalDiscount { get; set; }
        public bool RequiresShipping { get; set; }
        public string Shipping { get; set; }
        public string SelectedShippingMethod { get; set; }
        public bool HideShippingTotal { get; set; }
        public string PaymentMethodAdditionalFee { get; set; }
        public string Tax { get; set; }
        public IList<TaxRate> TaxRates { get; set; } = new List<TaxRate>();
        public bool DisplayTax { get; set; }
        public bool DisplayTaxRates { get; set; }
        public IList<GiftCard> GiftCards { get; set; } = new List<GiftCard>();
        public string OrderTotalDiscount { get; set; }
        public int RedeemedRewardPoints { get; set; }
        public string RedeemedRewardPointsAmount { get; set; }
        public int WillEarnRewardPoints { get; set; }
        public string OrderTotal { get; set; }

        public record TaxRate : BaseNopModel
        {
            public string Rate { get; set; }
            public string Value { get; set; }
        }

        public record GiftCard : BaseNopEntityModel
        {
            public string CouponCode { get; set; }
            public string Amount { get; set; }
            public string Remaining { get; set; }
        }
    }
}

namespace Nop.Web.Models.Common
{
    /// <summary>
    /// Lacks the per-field enabled and required flags and the custom address attributes that
    /// nopCommerce's address model carries.
    /// </summary>
    public record AddressModel : BaseNopEntityModel
    {
        [NopResourceDisplayName("Address.Fields.FirstName")] public string FirstName { get; set; }
        [NopResourceDisplayName("Address.Fields.LastName")] public string LastName { get; set; }
        [NopResourceDisplayName("Address.Fields.Email")] public string Email { get; set; }
        [NopResourceDisplayName("Address.Fields.Company")] public string Company { get; set; }
        [NopResourceDisplayName("Address.Fields.Country")] public int? CountryId { get; set; }
        public string CountryName { get; set; }
        [NopResourceDisplayName("Address.Fields.StateProvince")] public int? StateProvinceId { get; set; }
        public string StateProvinceName { get; set; }
        [NopResourceDisplayName("Address.Fields.County")] public string County { get; set; }
        [NopResourceDisplayName("Address.Fields.City")] public string City { get; set; }
        [NopResourceDisplayName("Address.Fields.Address1")] public string Address1 { get; set; }
        [NopResourceDisplayName("Address.Fields.Address2")] public string Address2 { get; set; }
        [NopResourceDisplayName("Address.Fields.ZipPostalCode")] public string ZipPostalCode { get; set; }
        [NopResourceDisplayName("Address.Fields.PhoneNumber")] public string PhoneNumber { get; set; }
        [NopResourceDisplayName("Address.Fields.FaxNumber")] public string FaxNumber { get; set; }
        public IList<SelectListItem> AvailableCountries { get; set; } = new List<SelectListItem>();
        public IList<SelectListItem> AvailableStates { get; set; } = new List<SelectListItem>();
        public IList<string> Warnings { get; set; } = new List<string>();
    }
}

namespace Nop.Web.Models.Checkout
{
    public record CheckoutShippingMethodModel : BaseNopModel
    {
        public IList<ShippingMethodModel> ShippingMethods { get; set; } = new List<ShippingMethodModel>();
        public IList<string> Warnings { get; set; } = new List<string>();

        public record ShippingMethodModel : BaseNopModel
        {
            public string ShippingRateComputationMethodSystemName { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Fee { get; set; }
            public decimal Rate { get; set; }
            public bool Selected { get; set; }
            public ShippingOption ShippingOption { get; set; }
        }
    }

    /// <summary>
    /// Has no members in this stub, unlike nopCommerce's model, which carries the pickup points and
    /// the pickup-in-store choices.
    /// </summary>
    public record CheckoutPickupPointModel : BaseNopModel
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published when the admin system-warnings page is built; consumers add their warnings.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

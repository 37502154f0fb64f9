// Stand-in for nopCommerce's Nop.Web.Factories shopping-cart model factory (order totals block), plus the
// registration of the Nop.Web stand-in services for the host.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.Web.Factories;
using Nop.Web.Framework.Themes;
using Nop.Web.Models.ShoppingCart;

namespace Nop.Web.Factories
{
    /// <summary>
    /// Declares only the order totals method. nopCommerce's IShoppingCartModelFactory also has
    /// methods for the cart, wish list, mini cart and other cart models.
    /// </summary>
    public interface IShoppingCartModelFactory
    {
        Task<OrderTotalsModel> PrepareOrderTotalsModelAsync(IList<ShoppingCartItem> cart, bool isEditable);
    }

    /// <summary>Order totals of a cart from the totals service, in the working currency, formatted for display.</summary>
    public class ShoppingCartModelFactory(IOrderTotalCalculationService totals, IShoppingCartService carts,
        ICurrencyService currencies, IPriceFormatter formatter, IPaymentService payments, ITaxService taxes,
        IGenericAttributeService attributes, IGiftCardService giftCards, IWorkContext workContext,
        IStoreContext storeContext, ShippingSettings shippingSettings, TaxSettings taxSettings) : IShoppingCartModelFactory
    {
        /// <summary>
        /// Sets no reward points that the order would earn. nopCommerce's factory works these out
        /// when reward points are enabled and set to show how many will be earned.
        /// </summary>
        public async Task<OrderTotalsModel> PrepareOrderTotalsModelAsync(IList<ShoppingCartItem> cart, bool isEditable)
        {
            var model = new OrderTotalsModel { IsEditable = isEditable };
            if (!cart.Any())
                return model;

            var customer = await workContext.GetCurrentCustomerAsync();
            var store = await storeContext.GetCurrentStoreAsync();
            var currency = await workContext.GetWorkingCurrencyAsync();
            var language = await workContext.GetWorkingLanguageAsync();
            Task<decimal> Convert(decimal amount) => currencies.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);

            //sub-total
            var inclTax = await workContext.GetTaxDisplayTypeAsync() == TaxDisplayType.IncludingTax;
            var subTotalInclTax = inclTax && !taxSettings.ForceTaxExclusionFromOrderSubtotal;
            var (subTotalDiscount, _, subTotalWithoutDiscount, _, _) = await totals.GetShoppingCartSubTotalAsync(cart, subTotalInclTax);
            model.SubTotal = await formatter.FormatPriceAsync(await Convert(subTotalWithoutDiscount), true, currency, language.Id, subTotalInclTax);
            if (subTotalDiscount > decimal.Zero)
                model.SubTotalDiscount = await formatter.FormatPriceAsync(-await Convert(subTotalDiscount), true, currency, language.Id, subTotalInclTax);

            //shipping
            model.RequiresShipping = await carts.ShoppingCartRequiresShippingAsync(cart);
            if (model.RequiresShipping)
            {
                decimal? shipping = await totals.GetShoppingCartShippingTotalAsync(cart);
                if (shipping.HasValue)
                {
                    model.Shipping = await formatter.FormatShippingPriceAsync(await Convert(shipping.Value), true);
                    var option = await attributes.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
                    model.SelectedShippingMethod = option?.Name;
                }
            }
            else
                model.HideShippingTotal = shippingSettings.HideShippingTotal;

            //payment method fee
            var paymentMethod = await attributes.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, store.Id);
            var fee = await payments.GetAdditionalHandlingFeeAsync(cart, paymentMethod);
            var (feeWithTax, _) = await taxes.GetPaymentMethodAdditionalFeeAsync(fee, customer);
            if (feeWithTax > decimal.Zero)
                model.PaymentMethodAdditionalFee = await formatter.FormatPaymentMethodAdditionalFeeAsync(await Convert(feeWithTax), true);

            //tax
            if (taxSettings.HideTaxInOrderSummary && inclTax)
                model.DisplayTax = model.DisplayTaxRates = false;
            else
            {
                var (tax, taxRates) = await totals.GetTaxTotalAsync(cart);
                if (tax == decimal.Zero && (taxSettings.HideZeroTax || taxRates == null))
                    model.DisplayTax = model.DisplayTaxRates = false;
                else
                {
                    model.DisplayTaxRates = taxSettings.DisplayTaxRates && taxRates != null && taxRates.Any();
                    model.DisplayTax = !model.DisplayTaxRates;
                    model.Tax = await formatter.FormatPriceAsync(await Convert(tax), true, false);
                    foreach (var (rate, value) in taxRates ?? new SortedDictionary<decimal, decimal>())
                        model.TaxRates.Add(new OrderTotalsModel.TaxRate
                        {
                            Rate = formatter.FormatTaxRate(rate),
                            Value = await formatter.FormatPriceAsync(await Convert(value), true, false)
                        });
                }
            }

            //total
            var (total, totalDiscount, _, appliedGiftCards, redeemedPoints, redeemedPointsAmount) =
                await totals.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
            if (total.HasValue)
                model.OrderTotal = await formatter.FormatPriceAsync(await Convert(total.Value), true, false);
            if (totalDiscount > decimal.Zero)
                model.OrderTotalDiscount = await formatter.FormatPriceAsync(-await Convert(totalDiscount), true, false);
            foreach (var applied in appliedGiftCards ?? new())
            {
                var remaining = await giftCards.GetGiftCardRemainingAmountAsync(applied.GiftCard) - applied.AmountCanBeUsed;
                model.GiftCards.Add(new OrderTotalsModel.GiftCard
                {
                    Id = applied.GiftCard.Id,
                    CouponCode = applied.GiftCard.GiftCardCouponCode,
                    Amount = await formatter.FormatPriceAsync(-await Convert(applied.AmountCanBeUsed), true, false),
                    Remaining = await formatter.FormatPriceAsync(await Convert(remaining), true, false)
                });
            }
            if (redeemedPointsAmount > decimal.Zero)
            {
                model.RedeemedRewardPoints = redeemedPoints;
                model.RedeemedRewardPointsAmount = await formatter.FormatPriceAsync(-await Convert(redeemedPointsAmount), true, false);
            }
            return model;
        }
    }
}

namespace Nop.Web.StandIn
{
    public static class NopWebStandInServiceCollectionExtensions
    {
        /// <summary>Registers the Nop.Web services the plug-in resolves: theme context and shopping-cart model factory.</summary>
        public static IServiceCollection AddNopWebStandIn(this IServiceCollection services)
        {
            // This ThemeContext always reports "Plain" unless its property is set. nopCommerce's
            // ThemeContext uses the store's default theme, or the customer's chosen theme where
            // customers may pick one.
            services.AddSingleton<IThemeContext, ThemeContext>();
            services.AddScoped<IShoppingCartModelFactory, ShoppingCartModelFactory>();
            return services;
        }
    }
}

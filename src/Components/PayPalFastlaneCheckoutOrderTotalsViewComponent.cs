/*
 * Renders the order-totals block for the current customer's shopping cart in the current store,
 * using the theme-resolved "PayPalFastlaneCheckoutOrderTotals" view. For a non-empty cart it first
 * puts PayPal amount data into ViewData, then asks the shopping cart model factory to build the
 * whole totals model in one call. If that call throws, it rebuilds the model section by section:
 * subtotal, shipping, payment fee, tax, order total, gift cards and reward points, with most
 * calculation calls wrapped in their own try/catch so a failure blanks or zeroes only that part.
 * Amounts arrive in the primary store currency and are converted to the working currency before
 * formatting. Trace lines collect in a StringBuilder and are written to the ZENDATRALogger only
 * when debug info is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Tax;
using Nop.Web.Factories;
using Nop.Web.Framework.Components;
using Nop.Web.Models.ShoppingCart;
using System.Text;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Components
{
    /// <summary>
    /// Registers the component under this name, so views invoke it by
    /// "PayPalFastlaneCheckoutOrderTotals" rather than by the class name.
    /// </summary>
    [ViewComponent(Name = "PayPalFastlaneCheckoutOrderTotals")]
    public class PayPalFastlaneCheckoutOrderTotalsViewComponent : NopViewComponent
    {
        #region Fields

        private readonly IShoppingCartModelFactory _shoppingCartModelFactory;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly ICurrencyService _currencyService;
        private readonly IPaymentService _paymentService;
        private readonly ITaxService _taxService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IGiftCardService _giftCardService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;
        private readonly Nop.Core.Domain.Shipping.ShippingSettings _shippingSettings;
        private readonly TaxSettings _taxSettings;
        private readonly RewardPointsSettings _rewardPointsSettings;
        private readonly PayPalFastlaneCheckoutSettings _paypalSettings;
        private readonly IPayPalService _paypalService;
        private readonly ILogger _logger;
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Read once in the constructor from the plugin settings. Every debug write in this class
        /// checks this copy, not the settings object.
        /// </summary>
        private bool _logDebugInfo;

        #endregion

        #region Ctor

        /// <summary>
        /// All dependencies come from the container. The constructor reads showDebugInfo, so the
        /// settings instance must not be null when the component is created.
        /// </summary>
        public PayPalFastlaneCheckoutOrderTotalsViewComponent(
            IShoppingCartModelFactory shoppingCartModelFactory,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            ICurrencyService currencyService,
            IPaymentService paymentService,
            ITaxService taxService,
            IGenericAttributeService genericAttributeService,
            IGiftCardService giftCardService,
            IPriceFormatter priceFormatter,
            IStoreContext storeContext,
            IWorkContext workContext,
            Nop.Core.Domain.Shipping.ShippingSettings shippingSettings,
            TaxSettings taxSettings,
            RewardPointsSettings rewardPointsSettings,
            PayPalFastlaneCheckoutSettings payPalFastlaneCheckoutSettings,
            IPayPalService paypalService,
            ILogger logger, ZENDATRALogger zendatraLogger)
        {
            _paypalService = paypalService;
            _shoppingCartModelFactory = shoppingCartModelFactory;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _currencyService = currencyService;
            _paymentService = paymentService;
            _taxService = taxService;
            _genericAttributeService = genericAttributeService;
            _giftCardService = giftCardService;
            _priceFormatter = priceFormatter;
            _storeContext = storeContext;
            _workContext = workContext;
            _shippingSettings = shippingSettings;
            _taxSettings = taxSettings;
            _rewardPointsSettings = rewardPointsSettings;
            _paypalSettings = payPalFastlaneCheckoutSettings;
            _logger = logger;
            // _paypalSettings must be assigned before this line, because the flag is read through
            // that field.
            _logDebugInfo = _paypalSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Two paths build the model. The factory path returns early on success. The fallback path
        /// continues below and fills each section of a fresh model by hand. Both paths return the
        /// same theme-resolved view.
        /// </summary>
        public async Task<IViewComponentResult> InvokeAsync()
        {
            // Trace lines are appended whether or not debugging is on. The buffer is sent to the
            // ZENDATRALogger only at the two exits guarded by _logDebugInfo.
            StringBuilder strBuilder = new StringBuilder();
            if (_logDebugInfo)
                strBuilder.AppendLine("PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync");
            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var currency = await _workContext.GetWorkingCurrencyAsync();
            var language = await _workContext.GetWorkingLanguageAsync();
            // Only items of type ShoppingCart for this store are loaded. Wishlist items and other
            // stores' carts do not affect the totals.
            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            var model = new OrderTotalsModel { IsEditable = true };

            // If cart is empty -> return default without running calculations
            if (!cart.Any())
            {
                // An empty cart skips PreparePayPalAmountViewDataAsync as well, so the PayPal
                // ViewData keys are never set for it.
                return View(await ResolveViewPathHelper.GetThemesPathAsync("PayPalFastlaneCheckoutOrderTotals"), model);
            }

            // This runs before the factory call and computes its own cart total. The PayPal
            // ViewData is therefore present even when the factory throws and the fallback path
            // runs.
            await PreparePayPalAmountViewDataAsync(cart);
            try
            {
                // The true argument marks the totals as editable, matching the IsEditable flag on
                // the default model.
                model = await _shoppingCartModelFactory.PrepareOrderTotalsModelAsync(cart, true);

                // This line is appended unconditionally. It only reaches the log when debugging is
                // enabled.
                strBuilder.AppendLine("PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/PrepareOrderTotalsModelAsync/End!");
                if (_logDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync(strBuilder.ToString());
                }
                return View(await ResolveViewPathHelper.GetThemesPathAsync("PayPalFastlaneCheckoutOrderTotals"), model);
            }
            catch (Exception exc)
            {
                strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/Error-> Message: {exc.Message}");
                // Errors go to the standard ILogger with the customer attached, regardless of the
                // debug flag. The fallback path then starts from a fresh model, so nothing
                // half-filled by the factory survives.
                await _logger.ErrorAsync("PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync", exc, customer);
                // When an exception occurred -> calculate the totals step by step
                model = new OrderTotalsModel { IsEditable = true };
            }

            // The customer's tax display type decides whether amounts are shown including tax. The
            // tax section below also uses it.
            bool valueAsEnteredIncludingTax = await _workContext.GetTaxDisplayTypeAsync() == TaxDisplayType.IncludingTax;
            strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/incl. Tax::  {valueAsEnteredIncludingTax}");

            decimal orderSubTotalDiscountAmount = decimal.Zero;
            decimal subTotalWithoutDiscountBase = decimal.Zero;
            // The subtotal includes tax only when display is tax-inclusive and the store does not
            // force exclusion. For example, with IncludingTax display and
            // ForceTaxExclusionFromOrderSubtotal set to true, includeTax is false.
            bool includeTax = valueAsEnteredIncludingTax && !_taxSettings.ForceTaxExclusionFromOrderSubtotal;

            #region Sub total
            try
            {
                (orderSubTotalDiscountAmount, _, subTotalWithoutDiscountBase, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart, includeTax);
            }
            catch (Exception exc)
            {
                // On failure both values reset to zero. The subtotal is then still formatted and
                // shown as a zero price rather than left empty.
                orderSubTotalDiscountAmount = decimal.Zero;
                subTotalWithoutDiscountBase = decimal.Zero;
                await _logger.ErrorAsync("PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/GetShoppingCartSubTotalAsync", exc, customer);
                strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/GetShoppingCartSubTotalAsync()->  {exc.Message}");
            }

            decimal subTotalWithoutDiscountInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(subTotalWithoutDiscountBase, currency);
            // The includeTax flag is passed as the price-includes-tax argument, so the formatter
            // can mark the subtotal as including or excluding tax consistently with how it was
            // calculated.
            model.SubTotal = await _priceFormatter.FormatPriceAsync(subTotalWithoutDiscountInCustomerCurrency, true, currency, language.Id, includeTax);
            strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/subTotalWithoutDiscountBase: {subTotalWithoutDiscountBase}");
            // A discount line appears only when the discount is positive. It is negated so it
            // displays as a deduction: a 5.00 discount is shown as -5.00.
            if (orderSubTotalDiscountAmount > decimal.Zero)
            {
                decimal orderSubTotalDiscountInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderSubTotalDiscountAmount, currency);
                model.SubTotalDiscount = await _priceFormatter.FormatPriceAsync(-orderSubTotalDiscountInCustomerCurrency, true, currency, language.Id, includeTax);
            }
            #endregion

            #region Shipping
            // When the cart needs no shipping, the shipping fields stay empty and only
            // HideShippingTotal is copied from the shipping settings.
            model.RequiresShipping = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart);

            if (model.RequiresShipping)
            {
                // A null value means no shipping total is available, either because the service
                // returned none or because the call threw. In that case model.Shipping and the
                // selected method stay unset.
                decimal? shoppingCartShippingBase = null;
                try
                {
                    shoppingCartShippingBase = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart);
                }
                catch (Exception exc)
                {
                    // This failure is recorded only in the trace buffer, not in the ILogger, so it
                    // is invisible unless debugging is on.
                    shoppingCartShippingBase = null;
                    strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/GetShoppingCartShippingTotalAsync()->  {exc.Message}");
                }

                strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/shoppingCartShippingBase: {shoppingCartShippingBase}");
                if (shoppingCartShippingBase.HasValue)
                {
                    decimal shoppingCartShippingInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shoppingCartShippingBase.Value, currency);
                    model.Shipping = await _priceFormatter.FormatShippingPriceAsync(shoppingCartShippingInCustomerCurrency, true);

                    // The chosen shipping option is stored per customer and per store as a generic
                    // attribute. Its name is shown only when a shipping total exists and an option
                    // was saved.
                    var shippingOption = await _genericAttributeService
                        .GetAttributeAsync<Nop.Core.Domain.Shipping.ShippingOption>(
                            customer,
                            NopCustomerDefaults.SelectedShippingOptionAttribute,
                            store.Id);

                    if (shippingOption is not null)
                        model.SelectedShippingMethod = shippingOption.Name;
                }
            }
            else
            {
                model.HideShippingTotal = _shippingSettings.HideShippingTotal;
            }
            #endregion

            #region Payment method fee
            // The selected payment method's system name is read from the customer's per-store
            // attributes. That name determines which handling fee is looked up.
            string paymentMethodSystemName = await _genericAttributeService.GetAttributeAsync<string>(
                    customer,
                    NopCustomerDefaults.SelectedPaymentMethodAttribute,
                    store.Id);
            // The tax service call below overwrites this initial value. The value used is the fee
            // with tax, converted back from the raw fee.
            decimal paymentMethodAdditionalFeeWithTaxBase = decimal.Zero;
            decimal paymentMethodAdditionalFee;
            try
            {
                paymentMethodAdditionalFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, paymentMethodSystemName);
            }
            catch (Exception exc)
            {
                // A failed fee lookup is treated as no fee. The zero is still passed through the
                // tax service below.
                paymentMethodAdditionalFee = decimal.Zero;
                await _logger.ErrorAsync("PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/GetAdditionalHandlingFeeAsync", exc, customer);
            }
            (paymentMethodAdditionalFeeWithTaxBase, _) = await _taxService
                    .GetPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFee, customer);
            strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/paymentMethodAdditionalFeeWithTaxBase: {paymentMethodAdditionalFeeWithTaxBase}");
            // Only a positive fee produces a fee line. A zero or negative result leaves
            // PaymentMethodAdditionalFee unset.
            if (paymentMethodAdditionalFeeWithTaxBase > decimal.Zero)
            {
                decimal paymentMethodAdditionalFeeWithTaxInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(paymentMethodAdditionalFeeWithTaxBase, currency);
                model.PaymentMethodAdditionalFee = await _priceFormatter
                    .FormatPaymentMethodAdditionalFeeAsync(paymentMethodAdditionalFeeWithTaxInCustomerCurrency, true);
            }
            #endregion

            #region Tax

            // Both flags default to shown. Each branch below may turn them off, and they are
            // copied to the model after the branches.
            bool displayTax = true;
            bool displayTaxRates = true;
            // Hiding tax in the summary applies only when prices are displayed including tax. In
            // that case GetTaxTotalAsync is never called and no tax or rate lines are built.
            if (_taxSettings.HideTaxInOrderSummary && valueAsEnteredIncludingTax)
            {
                displayTax = false;
                displayTaxRates = false;
            }
            else
            {
                SortedDictionary<decimal, decimal>? taxRates = null;
                decimal shoppingCartTaxBase = decimal.Zero;
                try
                {
                    (shoppingCartTaxBase, taxRates) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);
                }
                catch (Exception exc)
                {
                    // A failed tax calculation resets the amount to zero and the rates to null.
                    // The check below then hides the tax lines.
                    shoppingCartTaxBase = decimal.Zero;
                    taxRates = null;
                    await _logger.ErrorAsync("PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/GetTaxTotalAsync", exc, customer);
                }
                strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/shoppingCartTaxBase: {shoppingCartTaxBase}");
                decimal taxInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shoppingCartTaxBase, currency);
                // Tax is hidden when it is zero and either zero tax is configured as hidden or
                // there are no rates, as after a failure. For example, tax 0 with HideZeroTax
                // false and non-null rates still shows a zero tax line.
                if (shoppingCartTaxBase == decimal.Zero && (_taxSettings.HideZeroTax || taxRates == null))
                {
                    displayTax = false;
                    displayTaxRates = false;
                }
                else
                {
                    // The per-rate breakdown and the single tax line are exclusive in this branch.
                    // With DisplayTaxRates on and a rate entry such as 19 → 3.80, the rates are
                    // listed and the single tax line is hidden. With no rates, the single line is
                    // shown.
                    displayTaxRates = _taxSettings.DisplayTaxRates && taxRates != null && taxRates.Any();
                    displayTax = !displayTaxRates;

                    // model.Tax is filled even when displayTax ends up false. The view decides
                    // from DisplayTax whether to render it.
                    model.Tax = await _priceFormatter.FormatPriceAsync(taxInCustomerCurrency, true, false);

                    if (taxRates != null)
                    {
                        // SortedDictionary yields the rates in ascending order of rate. Each
                        // entry's amount is converted to the working currency before formatting.
                        foreach (var item in taxRates)
                        {
                            var taxRateModel = new OrderTotalsModel.TaxRate()
                            {
                                Rate = _priceFormatter.FormatTaxRate(item.Key)
                            };
                            decimal taxRateValueInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(item.Value, currency);
                            taxRateModel.Value = await _priceFormatter.FormatPriceAsync(taxRateValueInCustomerCurrency, true, false);
                            model.TaxRates.Add(taxRateModel);
                        }
                    }
                }
            }
            model.DisplayTaxRates = displayTaxRates;
            model.DisplayTax = displayTax;
            #endregion

            #region Order total

            // These defaults remain when GetShoppingCartTotalAsync throws. The tuple is assigned
            // only after the awaited call returns, so on failure there is no discount, no gift
            // cards and no reward points.
            decimal orderTotalDiscountAmountBase = decimal.Zero;
            List<AppliedGiftCard> appliedGiftCards = null;
            int redeemedRewardPoints = 0;
            decimal redeemedRewardPointsAmountBase = decimal.Zero;
            decimal? shoppingCartTotal = null;
            try
            {
                (shoppingCartTotal, orderTotalDiscountAmountBase, _, appliedGiftCards, redeemedRewardPoints, redeemedRewardPointsAmountBase) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
            }
            catch (Exception exc)
            {
                // A null total leaves OrderTotal unset and also disables the reward-points-to-earn
                // block below, which requires a value.
                shoppingCartTotal = null;
                await _logger.ErrorAsync("PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/GetShoppingCartTotalAsync", exc, customer);
            }
            strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/resultTemp: {shoppingCartTotal}");
            strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/orderTotalDiscountAmountBase: {orderTotalDiscountAmountBase}");
            strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/redeemedRewardPoints: {redeemedRewardPoints}");
            strBuilder.AppendLine($"PayPalFastlaneCheckout /Components/PayPalFastlaneCheckoutOrderTotalsViewComponent/InvokeAsync/redeemedRewardPointsAmountBase: {redeemedRewardPointsAmountBase}");

            if (shoppingCartTotal.HasValue)
            {
                decimal orderTotalInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(shoppingCartTotal.Value, currency);
                model.OrderTotal = await _priceFormatter.FormatPriceAsync(orderTotalInCustomerCurrency, true, false);
            }

            // As with the subtotal discount, only a positive order-level discount is shown,
            // negated as a deduction.
            if (orderTotalDiscountAmountBase > decimal.Zero)
            {
                decimal orderTotalDiscountInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotalDiscountAmountBase, currency);
                model.OrderTotalDiscount = await _priceFormatter.FormatPriceAsync(-orderTotalDiscountInCustomerCurrency, true, false);
            }

            // Each applied gift card produces a model entry. It shows the amount used on this
            // order as a negative value and the balance that would remain afterwards.
            if (appliedGiftCards != null && appliedGiftCards.Any())
            {
                foreach (var appliedGiftCard in appliedGiftCards)
                {
                    var gcModel = new OrderTotalsModel.GiftCard()
                    {
                        Id = appliedGiftCard.GiftCard.Id,
                        CouponCode = appliedGiftCard.GiftCard.GiftCardCouponCode,
                    };
                    decimal amountCanBeUsedInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(appliedGiftCard.AmountCanBeUsed, currency);
                    gcModel.Amount = await _priceFormatter.FormatPriceAsync(-amountCanBeUsedInCustomerCurrency, true, false);
                    // The remaining balance is the card's current remaining amount minus what this
                    // order would use. For example, 50.00 remaining and 20.00 usable shows 30.00.
                    // This call is not wrapped in a try/catch.
                    decimal remainingAmountForGiftCardInPrimaryStoreCurrency = await _giftCardService.GetGiftCardRemainingAmountAsync(appliedGiftCard.GiftCard) - appliedGiftCard.AmountCanBeUsed;
                    decimal remainingAmountForGiftCardInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(remainingAmountForGiftCardInPrimaryStoreCurrency, currency);
                    gcModel.Remaining = await _priceFormatter.FormatPriceAsync(remainingAmountForGiftCardInCustomerCurrency, true, false);

                    model.GiftCards.Add(gcModel);
                }
            }
            // The point count and the negated money amount are set together, only when the
            // redeemed amount is positive.
            if (redeemedRewardPointsAmountBase > decimal.Zero)
            {
                decimal redeemedRewardPointsAmountInCustomerCurrency = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(redeemedRewardPointsAmountBase, currency);
                model.RedeemedRewardPoints = redeemedRewardPoints;
                model.RedeemedRewardPointsAmount = await _priceFormatter.FormatPriceAsync(-redeemedRewardPointsAmountInCustomerCurrency, true, false);
            }

            //reward points to be earned
            if (_rewardPointsSettings.Enabled && _rewardPointsSettings.DisplayHowMuchWillBeEarned && shoppingCartTotal.HasValue)
            {
                //get shipping total
                decimal? shippingAmountTaxInclBase = null;
                try
                {
                    // The shipping total here is requested including tax, as the true argument
                    // asks. A cart that needs no shipping contributes zero.
                    shippingAmountTaxInclBase = model.RequiresShipping
                    ? (await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, true)).shippingTotal
                    : decimal.Zero;
                }
                catch (Exception exc)
                {
                    // A failed shipping lookup becomes null. The null-coalescing below then treats
                    // it as zero shipping when working out the reward-point base.
                    shippingAmountTaxInclBase = null;
                }

                //order total to earn reward points from
                var totalForRewardPoints = _orderTotalCalculationService
                    .CalculateApplicableOrderTotalForRewardPoints(shippingAmountTaxInclBase ?? decimal.Zero, shoppingCartTotal.Value);

                // Points to earn are calculated only when the applicable total is positive.
                // Otherwise WillEarnRewardPoints keeps its default.
                if (totalForRewardPoints > decimal.Zero)
                    model.WillEarnRewardPoints = await _orderTotalCalculationService.CalculateRewardPointsAsync(customer, totalForRewardPoints);
            }
            #endregion

            // The trace buffer for the fallback path is written here, once, after all sections
            // have run.
            if (_logDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(strBuilder.ToString());
            }
            return View(await ResolveViewPathHelper.GetThemesPathAsync("PayPalFastlaneCheckoutOrderTotals"), model);
        }

        /// <summary>
        /// Helper that forwards a message to the ZENDATRALogger only when debugging is enabled. In
        /// this class it is called only from PreparePayPalAmountViewDataAsync.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (_logDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Calculates the full cart total, including the payment method fee, and lets the PayPal
        /// service turn it into an amount string and a currency code for the view. It does not
        /// change the totals model.
        /// </summary>
        private async Task PreparePayPalAmountViewDataAsync(IList<ShoppingCartItem> cart)
        {
            // Without a configured client ID no PayPal data is prepared, and the ViewData keys
            // stay absent.
            if (string.IsNullOrWhiteSpace(_paypalSettings.ClientId))
                return;

            try
            {
                (decimal? shoppingCartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: true);
                // A null total means no amount can be offered to PayPal, so all three ViewData
                // keys are left unset.
                if (shoppingCartTotal.HasValue)
                {
                    (string payAmountValue, string payAmountCurrency) = await _paypalService.GetPayPalAmountAsync(shoppingCartTotal.Value);

                    // The view reads these keys by name. They are set only together, after a
                    // successful amount lookup.
                    ViewData["PayAmountValue"] = payAmountValue;
                    ViewData["PayAmountCurrency"] = payAmountCurrency;
                    // Pay Later messaging is shown only when Pay Later is enabled and its messages
                    // are switched on. Either setting alone is not enough.
                    ViewData["ShowPayLater"] = _paypalSettings.EnablePayLater && _paypalSettings.ShowPayLaterMessages;
                }
            }
            catch (Exception exc)
            {
                // Failures here are recorded only when debugging is on and do not stop the
                // component. The totals still render, just without the PayPal ViewData.
                await LogMessageAsync("Error during GetShoppingCartTotalAsync: " + exc.Message);
            }
        }
        #endregion
    }
}

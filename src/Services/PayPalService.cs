/*
 * Builds PayPal order-creation requests from a nopCommerce shopping cart and sends them through
 * the plugin's API client, either as a card payment with a single-use token or as a PayPal, Pay
 * Later or Venmo wallet payment. Both entry points load the settings for the store, pick the
 * primary or the working currency depending on the multi-currency setting, and convert the total
 * with ConvertAmountAsync. They then call PrepareOrderPurchaseUnitAsync, which gets line items
 * from PrepareOrderItemsAsync and an amount breakdown from PrepareAmountAsync. The breakdown is
 * reconciled against the order total through a derived discount or an added adjustment item. Debug
 * logging depends on a flag read once from the injected settings when the service is built.
 */
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

/// <summary>
/// PayPal service
/// </summary>
public class PayPalService : IPayPalService
{
    #region Fields

    private readonly CurrencySettings _currencySettings;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly ISettingService _settingService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IAddressService _addressService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly ShoppingCartSettings _shoppingCartSettings;

    private readonly PayPalFastlaneApiClient _apiClient;
    /// <summary>
    /// Settings injected at construction; they supply the debug flag and drive
    /// GetPayPalAmountAsync, while the two order-creation methods reload the settings for the
    /// request's store instead.
    /// </summary>
    private readonly PayPalFastlaneCheckoutSettings _paypalPaymentSettings;

    private readonly IProductService _productService;
    private readonly ITaxService _taxService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
    private readonly IGenericAttributeService _genericAttributeService;

    private readonly IPaymentService _paymentService;
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Captured once in the constructor, so a change to the debug setting after this instance is
    /// created is not seen by it.
    /// </summary>
    private bool _showDebugInfo;
    /// <summary>
    /// LogDebugAsync and the item-preparation catch block check this logger for null before they
    /// use it.
    /// </summary>
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public PayPalService(
        CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IPriceCalculationService priceCalculationService,
        ISettingService settingService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        IAddressService addressService,
        IShoppingCartService shoppingCartService,
        IStoreService storeService,
        IWorkContext workContext,
        ShoppingCartSettings shoppingCartSettings,
        PayPalFastlaneApiClient apiClient,
        PayPalFastlaneCheckoutSettings paypalPaymentSettings,
        IProductService productService,
        ITaxService taxService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
        IGenericAttributeService genericAttributeService,
        IPaymentService paymentService,
        ILocalizationService localizationService,
        ZENDATRALogger zendatraLogger)
    {
        _localizationService = localizationService;
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _customerService = customerService;
        _priceCalculationService = priceCalculationService;
        _settingService = settingService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _addressService = addressService;
        _shoppingCartService = shoppingCartService;
        _storeService = storeService;
        _workContext = workContext;
        _shoppingCartSettings = shoppingCartSettings;

        _apiClient = apiClient;
        _paypalPaymentSettings = paypalPaymentSettings;

        _productService = productService;
        _taxService = taxService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _checkoutAttributeParser = checkoutAttributeParser;
        _genericAttributeService = genericAttributeService;

        _paymentService = paymentService;
        _showDebugInfo = _paypalPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods
    /// <summary>
    /// Writes only when the debug flag is on and a logger is present; otherwise the call does
    /// nothing, so callers can log freely.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo)
        {
            if (_zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }
    }


    /// <summary>
    /// Shifts the current UTC time forward by length units of the given period, treating a week as
    /// seven days; for example two Weeks adds 14 days, and a period not listed returns the current
    /// time unchanged.
    /// </summary>
    protected string GetStartDate(RecurringProductCyclePeriod period, int length)
    {
        DateTime startDate = DateTime.UtcNow;
        switch (period)
        {
            case RecurringProductCyclePeriod.Days:
                startDate = startDate.AddDays(length);
                break;
            case RecurringProductCyclePeriod.Weeks:
                startDate = startDate.AddDays(7 * length);
                break;
            case RecurringProductCyclePeriod.Months:
                startDate = startDate.AddMonths(length);
                break;
            case RecurringProductCyclePeriod.Years:
                startDate = startDate.AddYears(length);
                break;
        }
        // In this custom format the T and Z are not format specifiers and are copied into the text
        // as they stand.
        return startDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
    }

    /// <summary>
    /// Prepare money and return MoneyAmount object
    /// </summary>
    /// <param name="value">Amount</param>
    /// <param name="currencyCode">Currency code</param>
    /// <returns>MoneyAmount object</returns>
    public static MoneyAmount PrepareMoney(decimal value, string currencyCode)
    {
        // Currency codes are upper-cased before the lookup, so the match ignores case, and a null
        // code is treated as empty; the invariant culture keeps the decimal separator a period
        // whatever the server culture.
        var format = PayPalFastlaneDefaults.CurrenciesWithoutDecimals.Contains((currencyCode ?? string.Empty).ToUpperInvariant()) ? PayPalFastlaneDefaults.AmountFormatInteger : PayPalFastlaneDefaults.AmountFormatTwoDecimals;

        // Callers later parse this Value string back with ParseMoneyValue, so any rounding the
        // chosen format applies carries into every sum built from it.
        return new MoneyAmount
        {
            CurrencyCode = currencyCode,
            Value = value.ToString(format, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Parse the value of a MoneyAmount object
    /// </summary>
    /// <param name="amount">MoneyAmount object</param>
    /// <returns>Amount</returns>
    private static decimal ParseMoneyValue(MoneyAmount amount)
    {
        // A null amount or an unparseable value yields zero, which lets optional parts such as a
        // null handling or discount add nothing to a sum.
        return decimal.TryParse(amount?.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : decimal.Zero;
    }

    /// <summary>
    /// Convert amount from primary to the passed currency without rounding
    /// </summary>
    /// <param name="amountInPrimaryCurrency">Amount in the store's primary currency</param>
    /// <param name="currency">Currency</param>
    /// <param name="supportMultiCurrency">true if multiple currencies are supported by PayPal plugin; otherwise, false.</param>
    /// <returns>Converted value</returns>
    private async Task<decimal> ConvertAmountWithoutRoundingSupportAsync(decimal amountInPrimaryCurrency, Currency currency, bool supportMultiCurrency)
    {
        // Conversion is skipped when multi-currency is off or no currency is given, and unlike
        // ConvertAmountAsync no rounding is applied here.
        if (!supportMultiCurrency || currency is null)
            return amountInPrimaryCurrency;

        return await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amountInPrimaryCurrency, currency);
    }

    /// <summary>
    /// Prepare the amount
    /// </summary>
    /// <param name="cart"></param>
    /// <param name="customer"></param>
    /// <param name="currency"></param>
    /// <param name="supportMultiCurrency"></param>
    /// <param name="orderTotalInPayPalCurrency"></param>
    /// <param name="items"></param>
    /// <returns>Amount</returns>
    private async Task<Amount> PrepareAmountAsync(IList<ShoppingCartItem> cart, Customer customer,
        Currency currency, bool supportMultiCurrency, decimal orderTotalInPayPalCurrency, List<Item> items)
    {
        // The currency is dereferenced without a check, so callers must pass a loaded currency.
        var currencyCode = currency.CurrencyCode;

        //clear PayPal items values to avoid paradoxes
        items.RemoveAll(item =>
            PayPalFastlaneDefaults.AdjustmentItemName.Equals(item.Name)
            && PayPalFastlaneDefaults.AdjustmentItemDescription.Equals(item.Description));

        // The order total arrives already converted, so it is only formatted here.
        var orderTotal = PrepareMoney(orderTotalInPayPalCurrency, currencyCode);

        //shipping
        var (shoppingCartShippingTotal, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalAsync(cart, false);
        // The false argument asks for shipping without tax, because tax is reported separately; a
        // null shipping total counts as zero.
        var shippingTotalInPayPalCurrency = await ConvertAmountWithoutRoundingSupportAsync(shoppingCartShippingTotal ?? decimal.Zero, currency, supportMultiCurrency);
        var shipping = PrepareMoney(shippingTotalInPayPalCurrency, currencyCode);

        //tax
        var (tax, _) = await _orderTotalCalculationService.GetTaxTotalAsync(cart);
        var taxInPayPalCurrency = await ConvertAmountWithoutRoundingSupportAsync(tax, currency, supportMultiCurrency);
        var taxTotal = PrepareMoney(taxInPayPalCurrency, currencyCode);

        //handling fee
        var handlingFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);
        // The handling fee is also taken without tax before conversion, for the same reason.
        var (handlingFeeExclTax, _) = await _taxService.GetPaymentMethodAdditionalFeeAsync(handlingFee, false, customer);
        var handlingFeeInPayPalCurrency = await ConvertAmountWithoutRoundingSupportAsync(handlingFeeExclTax, currency, supportMultiCurrency);
        var handling = PrepareMoney(handlingFeeInPayPalCurrency, currencyCode);
        // A zero or negative handling fee becomes null, so the breakdown leaves it out.
        if (ParseMoneyValue(handling) <= decimal.Zero)
        {
            handling = null;
        }

        //discount
        var itemsTotalInPayPalCurrency = items.Sum(item => ParseMoneyValue(item.UnitAmount) * (int.TryParse(item.Quantity, out var quantity) ? quantity : 1));
        // The discount is whatever the parts exceed the total by; for example items 100.00, tax
        // 8.00, shipping 5.00, no handling and a total of 103.00 give a discount of 10.00.
        var discountTotal = itemsTotalInPayPalCurrency + ParseMoneyValue(taxTotal) + ParseMoneyValue(shipping) + ParseMoneyValue(handling) - ParseMoneyValue(orderTotal);
        var roundingOffset = 0m;
        // A negative result means the parts fall short of the total; for example parts summing to
        // 113.00 against a total of 113.02 give -0.02, so the offset becomes 0.02, the item total
        // rises by it and the discount is set to zero.
        if (discountTotal < decimal.Zero)
        {
            roundingOffset = -discountTotal;
            itemsTotalInPayPalCurrency += roundingOffset;
            discountTotal = 0m;
        }

        if (roundingOffset > decimal.Zero)
        {
            var roundingFix = PrepareMoney(roundingOffset, currencyCode);
            // The adjustment item is added only when the offset is still positive after
            // formatting, so the item list matches the raised item total.
            if (ParseMoneyValue(roundingFix) > decimal.Zero)
            {
                items.Add(new Item
                {
                    Name = PayPalFastlaneDefaults.AdjustmentItemName,
                    Description = PayPalFastlaneDefaults.AdjustmentItemDescription,
                    Quantity = "1",
                    UnitAmount = roundingFix
                });
            }
        }

        var discount = PrepareMoney(discountTotal, currencyCode);
        // A discount that is zero after formatting is dropped from the breakdown.
        if (ParseMoneyValue(discount) <= decimal.Zero)
        {
            discount = null;
        }

        await LogDebugAsync(
            $"Amount => orderTotal: {orderTotal.Value} itemsTotal: {itemsTotalInPayPalCurrency.ToString("0.00", CultureInfo.InvariantCulture)} tax: {taxTotal.Value} shipping: {shipping.Value}, handling: {handling?.Value ?? "null"}, discount: {discount?.Value ?? "null"}, roundingOffset: {roundingOffset.ToString("0.00", CultureInfo.InvariantCulture)} items.Count: {items.Count} currency: {currencyCode}");

        // The top-level value is the formatted order total, and the item total is formatted again
        // here because it may include the rounding offset.
        return new Amount
        {
            CurrencyCode = currencyCode,
            Value = orderTotal.Value,
            Breakdown = new AmountBreakdown
            {
                ItemTotal = PrepareMoney(itemsTotalInPayPalCurrency, currencyCode),
                TaxTotal = taxTotal,
                Shipping = shipping,
                Handling = handling,
                Discount = discount
            }
        };
    }
    #endregion

    #region Checkout Fastlane

    /// <summary>
    /// Creates and returns paypal Order id
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <param name="paymentToken">PaymentToken</param>
    /// <returns></returns>
    public async Task<FastlaneOrderResponse> CreatePaymentAsync(ProcessPaymentRequest processPaymentRequest, string paymentToken)
    {
        // A missing customer or store stops the payment with a plain exception before any PayPal
        // call.
        var customer = await _customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId) ?? throw new Exception("Customer cannot be loaded");

        var store = await _storeService.GetStoreByIdAsync(processPaymentRequest.StoreId) ?? throw new Exception("Store cannot be loaded");

        // The primary store currency is the default; the working currency replaces it only when
        // the store's settings enable multi-currency.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        var shoppingCart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        // An empty cart throws here, so items and breakdown are never built for nothing.
        if (!shoppingCart.Any())
        {
            throw new Exception("Cart is empty");
        }

        // These settings are loaded for the request's store, which may differ from the injected
        // settings.
        var paypalPaymentSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(processPaymentRequest.StoreId);
        if (paypalPaymentSettings.SupportMultiCurrency)
        {
            currency = await _workContext.GetWorkingCurrencyAsync();
        }

        try
        {
            //get amount to pay with PayPal
            var (convertedAmount, convertedCurrency) = await ConvertAmountAsync(processPaymentRequest.OrderTotal,
                paypalPaymentSettings.SupportMultiCurrency, currency.CurrencyCode);

            // The shipping address comes only from the customer's saved shipping address id; with
            // none, PayPal is told there is no shipping.
            Address shippingAddress = null;
            if (customer.ShippingAddressId.HasValue)
            {
                shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.Value);
            }

            // The order GUID is used as the reference id here and as the custom id just below, so
            // the PayPal order can be matched to the store order.
            var purchaseUnit = await PrepareOrderPurchaseUnitAsync(shoppingCart, customer, processPaymentRequest.StoreId,
                convertedCurrency, paypalPaymentSettings.SupportMultiCurrency, convertedAmount,
                processPaymentRequest.OrderGuid.ToString());

            purchaseUnit.CustomId = processPaymentRequest.OrderGuid.ToString();
            purchaseUnit.Shipping = await PrepareAdressAsync(shippingAddress);

            // Any transaction mode other than Authorize gives a capture intent.
            var orderRequest = new FastlaneOrderRequest
            {
                Intent = paypalPaymentSettings.TransactMode == TransactMode.Authorize ? FastlaneOrderIntent.Authorize : FastlaneOrderIntent.Capture,
                PurchaseUnits = new List<PurchaseUnit> { purchaseUnit },
                PaymentSource = new PaymentSource
                {
                    Card = new CardPaymentSource
                    {
                        SingleUseToken = paymentToken
                    }
                },
                ApplicationContext = new ApplicationContext
                {
                    BrandName = store.Name,
                    ShippingPreference = shippingAddress != null ? FastlaneShippingPreference.SetProvidedAddress : FastlaneShippingPreference.NoShipping
                }
            };

            if (_showDebugInfo)
            {
                // Nulls are left out so the logged JSON shows only the fields that were set.
                var orderRequestJson = JsonConvert.SerializeObject(orderRequest, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });
                await LogDebugAsync($"FN: PayPal CreateOrderAsync JSON => {orderRequestJson}");
            }
            var paypalOrderResponse = await _apiClient.CreateOrderAsync(orderRequest);

            // This NopException is thrown inside the try, so the general catch below logs it and
            // rethrows it unchanged.
            if (string.IsNullOrEmpty(paypalOrderResponse.Id))
            {
                if (_showDebugInfo)
                    await _zendatraLogger.LogMessageAsync($"FN: PayPal CreateOrderAsync Error => Creating Paypal Order failed");
                throw new NopException("Creating Paypal Order failed");
            }
            if (_showDebugInfo)
            {
                await LogDebugAsync($"FN: PayPal CreateOrderAsync => Status {paypalOrderResponse.Status}");
            }
            return paypalOrderResponse;

        }
        catch (PayPalApiException pex)
        {

            if (_showDebugInfo)
            {
                await LogDebugAsync($"FN: PayPal CreateOrderAsync Error => {pex.Message} | Response: {pex.ResponseContent}");
            }
            throw new NopException(pex.Message);
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
            {
                await LogDebugAsync($"FN: PayPal CreateOrderAsync Error => {ex.Message}");
            }
            // The bare throw keeps the original exception and its stack trace.
            throw;
        }
    }




    /// <summary>
    /// Create an order purchase unit from cart
    /// </summary>
    /// <param name="shoppingCart"></param>
    /// <param name="customer"></param>
    /// <param name="storeId">Store id</param>
    /// <param name="convertedCurrency"></param>
    /// <param name="supportMultiCurrency"></param>
    /// <param name="convertedAmount"></param>
    /// <param name="referenceId"></param>
    /// <returns></returns>
    private async Task<PurchaseUnit> PrepareOrderPurchaseUnitAsync(IList<ShoppingCartItem> shoppingCart, Customer customer, int storeId,
        Currency convertedCurrency, bool supportMultiCurrency, decimal convertedAmount, string referenceId)
    {
        // This total-only amount is the fallback whenever no line items can be sent.
        var orderTotalInPayPalCurrency = PrepareMoney(convertedAmount, convertedCurrency.CurrencyCode);

        var amount = new Amount()
        {
            CurrencyCode = orderTotalInPayPalCurrency.CurrencyCode,
            Value = orderTotalInPayPalCurrency.Value
        };
        List<Item> items = null;

        try
        {
            //whether to adjust order with order items
            var orderItems = await PrepareOrderItemsAsync(shoppingCart, customer,storeId, convertedCurrency, supportMultiCurrency);
            // The breakdown and items are used only when at least one item was built; otherwise
            // PayPal receives just the total.
            if (orderItems.Any())
            {
                //prepare updated order components including all items
                amount = await PrepareAmountAsync(shoppingCart, customer, convertedCurrency, supportMultiCurrency, convertedAmount, orderItems);
                items = orderItems;
            }

        }
        catch (Exception ex)
        {
            if (_zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync($"FN: PrepareOrderPurchaseUnitAsync item prep Error => {ex.Message}");
            }

            amount = new Amount()
            {
                CurrencyCode = orderTotalInPayPalCurrency.CurrencyCode,
                Value = orderTotalInPayPalCurrency.Value
            };
            items = null;
        }

        //create order purchase unit request
        //other properties are populated manually in the Create order method
        return new PurchaseUnit
        {
            ReferenceId = referenceId,
            Amount = amount,
            Items = items
        };
    }

    /// <summary>
    /// Prepare details about a shipping address
    /// </summary>
    /// <param name="shippingAddress">Shipping address</param>
    /// <returns></returns>
    private async Task<ShippingDetail> PrepareAdressAsync(Address shippingAddress)
    {
        // With no address the method returns null, which leaves the purchase unit's shipping
        // empty.
        if (shippingAddress is null)
            return null;

        // A missing country or state id is looked up as 0; when no country is found the country
        // code defaults to "us".
        var country = await _countryService.GetCountryByIdAsync(shippingAddress.CountryId ?? 0);
        var state = await _stateProvinceService.GetStateProvinceByIdAsync(shippingAddress.StateProvinceId ?? 0);
        // The state abbreviation is preferred and the state name is used only when the
        // abbreviation is blank.
        var stateCode = state != null
            ? (!string.IsNullOrWhiteSpace(state.Abbreviation) ? state.Abbreviation : state.Name)
            : null;

        return new ShippingDetail
        {
            Name = new ShippingName
            {
                FullName = (shippingAddress.FirstName + " " + shippingAddress.LastName).Trim()
            },
            Address = new ShippingAddress
            {
                AddressLine1 = shippingAddress.Address1,
                AddressLine2 = shippingAddress.Address2,
                AdminArea2 = shippingAddress.City,
                AdminArea1 = stateCode,
                PostalCode = shippingAddress.ZipPostalCode,
                CountryCode = country?.TwoLetterIsoCode ?? "us"
            }
        };
    }

    #endregion

    #region Checkout Fastlane Buttons

    /// <summary>
    /// Creates and returns a PayPal Order object from cart for the PayPal, Pay Later and Venmo buttons
    /// </summary>
    /// <param name="customer">Customer</param>
    /// <param name="store">Current store</param>
    /// <param name="cart">Cart items</param>
    /// <param name="fundingSource">Which PayPal wallet button the buyer clicked (PayPal / Venmo / Pay Later)</param>
    /// <param name="useRewardPoints">Whether to include reward-points usage in the total</param>
    /// <param name="payerEmail">Optional payer email</param>
    /// <returns>Tuple of (order response, PayPal order total value, PayPal order total currency)</returns>
    public async Task<(FastlaneOrderResponse Order, string PayPalOrderTotalValue, string PayPalOrderTotalCurrencyCode)>
        CreateOrderForButtonsAsync(Customer customer, Store store,
            IList<ShoppingCartItem> cart, string fundingSource, bool useRewardPoints, string payerEmail = null)
    {
        // Customer and store must be non-null, and the cart must hold at least one item, before
        // anything is loaded.
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(store);

        if (cart is null || !cart.Any())
            throw new NopException(await _localizationService.GetResourceAsync("Checkout.Cart.RequiresProducts"));

        // The funding source is lower-cased and null becomes empty; a value that matches none of
        // the known sources leaves the payment source null.
        fundingSource = (fundingSource ?? string.Empty).ToLowerInvariant();

        var settings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(store.Id);

        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (settings.SupportMultiCurrency)
        {
            currency = await _workContext.GetWorkingCurrencyAsync();
        }

        // Unlike CreatePaymentAsync, the total is computed here from the cart, including the
        // payment method fee and, if asked, reward points.
        var cartOrderTotalForPaypal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(
            cart, useRewardPoints: useRewardPoints, usePaymentMethodAdditionalFee: true)).shoppingCartTotal;

        // A total that cannot be calculated, or one that is zero or less, stops order creation
        // with a localized message.
        if (!cartOrderTotalForPaypal.HasValue)
            throw new NopException(await _localizationService.GetResourceAsync("Payment.CouldNotLoadOrderTotal"));

        if (cartOrderTotalForPaypal.Value <= decimal.Zero)
            throw new NopException(await _localizationService.GetResourceAsync("Payment.CouldNotLoadOrderTotalIsZero"));

        //get amount in the paypal currency
        var (convertedAmount, convertedCurrency) = await ConvertAmountAsync(
            cartOrderTotalForPaypal.Value, settings.SupportMultiCurrency, currency.CurrencyCode);

        Address shippingAddress = null;
        // A shipping address is sent only when the cart needs shipping and the customer has one
        // saved.
        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart) && customer.ShippingAddressId.HasValue)
        {
            shippingAddress = await _addressService.GetAddressByIdAsync(customer.ShippingAddressId.Value);
        }

        Address billingAddress = null;
        // The billing address supplies the fallback payer email and the payer name.
        if (customer.BillingAddressId.HasValue)
        {
            billingAddress = await _addressService.GetAddressByIdAsync(customer.BillingAddressId.Value);
        }

        try
        {
            // No store order exists yet, so a fresh GUID serves as the reference id and the
            // customer id is sent as the custom id.
            var purchaseUnit = await PrepareOrderPurchaseUnitAsync(cart, customer, store.Id,
                convertedCurrency, settings.SupportMultiCurrency, convertedAmount, Guid.NewGuid().ToString());

            purchaseUnit.CustomId = customer.Id.ToString();
            purchaseUnit.Shipping = await PrepareAdressAsync(shippingAddress);

            var intent = settings.TransactMode == TransactMode.Authorize
                ? FastlaneOrderIntent.Authorize
                : FastlaneOrderIntent.Capture;

            //brand name ends up in PayPal dialog copy; must be <= 127 chars per PayPal spec
            var brandName = CommonHelper.EnsureMaximumLength(store.Name, 127);
            var shippingPreference = shippingAddress != null
                ? FastlaneShippingPreference.SetProvidedAddress
                : FastlaneShippingPreference.NoShipping;

            // The store URL is used as both return and cancel URL, and this context is shared by
            // the Venmo and PayPal sources.
            var experienceContext = new ExperienceContext
            {
                BrandName = brandName,
                ShippingPreference = shippingPreference,
                UserAction = PayPalFastlaneDefaults.PayPalUserActionPayNow,
                PaymentMethodPreference = PayPalFastlaneDefaults.PayPalPaymentMethodPreferenceUnrestricted,
                ReturnUrl = store.Url,
                CancelUrl = store.Url
            };

            //prefer an explicit payer email; fall back to the customer's billing email
            var payerEmailAddress = !string.IsNullOrWhiteSpace(payerEmail) ? payerEmail.Trim() : billingAddress?.Email;
            // A blank or invalid email is dropped rather than sent.
            if (string.IsNullOrWhiteSpace(payerEmailAddress) || !CommonHelper.IsValidEmail(payerEmailAddress))
            {
                payerEmailAddress = null;
            }

            PaymentSource paymentSource = null;
            // Venmo gets its own source with the experience context and email but no payer name.
            if (fundingSource == PayPalFastlaneDefaults.FundingVenmo)
            {
                paymentSource = new PaymentSource
                {
                    Venmo = new VenmoPaymentSource
                    {
                        ExperienceContext = experienceContext,
                        EmailAddress = payerEmailAddress
                    }
                };
            }
            else if (fundingSource == PayPalFastlaneDefaults.FundingPayPal || fundingSource == PayPalFastlaneDefaults.FundingPayLater)
            {
                PayerName payerName = null;
                // A payer name is sent only when both first and last billing names are present.
                if (!string.IsNullOrWhiteSpace(billingAddress?.FirstName) && !string.IsNullOrWhiteSpace(billingAddress?.LastName))
                {
                    payerName = new PayerName
                    {
                        GivenName = billingAddress.FirstName,
                        Surname = billingAddress.LastName
                    };
                }

                paymentSource = new PaymentSource
                {
                    PayPal = new PayPalPaymentSource
                    {
                        ExperienceContext = experienceContext,
                        EmailAddress = payerEmailAddress,
                        Name = payerName
                    }
                };
            }

            var orderRequest = new FastlaneOrderRequest
            {
                Intent = intent,
                PurchaseUnits = new List<PurchaseUnit> { purchaseUnit },
                PaymentSource = paymentSource,
                //application context is only sent when no payment source is provided
                ApplicationContext = paymentSource != null
                    ? null
                    : new ApplicationContext
                    {
                        BrandName = brandName,
                        ShippingPreference = shippingPreference,
                        ReturnUrl = store.Url,
                        CancelUrl = store.Url
                    }
            };

            if (_showDebugInfo)
            {
                var orderRequestJson = JsonConvert.SerializeObject(orderRequest, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });
                await LogDebugAsync($"FN: PayPal CreateOrderForButtonsAsync({fundingSource}) JSON => {orderRequestJson}");
            }

            var response = await _apiClient.CreateOrderAsync(orderRequest);
            // A null response or an empty order id is treated as a failure.
            if (response == null || string.IsNullOrEmpty(response.Id))
            {
                throw new NopException("Creating PayPal order failed");
            }

            if (_showDebugInfo)
            {
                await LogDebugAsync($"FN: PayPal CreateOrderForButtonsAsync({fundingSource}) => OrderId {response.Id}, Status {response.Status}");
            }

            //Return the amount sent to PayPal (converted to the PayPal currency)
            return (response, purchaseUnit.Amount.Value, purchaseUnit.Amount.CurrencyCode);
        }
        catch (PayPalApiException pex)
        {
            if (_showDebugInfo)
            {
                await LogDebugAsync($"FN: PayPal CreateOrderForButtonsAsync({fundingSource}) Error => API: {pex.Message} | Response: {pex.ResponseContent}");
            }
            throw new NopException(pex.Message);
        }
    }

    /// <summary>
    /// Convert store amount to PayPal.
    /// Converts the primary store amount into the customer's selected/PayPal-supported currency
    /// and returns the value formatted as a decimal string (no currency symbol).
    /// </summary>
    /// <param name="amountInPrimaryCurrency">Amount in the store's primary currency</param>
    /// <returns>Value and CurrencyCode</returns>
    public async Task<(string Value, string CurrencyCode)> GetPayPalAmountAsync(decimal amountInPrimaryCurrency)
    {
        // Uses the injected settings, not the settings of a given store, to decide whether the
        // working currency applies.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (_paypalPaymentSettings.SupportMultiCurrency)
        {
            currency = await _workContext.GetWorkingCurrencyAsync();
        }

        var (convertedAmount, convertedCurrency) = await ConvertAmountAsync(
            amountInPrimaryCurrency, _paypalPaymentSettings.SupportMultiCurrency, currency.CurrencyCode);

        // The result is the formatted text of the converted amount together with the currency
        // code.
        var money = PrepareMoney(convertedAmount, convertedCurrency.CurrencyCode);
        return (money.Value, money.CurrencyCode);
    }

    /// <summary>
    /// Convert amount from primary to selected (or PayPal) currency
    /// This method does NOT perform round-up!
    /// </summary>
    /// <param name="oldamount">Amount to convert</param>
    /// <param name="supportMultiCurrency">true if multiple currencies are supported by PayPal plugin; otherwise, false.</param>
    /// <param name="customerCurrencyCode">customer's selected currency</param>
    /// <returns>Converted value</returns>
    public virtual async Task<(decimal amount, Currency currency)> ConvertAmountAsync(decimal oldamount, bool supportMultiCurrency, string customerCurrencyCode)
    {
        var amount = oldamount;
        // The primary currency is the default target; with multi-currency on, the currency is
        // looked up by the given code instead.
        var currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

        if (supportMultiCurrency)
        {
            currency = await _currencyService.GetCurrencyByCodeAsync(customerCurrencyCode);
        }

        amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);
        // Rounding is applied only when the cart settings round prices during calculation.
        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
        }

        return (amount, currency);
    }

    /// <summary>
    /// Convert amount from primary to order currency without rounding support
    /// This method does NOT perform round-up!
    /// </summary>
    /// <param name="oldamount">Amount to convert</param>
    /// <param name="supportMultiCurrency">true if multiple currencies are supported by PayPal plugin; otherwise, false.</param>
    /// <param name="order">Order</param>
    /// <returns>Converted value</returns>
    public virtual async Task<(decimal amount, Currency currency)> ConvertOrderAmountAsync(decimal oldamount, bool supportMultiCurrency, Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Without multi-currency the standard conversion into the primary currency is used and the
        // order's rate is ignored.
        if (!supportMultiCurrency)
            return await ConvertAmountAsync(oldamount, false, order.CustomerCurrencyCode);

        var amount = oldamount;
        // A customer currency code that cannot be resolved throws, naming the code and the order
        // id.
        var currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode) ??
            throw new NopException($"Cannot load currency by '{order.CustomerCurrencyCode}'. Order id {order.Id}");

        // The order's stored rate is used instead of the current rate, so the amount matches the
        // time of the order; for example 50.00 at a rate of 1.1 gives 55.00.
        amount = amount * order.CurrencyRate;

        if (_shoppingCartSettings.RoundPricesDuringCalculation)
        {
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);
        }

        return (amount, currency);
    }
    /// <summary>
    /// Create an order items from cart
    /// </summary>
    /// <param name="cart"></param>
    /// <param name="customer"></param>
    /// <param name="storeId">Store id</param>
    /// <param name="convertedCurrency"></param>
    /// <param name="supportMultiCurrency"></param>
    /// <returns>Collection of Order Item</returns>
    private async Task<List<Item>> PrepareOrderItemsAsync(IList<ShoppingCartItem> cart, Customer customer, int storeId,
        Currency convertedCurrency, bool supportMultiCurrency)
    {

        // Builds one item per valid cart line plus one per priced checkout attribute value.
        var items = new List<Item>();

        //collect item details from shopping cart items
        var itemMaxLength = PayPalFastlaneDefaults.ItemFieldMaxLength;

        foreach (var cartItem in cart)
        {
            // Lines whose product is missing or whose quantity is zero or less are skipped.
            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
            if (product is null || cartItem.Quantity <= 0)
                continue;

            var sku = await _productService.FormatSkuAsync(product, cartItem.AttributesXml);

            // The true argument includes discounts in the line subtotal; dividing by the quantity
            // gives the unit price, so a 30.00 line of 3 gives 10.00 each, which is then taken
            // without tax.
            var (unitPriceSubTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(cartItem, true);
            var (unitPrice, _) = await _taxService.GetProductPriceAsync(product, unitPriceSubTotal / cartItem.Quantity, false, customer);
            var unitPriceConverted = await ConvertAmountWithoutRoundingSupportAsync(unitPrice, convertedCurrency, supportMultiCurrency);
            // Text fields are cut to the maximum item field length, blank descriptions and SKUs
            // are sent as null, and downloadable products are marked Digital.
            items.Add(new Item
            {
                Name = CommonHelper.EnsureMaximumLength(product.Name, itemMaxLength),
                Description = string.IsNullOrWhiteSpace(product.ShortDescription) ? null : CommonHelper.EnsureMaximumLength(product.ShortDescription, itemMaxLength),
                Sku = string.IsNullOrWhiteSpace(sku) ? null : CommonHelper.EnsureMaximumLength(sku, itemMaxLength),
                Quantity = cartItem.Quantity.ToString(CultureInfo.InvariantCulture),
                Category = product.IsDownload ? "Digital" : "Physical",
                UnitAmount = PrepareMoney(unitPriceConverted, convertedCurrency.CurrencyCode)
            });
        }

        //add checkout attribute info
        var checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(customer,
                NopCustomerDefaults.CheckoutAttributes, storeId);

        if (!string.IsNullOrEmpty(checkoutAttributes))
        {
            await foreach (var (attribute, values) in _checkoutAttributeParser.ParseAttributeValues(checkoutAttributes))
            {
                await foreach (var attributeValue in values)
                {
                    var (priceAdjustment, _) = await _taxService.GetCheckoutAttributePriceAsync(attribute, attributeValue, false, customer);
                    // Zero-priced attribute values are skipped; negative adjustments are kept as
                    // items with a negative unit amount.
                    if (priceAdjustment == decimal.Zero)
                        continue;

                    var priceAdjustmentBase = await ConvertAmountWithoutRoundingSupportAsync(priceAdjustment, convertedCurrency, supportMultiCurrency);
                    // Each attribute value becomes a single item whose description joins the
                    // attribute name and the value name.
                    items.Add(new Item
                    {
                        Name = CommonHelper.EnsureMaximumLength(attribute.Name, itemMaxLength),
                        Description = CommonHelper.EnsureMaximumLength($"{attribute.Name} - {attributeValue.Name}", itemMaxLength),
                        Quantity = "1",
                        UnitAmount = PrepareMoney(priceAdjustmentBase, convertedCurrency.CurrencyCode)
                    });
                }
            }
        }

        return items;
    }


    #endregion
}

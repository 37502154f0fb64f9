/*
 * Declares the PayPal operations the plugin relies on. It creates a Fastlane payment from a
 * payment request and token, and creates an order for the PayPal buttons from a cart. It also
 * turns amounts in the primary currency into PayPal value and currency code pairs, or converts
 * them to a customer's or an order's currency.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;
using Nop.Services.Payments;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models.Fastlane;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services
{
    public interface IPayPalService
    {
        Task<FastlaneOrderResponse> CreatePaymentAsync(ProcessPaymentRequest processPaymentRequest, string paymentToken);
        /// <summary>
        /// Returns the created order together with the total value and currency code it was created
        /// with.
        /// </summary>
        Task<(FastlaneOrderResponse Order, string PayPalOrderTotalValue, string PayPalOrderTotalCurrencyCode)> CreateOrderForButtonsAsync(
            Customer customer,
            Store store,
            IList<ShoppingCartItem> cart,
            string fundingSource,
            bool useRewardPoints,
            string payerEmail = null);
        Task<(string Value, string CurrencyCode)> GetPayPalAmountAsync(decimal amountInPrimaryCurrency);
        Task<(decimal amount, Currency currency)> ConvertAmountAsync(decimal oldamount, bool supportMultiCurrency, string customerCurrencyCode);
        Task<(decimal amount, Currency currency)> ConvertOrderAmountAsync(decimal oldamount, bool supportMultiCurrency, Order order);
    }
}

/*
 * Reacts to each placed order by calling RemoveDowbleAddressAsync on the customer who placed it.
 * The handler returns early and does nothing when the plugin is disabled, the event carries no
 * order, the current request has set the suspend key in HttpContext.Items, or no customer matches
 * the order's CustomerId.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Extensions;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    public class OrderPlacedEventConsumer : IConsumer<OrderPlacedEvent>
    {
        private readonly ICustomerService _customerService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly PayPalFastlaneCheckoutSettings _pluginSettings;

        public OrderPlacedEventConsumer(ICustomerService customerService, IHttpContextAccessor httpContextAccessor, PayPalFastlaneCheckoutSettings pluginSettings)
        {
            _customerService = customerService;
            _httpContextAccessor = httpContextAccessor;
            _pluginSettings = pluginSettings;
        }

        /// <summary>
        /// Using key 'SuspendAddressCleanupKey' to prevent of  'remove double addresses' action by this plugin
        /// </summary>
        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {

            if (!_pluginSettings.Enable)
                return;

            if (eventMessage?.Order == null)
                return;

            // With no current HttpContext the comparison is false, so cleanup still runs outside a
            // web request.
            if (_httpContextAccessor.HttpContext?.Items.ContainsKey(PayPalFastlaneDefaults.SuspendAddressCleanupKey) == true)
                return;

            var customer = await _customerService.GetCustomerByIdAsync(eventMessage.Order.CustomerId);

            // An unknown customer id ends handling silently instead of throwing.
            if (customer == null)
                return;

            await customer.RemoveDowbleAddressAsync(true);

        }
    }
}

/*
 * Declares the lookup of shipping options for a cart, shipping address, customer and store,
 * returning the options together with the cache key they belong to.
 */
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services
{
    public interface IShippingOptionsCacheService
    {
        Task<(GetShippingOptionResponse ShippingOptions, string CacheKey)> GetShippingOptionsAsync(
            IList<ShoppingCartItem> cart,
            Address shippingAddress,
            Customer customer,
            Store store);
    }
}

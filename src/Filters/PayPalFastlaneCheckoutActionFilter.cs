/*
 * Redirects the shopping cart page, and the checkout payment info page, to the plugin's checkout
 * route unless the session holds the ShowShoppingCart flag. OnActionExecutionAsync runs the check
 * before the action, and it calls the next delegate only when no redirect result was set. Setting
 * context.Result therefore replaces the action entirely. The flag is read and then removed on each
 * matching request, so it lets the cart page show for one request only. Settings, the cart service
 * and the customer and store contexts are resolved from the request's services each time.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Filters;

public class PayPalFastlaneCheckoutActionFilter : IAsyncActionFilter
{
    /// <summary>
    /// Redirect shopping cart and payment info requests to the checkout page
    /// </summary>
    /// <param name="context">A context for action filters</param>
    private async Task RedirectToCheckoutPageAsync(ActionExecutingContext context)
    {
        if (context == null)
            throw new ArgumentNullException(nameof(context));

        //do not do this logic if there is no request
        if (context.HttpContext.Request == null)
            return;

        //check whether it's a controller action
        if (context.ActionDescriptor is not ControllerActionDescriptor actionDescriptor)
            return;

        //is it controller we need?
        var controllerName = actionDescriptor.ControllerName;
        if (string.IsNullOrEmpty(controllerName))
            return;

        var isShoppingCartController = controllerName.Equals("ShoppingCart", StringComparison.OrdinalIgnoreCase);
        // Only evaluated when the controller is not ShoppingCart, so at most one of the two flags
        // is true.
        var isCheckoutController = !isShoppingCartController && controllerName.Equals("Checkout", StringComparison.OrdinalIgnoreCase);
        if (!isShoppingCartController && !isCheckoutController)
            return;

        //is it action we need?
        var actionName = actionDescriptor.ActionName;
        if (string.IsNullOrEmpty(actionName))
            return;

        //ensure database is installed
        if (!DataSettingsManager.IsDatabaseInstalled())
            return;

        if (isShoppingCartController && actionName.Equals("Cart", StringComparison.OrdinalIgnoreCase))
        {
            var settings = context.HttpContext.RequestServices.GetRequiredService<PayPalFastlaneCheckoutSettings>();
            if (settings.Enable)
            {
                var showShoppingCart = await context.HttpContext.Session.GetAsync<bool>(PayPalFastlaneCheckoutDefaults.ShowShoppingCart);

                // Removed whether or not it was set, so the following cart request redirects again
                // unless the flag is stored anew.
                await context.HttpContext.Session.RemoveAsync(PayPalFastlaneCheckoutDefaults.ShowShoppingCart);

                // Assigning a result here makes OnActionExecutionAsync skip the Cart action.
                if (!showShoppingCart)
                    context.Result = new RedirectToRouteResult(PayPalFastlaneCheckoutDefaults.CheckoutRouteName, null);
            }
        }
        else if (isCheckoutController && actionName.Equals("PaymentInfo", StringComparison.OrdinalIgnoreCase))
        {
            // Non-GET requests reach the action unchanged unless the action's C# method is named
            // Index.
            if (!HttpMethods.IsGet(context.HttpContext.Request.Method) && !actionDescriptor.MethodInfo.Name.Equals("Index", StringComparison.Ordinal))
                return;

            var settings = context.HttpContext.RequestServices.GetRequiredService<PayPalFastlaneCheckoutSettings>();

            // Unlike the cart page, this page redirects only when skipping the cart page is also
            // enabled.
            if (settings.Enable && settings.SkipShoppingCartPage)
            {
                var showShoppingCart = await context.HttpContext.Session.GetAsync<bool>(PayPalFastlaneCheckoutDefaults.ShowShoppingCart);

                await context.HttpContext.Session.RemoveAsync(PayPalFastlaneCheckoutDefaults.ShowShoppingCart);

                // The cart is loaded only when the flag is false; with an empty cart the normal
                // payment info action runs.
                if (!showShoppingCart && await ShoppingCartHasItemsAsync(context))
                    context.Result = new RedirectToRouteResult(PayPalFastlaneCheckoutDefaults.CheckoutRouteName, null);
            }
        }
    }

    /// <summary>
    /// Counts only items of the ShoppingCart type for the current customer in the current store, so
    /// a wishlist alone does not count.
    /// </summary>
    private static async Task<bool> ShoppingCartHasItemsAsync(ActionExecutingContext context)
    {
        var workContext = context.HttpContext.RequestServices.GetRequiredService<IWorkContext>();
        var customer = await workContext.GetCurrentCustomerAsync();
        var storeContext = context.HttpContext.RequestServices.GetRequiredService<IStoreContext>();
        var store = await storeContext.GetCurrentStoreAsync();
        var shoppingCartService = context.HttpContext.RequestServices.GetRequiredService<IShoppingCartService>();
        var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId: store.Id);

        return cart.Count > 0;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        await RedirectToCheckoutPageAsync(context);

        if (context.Result is null)
            await next();
    }
}

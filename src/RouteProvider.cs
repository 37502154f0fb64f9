/*
 * Maps the plugin's checkout page and its AJAX endpoints to actions on the PayPalFastlaneCheckout
 * controller, with each path put after the language route pattern from the base provider. The
 * webhook endpoint is the exception: it goes to a separate webhook controller and has no language
 * prefix. Each route has its own name, so other code can build URLs by that name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// Represents plugin route provider
    /// </summary>
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="endpointRouteBuilder">Route builder</param>
        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            var lang = GetLanguageRoutePattern();

            // The slash separates the language segment from the plugin path, because every route
            // below appends "paypalfastlanecheckout" directly after lang; without it the two
            // segments would run together into one.
            lang += "/";

            // The main checkout route takes its name from a shared constant so other code can
            // generate this URL by name, while the AJAX routes use literal names. Action names
            // come from nameof, so renaming a controller action without updating the route fails
            // at compile time. The controller name is a plain string and gets no such check.
            endpointRouteBuilder.MapControllerRoute(PayPalFastlaneCheckoutDefaults.CheckoutRouteName, $"{lang}paypalfastlanecheckout/", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.Index) });
            // The AJAX routes differ only in route name, path suffix and action, so a new endpoint
            // follows the same pattern and needs a unique route name.
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutAjaxOrderSummary", $"{lang}paypalfastlanecheckout/ajaxordersummary", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.AjaxOrderSummary) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutAjaxChangeAddress", $"{lang}paypalfastlanecheckout/ajaxchangeaddress", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.AjaxChangeAddress) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutValidateAddresses", $"{lang}paypalfastlanecheckout/validateaddresses", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.ValidateAddresses) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutSelectAddress", $"{lang}paypalfastlanecheckout/selectaddress", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.SelectAddress) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutAjaxPaymentMethod", $"{lang}paypalfastlanecheckout/ajaxpaymentmethod", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.AjaxPaymentMethod) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutAjaxPaymentInfo", $"{lang}paypalfastlanecheckout/ajaxpaymentinfo", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.AjaxPaymentInfo) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutShowCart", $"{lang}paypalfastlanecheckout/showcart", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.ShowCart) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutMapFastlaneAddress", $"{lang}paypalfastlanecheckout/mapfastlaneaddress", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.MapFastlaneAddress) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutGetAddressCodes", $"{lang}paypalfastlanecheckout/getaddresscodes", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.GetAddressCodes) });
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutCreatePayPalOrder", $"{lang}paypalfastlanecheckout/createpaypalorder", new { controller = "PayPalFastlaneCheckout", action = nameof(PayPalFastlaneCheckoutController.CreatePayPalOrder) });
            // The webhook path has no language prefix, so the callback URL stays the same whatever
            // language is in use. Its action is a literal string and its path ends with a slash,
            // unlike the AJAX routes.
            endpointRouteBuilder.MapControllerRoute("PayPalFastlaneCheckoutWebhook", "paypalfastlanecheckout/webhook/", new { controller = "PayPalFastlaneCheckoutWebhook", action = "WebhookEventsHandler" });

        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 100;
    }
}

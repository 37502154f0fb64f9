// Stand-in for the host's own pages (Nop.Web's storefront and Admin area controllers), plain HTML: plug-in list,
// orders with capture/refund/void, system warnings, home, cart, add to cart, payment info and order completed.
using System.Globalization;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost
{
    public abstract class HostPage : Controller
    {
        protected static string E(object value) => HtmlEncoder.Default.Encode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");

        /// <summary>
        /// Renders each page as one inline HTML string with a fixed footer of links, whereas
        /// nopCommerce renders its pages through Razor views and a shared layout.
        /// </summary>
        protected ContentResult Page(string title, string body) => Content(
            $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body>\n<h1>{E(title)}</h1>\n{body}\n" +
            "<p><a href=\"/\">Store</a> | <a href=\"/cart/\">Cart</a> | <a href=\"/Admin\">Admin</a></p></body></html>", "text/html; charset=utf-8");

        // a POST form with one button (admin forms carry the antiforgery token)
        protected string Form(string action, string button, string fields = "")
        {
            var token = HttpContext.RequestServices.GetRequiredService<IAntiforgery>().GetAndStoreTokens(HttpContext);
            return $"<form method=\"post\" action=\"{E(action)}\"><input type=\"hidden\" name=\"{token.FormFieldName}\" value=\"{E(token.RequestToken)}\" />" +
                $"{fields}<button type=\"submit\">{E(button)}</button></form>";
        }

        protected static string Hidden(string name, object value) => $"<input type=\"hidden\" name=\"{name}\" value=\"{E(value)}\" />";
    }
}

namespace NopHost.Areas.Admin
{
    [Area("Admin")]
    public class HomeController(IRepository<Store> stores) : HostPage
    {
        public IActionResult Index() => Page("Administration",
            "<ul><li><a href=\"/Admin/Plugin/List\">Plugins</a></li><li><a href=\"/Admin/Order/List\">Orders</a></li>" +
            "<li><a href=\"/Admin/Common/Warnings\">System warnings</a></li>" +
            "<li><a href=\"/Admin/PayPalFastlaneCheckoutSettings/Configure\">PayPal Fastlane Checkout settings</a></li>" +
            "<li>Store scope: <a href=\"/Admin/Setting/ChangeStoreScopeConfiguration?storeid=0\">all stores</a>" +
            string.Concat(stores.Table.Select(s => $" | <a href=\"/Admin/Setting/ChangeStoreScopeConfiguration?storeid={s.Id}\">{E(s.Name)}</a>")) + "</li></ul>");
    }

    [Area("Admin")]
    public class PluginController(IPluginService plugins, INotificationService notifications) : HostPage
    {
        public IActionResult List()
        {
            var rows = plugins.GetPluginDescriptors().Select(d =>
            {
                var configure = d.Installed ? plugins.CreateInstance(d, HttpContext.RequestServices).GetConfigurationPageUrl() : null;
                var name = Hidden("systemName", d.SystemName);
                return $"<tr><td>{E(d.FriendlyName)}</td><td>{E(d.SystemName)}</td><td>{E(d.Version)}</td><td>{E(d.Group)}</td>" +
                    $"<td>{(d.Installed ? "Installed" : "Not installed")}</td>" +
                    $"<td>{(string.IsNullOrEmpty(configure) ? "" : $"<a href=\"{E(configure)}\">Configure</a>")}</td>" +
                    $"<td>{(d.Installed ? Form("/Admin/Plugin/Uninstall", "Uninstall", name) : Form("/Admin/Plugin/Install", "Install", name))}</td>" +
                    $"<td>{(d.Installed ? Form("/Admin/Plugin/Update", "Update", name + $"<input name=\"version\" value=\"{E(d.Version)}\" />") : "")}</td></tr>";
            });
            return Page("Plugins", "<table><tr><th>Name</th><th>System name</th><th>Version</th><th>Group</th><th>State</th><th></th><th></th><th></th></tr>\n" +
                string.Join("\n", rows) + "</table>");
        }

        /// <summary>
        /// Installs or uninstalls at once, unlike nopCommerce's admin, which only marks the plug-in
        /// and applies the change when the application is restarted.
        /// </summary>
        [HttpPost]
        public Task<IActionResult> Install(string systemName) =>
            RunAsync(systemName, "installed", () => plugins.InstallPluginAsync(systemName, HttpContext.RequestServices));

        [HttpPost]
        public Task<IActionResult> Uninstall(string systemName) =>
            RunAsync(systemName, "uninstalled", () => plugins.UninstallPluginAsync(systemName, HttpContext.RequestServices));

        [HttpPost]
        public Task<IActionResult> Update(string systemName, string version) =>
            RunAsync(systemName, "updated to " + version, () => plugins.UpdatePluginAsync(systemName, version, HttpContext.RequestServices));

        async Task<IActionResult> RunAsync(string systemName, string done, Func<Task> action)
        {
            try
            {
                await action();
                notifications.SuccessNotification($"The plugin {systemName} has been {done}.");
            }
            catch (Exception exc)
            {
                notifications.ErrorNotification(exc.Message);
            }
            return RedirectToAction("List");
        }
    }

    [Area("Admin")]
    public class OrderController(IOrderService orders, IOrderProcessingService processing, IPaymentService payments,
        IRepository<OrderItem> orderItems, INotificationService notifications) : HostPage
    {
        public async Task<IActionResult> List() => Page("Orders",
            "<table><tr><th>#</th><th>Created</th><th>Order status</th><th>Payment status</th><th>Payment method</th><th>Total</th></tr>\n" +
            string.Join("\n", (await orders.SearchOrdersAsync()).Select(o =>
                $"<tr><td><a href=\"/Admin/Order/Edit/{o.Id}\">{o.Id}</a></td><td>{o.CreatedOnUtc:u}</td><td>{o.OrderStatus}</td><td>{o.PaymentStatus}</td>" +
                $"<td>{E(o.PaymentMethodSystemName)}</td><td>{o.OrderTotal:0.00}</td></tr>")) + "</table>");

        public async Task<IActionResult> Edit(int id)
        {
            if (await orders.GetOrderByIdAsync(id) is not { } o)
                return NotFound();
            string Row(string name, object value) => $"<tr><th>{E(name)}</th><td id=\"{name.Replace(" ", "")}\">{E(value)}</td></tr>";
            var details = string.Concat(
                Row("Order status", o.OrderStatus), Row("Payment status", o.PaymentStatus), Row("Payment method", o.PaymentMethodSystemName),
                Row("Currency", $"{o.CustomerCurrencyCode} (rate {o.CurrencyRate})"), Row("Sub-total", o.OrderSubtotalExclTax),
                Row("Shipping", $"{o.OrderShippingExclTax} ({o.ShippingMethod})"), Row("Payment fee", o.PaymentMethodAdditionalFeeExclTax),
                Row("Tax", o.OrderTax), Row("Order total", o.OrderTotal), Row("Refunded amount", o.RefundedAmount),
                Row("Authorization transaction id", o.AuthorizationTransactionId), Row("Authorization transaction result", o.AuthorizationTransactionResult),
                Row("Capture transaction id", o.CaptureTransactionId), Row("Capture transaction result", o.CaptureTransactionResult),
                Row("Paid on", o.PaidDateUtc));
            var customValues = string.Concat(payments.DeserializeCustomValues(o).Select(v => Row(v.Name, v.Value)));
            var items = string.Concat(orderItems.Table.Where(i => i.OrderId == o.Id).Select(i => $"<li>product #{i.ProductId} x {i.Quantity}: {i.PriceExclTax:0.00}</li>"));
            var notes = string.Concat((await orders.GetOrderNotesByOrderIdAsync(o.Id)).Select(n => $"<li>{n.CreatedOnUtc:u}: {E(n.Note)}</li>"));
            var id_ = Hidden("id", o.Id);
            return Page($"Order #{o.Id}", $"<table>{details}</table>\n<h2>Custom values</h2><table>{customValues}</table>\n<h2>Items</h2><ul>{items}</ul>\n" +
                $"{Form("/Admin/Order/Capture", "Capture", id_)}{Form("/Admin/Order/Refund", "Refund", id_)}" +
                $"{Form("/Admin/Order/PartiallyRefund", "Partial refund", id_ + "<input name=\"amountToRefund\" />")}{Form("/Admin/Order/Void", "Void", id_)}\n" +
                $"<h2>Notes</h2><ul>{notes}</ul>");
        }

        [HttpPost]
        public Task<IActionResult> Capture(int id) => RunAsync(id, "captured", processing.CaptureAsync);

        [HttpPost]
        public Task<IActionResult> Refund(int id) => RunAsync(id, "refunded", processing.RefundAsync);

        [HttpPost]
        public Task<IActionResult> PartiallyRefund(int id, string amountToRefund) =>
            RunAsync(id, "partially refunded", o => processing.PartiallyRefundAsync(o,
                decimal.TryParse(amountToRefund, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0));

        [HttpPost]
        public Task<IActionResult> Void(int id) => RunAsync(id, "voided", processing.VoidAsync);

        async Task<IActionResult> RunAsync(int id, string done, Func<Order, Task<IList<string>>> operation)
        {
            if (await orders.GetOrderByIdAsync(id) is not { } order)
                return NotFound();
            var errors = await operation(order);
            foreach (var error in errors)
                notifications.ErrorNotification(error);
            if (errors.Count == 0)
                notifications.SuccessNotification($"The order has been {done}.");
            return RedirectToAction("Edit", new { id });
        }
    }

    // the admin's store-scope chooser (0 = all stores), kept in the session
    [Area("Admin")]
    public class SettingController(IStoreContext storeContext) : HostPage
    {
        /// <summary>
        /// Does not check here that the store exists, and hands a non-local returnUrl to
        /// LocalRedirect, which throws. nopCommerce's action saves the scope only for an existing
        /// store or 0, and sends an empty or non-local return URL to the admin home page.
        /// </summary>
        public async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl = "")
        {
            await storeContext.SetActiveStoreScopeConfigurationAsync(storeid);
            return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/Admin" : returnUrl);
        }
    }

    [Area("Admin")]
    public class CommonController(IEventPublisher events) : HostPage
    {
        /// <summary>
        /// Shows only the warnings that event consumers add. nopCommerce's own checks (store URL,
        /// currencies, file permissions and more) add their warnings before the event is published.
        /// </summary>
        public async Task<IActionResult> Warnings()
        {
            var warnings = new SystemWarningCreatedEvent();
            await events.PublishAsync(warnings);
            return Page("System warnings", "<ul>" + string.Concat(warnings.SystemWarnings.Select(w =>
                $"<li class=\"{w.Level}\">{w.Level}: {(w.DontEncode ? w.Text : E(w.Text))}</li>")) + "</ul>");
        }
    }
}

namespace NopHost.Controllers
{
    public class HomeController(IRepository<Product> products) : HostPage
    {
        public IActionResult Index() => Page("Stand-in store", "<ul>" + string.Concat(products.Table.Where(p => p.Published && !p.Deleted).Select(p =>
            $"<li>{E(p.Name)} ({E(p.Sku)}): {p.Price:0.00}" +
            $"<form method=\"post\" action=\"/ShoppingCart/AddProductToCart/{p.Id}\"><input name=\"quantity\" value=\"1\" /><button type=\"submit\">Add to cart</button></form></li>")) +
            "</ul>");
    }

    public class ShoppingCartController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService carts, IProductService products,
        IOrderTotalCalculationService totals) : HostPage
    {
        public async Task<IActionResult> Cart()
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            var cart = await carts.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);
            var lines = new List<string>();
            foreach (var item in cart)
            {
                var product = await products.GetProductByIdAsync(item.ProductId);
                lines.Add($"<tr><td>{E(product?.Name)}</td><td>{item.Quantity}</td><td>{(await carts.GetSubTotalAsync(item, true)).subTotal:0.00}</td></tr>");
            }
            var orderTotals = await totals.GetOrderTotalsAsync(cart);
            return Page("Shopping cart", cart.Count == 0 ? "<p>Your shopping cart is empty.</p>" :
                $"<table><tr><th>Product</th><th>Quantity</th><th>Sub-total</th></tr>{string.Concat(lines)}</table>\n" +
                $"<p>Sub-total: {orderTotals.SubTotalExclTax:0.00}; shipping: {orderTotals.ShippingExclTax:0.00}; tax: {orderTotals.Tax:0.00}; total: {orderTotals.Total:0.00}</p>\n" +
                "<p><a href=\"/Checkout/PaymentInfo\">Checkout</a></p>");
        }

        /// <summary>
        /// Answers with a redirect to the cart, or with a page listing the errors. nopCommerce's
        /// add-to-cart actions answer AJAX requests with JSON instead.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddProductToCart(int id, int quantity = 1)
        {
            var errors = await carts.AddToCartAsync(await workContext.GetCurrentCustomerAsync(), await products.GetProductByIdAsync(id),
                ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id, quantity: quantity);
            return errors.Count == 0 ? RedirectToRoute("ShoppingCart") : Page("Shopping cart", string.Concat(errors.Select(e => $"<p>{E(e)}</p>")));
        }
    }

    public record PaymentInfoPage(string PaymentMethod, Type Component, IList<string> Warnings);

    // The host's payment step: the chosen payment method's form (its public view component); posting it validates the
    // form, takes the payment info and places the order.
    public class CheckoutController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService carts, IPaymentPluginManager paymentPlugins,
        IPaymentService payments, IGenericAttributeService attributes, IOrderProcessingService processing, IOrderService orders) : HostPage
    {
        /// <summary>
        /// Goes straight to the payment step. nopCommerce's checkout first asks for billing and
        /// shipping addresses and for the shipping and payment methods, and it places the order
        /// only on a later confirm step; here posting the payment form places it at once.
        /// </summary>
        public IActionResult Index() => RedirectToAction("PaymentInfo");

        async Task<(Customer, IPaymentMethod, bool)> PrepareAsync(string paymentMethod)
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            var storeId = (await storeContext.GetCurrentStoreAsync()).Id;
            var active = await paymentPlugins.LoadActivePluginsAsync(customer, storeId);
            paymentMethod ??= await attributes.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
            // Falls back to the first active method when neither the asked nor the saved one is
            // active, and saves that choice. nopCommerce's payment-info step instead sends the
            // customer back to its payment-method step.
            var method = active.FirstOrDefault(m => m.PluginDescriptor.SystemName.Equals(paymentMethod ?? "", StringComparison.OrdinalIgnoreCase)) ?? active.FirstOrDefault();
            await attributes.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, method?.PluginDescriptor.SystemName, storeId);
            return (customer, method, (await carts.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId)).Count > 0);
        }

        public async Task<IActionResult> PaymentInfo(string paymentMethod = null)
        {
            var (_, method, hasCart) = await PrepareAsync(paymentMethod);
            if (!hasCart)
                return RedirectToRoute("ShoppingCart");
            if (method == null)
                return Page("Payment information", "<p>No payment method is active.</p>");
            return View(new PaymentInfoPage(method.PluginDescriptor.SystemName, method.GetPublicViewComponent(), []));
        }

        [HttpPost, ActionName("PaymentInfo")]
        public async Task<IActionResult> PaymentInfoPost(IFormCollection form)
        {
            var (customer, method, hasCart) = await PrepareAsync(null);
            if (!hasCart || method == null)
                return RedirectToRoute("ShoppingCart");
            var page = new PaymentInfoPage(method.PluginDescriptor.SystemName, method.GetPublicViewComponent(), await method.ValidatePaymentFormAsync(form));
            if (page.Warnings.Count > 0)
                return View("PaymentInfo", page);
            var request = await method.GetPaymentInfoAsync(form);
            request.StoreId = (await storeContext.GetCurrentStoreAsync()).Id;
            request.CustomerId = customer.Id;
            request.PaymentMethodSystemName = method.PluginDescriptor.SystemName;
            var result = await processing.PlaceOrderAsync(request);
            if (!result.Success)
                return View("PaymentInfo", page with { Warnings = result.Errors });
            await payments.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
            return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
        }

        public async Task<IActionResult> Completed(int? orderId)
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            var order = orderId is int id ? await orders.GetOrderByIdAsync(id) : (await orders.SearchOrdersAsync(customerId: customer.Id)).FirstOrDefault();
            if (order == null || order.CustomerId != customer.Id)
                return RedirectToRoute("Homepage");
            return Page("Thank you", $"<p>Your order has been successfully processed. Order number: <strong id=\"order-number\">{order.Id}</strong></p>" +
                $"<p>Payment status: {order.PaymentStatus}; total: {order.OrderTotal:0.00} {E(order.CustomerCurrencyCode)}</p>");
        }
    }
}

// Stand-in for nopCommerce's Nop.Services.Orders: in-memory cart, order totals (no discounts, gift cards or reward
// points applied), orders and notes, and order processing through the payment plug-in.
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Tax;
using CartSubTotal = (decimal discountAmount, System.Collections.Generic.List<Nop.Core.Domain.Discounts.Discount> appliedDiscounts, decimal subTotalWithoutDiscount, decimal subTotalWithDiscount, System.Collections.Generic.SortedDictionary<decimal, decimal> taxRates);
using CartTotal = (decimal? shoppingCartTotal, decimal discountAmount, System.Collections.Generic.List<Nop.Core.Domain.Discounts.Discount> appliedDiscounts, System.Collections.Generic.List<Nop.Services.Orders.AppliedGiftCard> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount);

namespace Nop.Services.Orders
{
	public interface IShoppingCartService
	{
		Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null);
		Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts);
		Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
		Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml = null, int quantity = 1);
		Task ClearShoppingCartAsync(Customer customer, int storeId);
	}

	public class ShoppingCartService(IRepository<ShoppingCartItem> cartRepository, IProductService productService) : IShoppingCartService
	{
		public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0, int? productId = null) =>
			Task.FromResult<IList<ShoppingCartItem>>(cartRepository.Table
				.Where(i => customer != null && i.CustomerId == customer.Id && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType)
							&& (storeId == 0 || i.StoreId == storeId) && (productId == null || i.ProductId == productId))
				.OrderBy(i => i.Id).ToList());

		/// <summary>
		/// includeDiscounts is ignored. No discount, tier price or attribute price adjustment is
		/// applied, and the returned discount is always zero. nopCommerce instead prices the line
		/// through its price calculation, which takes those into account.
		/// </summary>
		public async Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(ShoppingCartItem shoppingCartItem, bool includeDiscounts)
		{
			//unit price: the price the customer entered, else the product's price
			var unitPrice = shoppingCartItem.CustomerEnteredPrice > 0
				? shoppingCartItem.CustomerEnteredPrice
				: (await productService.GetProductByIdAsync(shoppingCartItem.ProductId))?.Price ?? 0;
			return (Math.Round(unitPrice * shoppingCartItem.Quantity, 2, MidpointRounding.AwayFromZero), 0, new List<Discount>(), null);
		}

		public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
		{
			foreach (var item in shoppingCart)
				if ((await productService.GetProductByIdAsync(item.ProductId))?.IsShipEnabled == true)
					return true;
			return false;
		}

		// adds to the matching line when there is one
		public async Task<IList<string>> AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, string attributesXml = null, int quantity = 1)
		{
			// Only these checks produce a warning here. nopCommerce also runs the full item
			// warnings (stock, minimum and maximum quantity, required attributes and more) before
			// adding to the cart.
			if (customer == null || product == null || product.Deleted || !product.Published || quantity <= 0)
				return ["The product cannot be added to this cart"];
			var existing = (await GetShoppingCartAsync(customer, shoppingCartType, storeId, product.Id))
				.FirstOrDefault(i => (i.AttributesXml ?? string.Empty) == (attributesXml ?? string.Empty));
			if (existing != null)
			{
				existing.Quantity += quantity;
				existing.UpdatedOnUtc = DateTime.UtcNow;
				await cartRepository.UpdateAsync(existing);
			}
			else
				await cartRepository.InsertAsync(new ShoppingCartItem
				{
					CustomerId = customer.Id, ProductId = product.Id, StoreId = storeId, ShoppingCartType = shoppingCartType, AttributesXml = attributesXml,
					Quantity = quantity, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
				});
			return [];
		}

		public async Task ClearShoppingCartAsync(Customer customer, int storeId)
		{
			foreach (var item in await GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId))
				await cartRepository.DeleteAsync(item);
		}
	}

	public class AppliedGiftCard
	{
		public GiftCard GiftCard { get; set; } public decimal AmountCanBeUsed { get; set; }
	}

	public interface IGiftCardService
	{
		Task<decimal> GetGiftCardRemainingAmountAsync(GiftCard giftCard);
	}

	// gift cards are never applied to orders here, so nothing is used from them
	public class GiftCardService : IGiftCardService
	{
		/// <summary>
		/// Returns the card's full amount. nopCommerce subtracts the amounts recorded in the card's
		/// usage history.
		/// </summary>
		public Task<decimal> GetGiftCardRemainingAmountAsync(GiftCard giftCard) => Task.FromResult(giftCard.Amount);
	}

	// All parts of a cart's total, in the primary store currency
	public class OrderTotals
	{
		public decimal SubTotalExclTax { get; set; } public decimal SubTotalInclTax { get; set; }
		public SortedDictionary<decimal, decimal> SubTotalTaxRates { get; set; } = new(); public ShippingOption ShippingOption { get; set; }
		public decimal? ShippingExclTax { get; set; } public decimal? ShippingInclTax { get; set; } public decimal ShippingTaxRate { get; set; }
		public string PaymentMethodSystemName { get; set; } public decimal PaymentFeeExclTax { get; set; }
		public decimal PaymentFeeInclTax { get; set; } public decimal Tax { get; set; }
		public SortedDictionary<decimal, decimal> TaxRates { get; set; } = new();
		// null while a required shipping option is not selected
		public decimal? Total { get; set; }
	}

	public interface IOrderTotalCalculationService
	{
		Task<OrderTotals> GetOrderTotalsAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName = null, bool usePaymentMethodAdditionalFee = true);
		Task<CartSubTotal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
		Task<decimal?> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart);
		Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax);
		Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true);
		Task<CartTotal> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
		Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
		decimal CalculateApplicableOrderTotalForRewardPoints(decimal orderShippingInclTax, decimal orderTotal);
		Task<int> CalculateRewardPointsAsync(Customer customer, decimal amount);
	}

	// Sub-total from cart prices, shipping from the customer's selected option, the selected payment method's fee,
	// tax from the flat rate
	public class OrderTotalCalculationService(IShoppingCartService shoppingCartService, IProductService productService, ICustomerService customerService,
		IGenericAttributeService genericAttributeService, IPaymentService paymentService, ITaxService taxService, IWorkContext workContext,
		ShoppingCartSettings shoppingCartSettings, RewardPointsSettings rewardPointsSettings) : IOrderTotalCalculationService
	{
		private decimal Round(decimal value) => shoppingCartSettings.RoundPricesDuringCalculation ? Math.Round(value, 2, MidpointRounding.AwayFromZero) : value;

		private static void AddRate(SortedDictionary<decimal, decimal> rates, decimal rate, decimal amount)
		{
			if (rate > 0 && amount != 0)
				rates[rate] = rates.GetValueOrDefault(rate) + amount;
		}

		private async Task<Customer> CustomerAsync(IList<ShoppingCartItem> cart) =>
			cart.Any() ? await customerService.GetCustomerByIdAsync(cart[0].CustomerId) : await workContext.GetCurrentCustomerAsync();

		private async Task<(decimal excl, decimal incl, SortedDictionary<decimal, decimal> rates)> SubTotalAsync(IList<ShoppingCartItem> cart, Customer customer)
		{
			decimal excl = 0, incl = 0;
			var rates = new SortedDictionary<decimal, decimal>();
			foreach (var item in cart)
			{
				var product = await productService.GetProductByIdAsync(item.ProductId);
				if (product == null)
					continue;
				var (subTotal, _, _, _) = await shoppingCartService.GetSubTotalAsync(item, true);
				var (itemExcl, rate) = await taxService.GetProductPriceAsync(product, subTotal, false, customer);
				var (itemIncl, _) = await taxService.GetProductPriceAsync(product, subTotal, true, customer);
				excl += Round(itemExcl);
				incl += Round(itemIncl);
				AddRate(rates, rate, Round(itemIncl) - Round(itemExcl));
			}
			return (excl, incl, rates);
		}

		public async Task<OrderTotals> GetOrderTotalsAsync(IList<ShoppingCartItem> cart, string paymentMethodSystemName = null, bool usePaymentMethodAdditionalFee = true)
		{
			var totals = new OrderTotals();
			var customer = await CustomerAsync(cart);
			var storeId = cart.FirstOrDefault()?.StoreId ?? 0;
			(totals.SubTotalExclTax, totals.SubTotalInclTax, totals.SubTotalTaxRates) = await SubTotalAsync(cart, customer);
			foreach (var (rate, amount) in totals.SubTotalTaxRates)
				AddRate(totals.TaxRates, rate, amount);

			if (!await shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
				totals.ShippingExclTax = totals.ShippingInclTax = 0;
			else if (customer != null && await genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId) is { } option)
			{
				totals.ShippingOption = option;
				var (shippingExcl, rate) = await taxService.GetShippingPriceAsync(option.Rate, false, customer);
				var (shippingIncl, _) = await taxService.GetShippingPriceAsync(option.Rate, true, customer);
				(totals.ShippingExclTax, totals.ShippingInclTax, totals.ShippingTaxRate) = (Round(shippingExcl), Round(shippingIncl), rate);
				AddRate(totals.TaxRates, rate, totals.ShippingInclTax.Value - totals.ShippingExclTax.Value);
			}

			if (usePaymentMethodAdditionalFee)
			{
				totals.PaymentMethodSystemName = paymentMethodSystemName ?? (customer == null ? null :
					await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId));
				var fee = await paymentService.GetAdditionalHandlingFeeAsync(cart, totals.PaymentMethodSystemName);
				var (feeExcl, rate) = await taxService.GetPaymentMethodAdditionalFeeAsync(fee, false, customer);
				var (feeIncl, _) = await taxService.GetPaymentMethodAdditionalFeeAsync(fee, true, customer);
				(totals.PaymentFeeExclTax, totals.PaymentFeeInclTax) = (Round(feeExcl), Round(feeIncl));
				AddRate(totals.TaxRates, rate, totals.PaymentFeeInclTax - totals.PaymentFeeExclTax);
			}

			totals.Tax = Round(totals.TaxRates.Values.Sum());
			if (totals.ShippingExclTax.HasValue)
				totals.Total = Math.Max(0, Round(totals.SubTotalExclTax + totals.ShippingExclTax.Value + totals.PaymentFeeExclTax + totals.Tax));
			return totals;
		}

		public async Task<CartSubTotal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
		{
			var (excl, incl, rates) = await SubTotalAsync(cart, await CustomerAsync(cart));
			var subTotal = includingTax ? incl : excl;
			return (0, new List<Discount>(), subTotal, subTotal, rates);
		}

		public async Task<decimal?> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart) =>
			(await GetShoppingCartShippingTotalAsync(cart, await workContext.GetTaxDisplayTypeAsync() == Core.Domain.Tax.TaxDisplayType.IncludingTax)).shippingTotal;

		public async Task<(decimal? shippingTotal, decimal taxRate, List<Discount> appliedDiscounts)> GetShoppingCartShippingTotalAsync(IList<ShoppingCartItem> cart, bool includingTax)
		{
			var totals = await GetOrderTotalsAsync(cart, usePaymentMethodAdditionalFee: false);
			return (includingTax ? totals.ShippingInclTax : totals.ShippingExclTax, totals.ShippingTaxRate, new List<Discount>());
		}

		public async Task<(decimal taxTotal, SortedDictionary<decimal, decimal> taxRates)> GetTaxTotalAsync(IList<ShoppingCartItem> cart, bool usePaymentMethodAdditionalFee = true)
		{
			var totals = await GetOrderTotalsAsync(cart, usePaymentMethodAdditionalFee: usePaymentMethodAdditionalFee);
			return (totals.Tax, totals.TaxRates);
		}

		/// <summary>
		/// useRewardPoints is ignored. In nopCommerce it decides whether the customer's reward
		/// points are redeemed against the total.
		/// </summary>
		public async Task<CartTotal> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
		{
			var totals = await GetOrderTotalsAsync(cart, usePaymentMethodAdditionalFee: usePaymentMethodAdditionalFee);
			return (totals.Total, 0, new List<Discount>(), new List<AppliedGiftCard>(), 0, 0);
		}

		public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
		{
			if (!usePercentage || fee <= 0)
				return fee;
			var (subTotalExcl, _, _) = await SubTotalAsync(cart, await CustomerAsync(cart));
			return Round(subTotalExcl * fee / 100);
		}

		public decimal CalculateApplicableOrderTotalForRewardPoints(decimal orderShippingInclTax, decimal orderTotal) =>
			Math.Max(0, orderTotal - orderShippingInclTax);

		/// <summary>
		/// The customer is not looked at here. nopCommerce gives no purchase points to guest
		/// customers.
		/// </summary>
		public Task<int> CalculateRewardPointsAsync(Customer customer, decimal amount) =>
			Task.FromResult(!rewardPointsSettings.Enabled || rewardPointsSettings.PointsForPurchases_Amount <= 0 || amount <= 0
				? 0
				: (int)Math.Truncate(amount / rewardPointsSettings.PointsForPurchases_Amount) * rewardPointsSettings.PointsForPurchases_Points);
	}

	public interface IOrderService
	{
		Task<Order> GetOrderByIdAsync(int orderId);
		Task<Order> GetOrderByGuidAsync(Guid orderGuid);
		Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0);
		Task InsertOrderAsync(Order order);
		Task UpdateOrderAsync(Order order);
		Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
		Task InsertOrderNoteAsync(OrderNote orderNote);
	}

	public class OrderService(IRepository<Order> orderRepository, IRepository<OrderNote> orderNoteRepository) : IOrderService
	{
		public Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

		public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
			orderGuid == Guid.Empty ? Task.FromResult<Order>(null) : orderRepository.Table.FirstOrDefaultAsync(o => o.OrderGuid == orderGuid);

		/// <summary>
		/// Returns every matching order at once, newest first. nopCommerce's order search takes
		/// many more filters and returns a paged list.
		/// </summary>
		public Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0) =>
			Task.FromResult<IList<Order>>(orderRepository.Table.Where(o => !o.Deleted && (storeId == 0 || o.StoreId == storeId) && (customerId == 0 || o.CustomerId == customerId))
				.OrderByDescending(o => o.CreatedOnUtc).ToList());

		public Task InsertOrderAsync(Order order) => orderRepository.InsertAsync(order);
		public Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

		public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null) =>
			Task.FromResult<IList<OrderNote>>(orderNoteRepository.Table.Where(n => n.OrderId == orderId && (displayToCustomer == null || n.DisplayToCustomer == displayToCustomer))
				.OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id).ToList());

		public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNoteRepository.InsertAsync(orderNote);
	}

	public class PlaceOrderResult
	{
		public IList<string> Errors { get; set; } = new List<string>();
		public bool Success => Errors.Count == 0;
		public void AddError(string error) => Errors.Add(error);
		public Order PlacedOrder { get; set; }
	}

	public interface IOrderProcessingService
	{
		Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
		Task CheckOrderStatusAsync(Order order);
		Task<bool> CanCaptureAsync(Order order);
		Task<IList<string>> CaptureAsync(Order order);
		bool CanMarkOrderAsPaid(Order order);
		Task MarkOrderAsPaidAsync(Order order);
		bool CanMarkOrderAsAuthorized(Order order);
		Task MarkAsAuthorizedAsync(Order order);
		Task<bool> CanRefundAsync(Order order);
		Task<IList<string>> RefundAsync(Order order);
		bool CanRefundOffline(Order order);
		Task RefundOfflineAsync(Order order);
		Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
		Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
		bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
		Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
		Task<bool> CanVoidAsync(Order order);
		Task<IList<string>> VoidAsync(Order order);
		bool CanVoidOffline(Order order);
		Task VoidOfflineAsync(Order order);
	}

	public class OrderProcessingService(IOrderService orderService, IOrderTotalCalculationService orderTotalCalculationService,
		IShoppingCartService shoppingCartService, ICustomerService customerService, IAddressService addressService, IPaymentService paymentService,
		IPaymentPluginManager paymentPluginManager, IGenericAttributeService genericAttributeService, IWorkContext workContext,
		ICurrencyService currencyService, CurrencySettings currencySettings, IEventPublisher eventPublisher, ILogger logger,
		IProductService productService, ITaxService taxService, IRepository<OrderItem> orderItemRepository) : IOrderProcessingService
	{
		private Task NoteAsync(Order order, string note) =>
			orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

		private async Task<Address> CopyAddressAsync(Address address)
		{
			var copy = JsonConvert.DeserializeObject<Address>(JsonConvert.SerializeObject(address));
			copy.Id = 0;
			copy.CreatedOnUtc = DateTime.UtcNow;
			await addressService.InsertAddressAsync(copy);
			return copy;
		}

		public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
		{
			ArgumentNullException.ThrowIfNull(processPaymentRequest);
			var result = new PlaceOrderResult();
			try
			{
				if (processPaymentRequest.OrderGuid == Guid.Empty)
					processPaymentRequest.OrderGuid = Guid.NewGuid();
				var customer = await customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId) ?? throw new NopException("Customer is not set");
				var storeId = processPaymentRequest.StoreId;
				var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
				if (!cart.Any())
					throw new NopException("Cart is empty");
				if (string.IsNullOrEmpty(processPaymentRequest.PaymentMethodSystemName))
					processPaymentRequest.PaymentMethodSystemName = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);

				// Only the customer, cart, addresses, shipping option and payment method are
				// checked before paying. nopCommerce also validates cart warnings and minimum
				// order amounts.
				var billingAddress = await addressService.GetAddressByIdAsync(customer.BillingAddressId ?? 0) ?? throw new NopException("Billing address is not provided");
				Address shippingAddress = null;
				if (await shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
					shippingAddress = await addressService.GetAddressByIdAsync(customer.ShippingAddressId ?? 0) ?? throw new NopException("Shipping address is not provided");

				var totals = await orderTotalCalculationService.GetOrderTotalsAsync(cart, processPaymentRequest.PaymentMethodSystemName);
				processPaymentRequest.OrderTotal = totals.Total ?? throw new NopException("Shipping method is not selected");

				if (processPaymentRequest.OrderTotal > 0 && !await paymentPluginManager.IsPluginActiveAsync(processPaymentRequest.PaymentMethodSystemName, customer, storeId))
					throw new NopException("Payment method is not active");
				var payment = await paymentService.ProcessPaymentAsync(processPaymentRequest);
				if (!payment.Success)
				{
					foreach (var error in payment.Errors)
						result.AddError(error);
					return result;
				}

				var currency = await workContext.GetWorkingCurrencyAsync();
				var primaryRate = (await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId))?.Rate is decimal r and > 0 ? r : 1;
				var order = new Order
				{
					OrderGuid = processPaymentRequest.OrderGuid, StoreId = storeId, CustomerId = customer.Id,
					BillingAddressId = (await CopyAddressAsync(billingAddress)).Id,
					ShippingAddressId = shippingAddress == null ? null : (await CopyAddressAsync(shippingAddress)).Id,
					OrderStatus = OrderStatus.Pending, PaymentStatus = payment.NewPaymentStatus,
					PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
					CustomerCurrencyCode = currency?.CurrencyCode, CurrencyRate = (currency?.Rate ?? primaryRate) / primaryRate,
					OrderSubtotalExclTax = totals.SubTotalExclTax, OrderSubtotalInclTax = totals.SubTotalInclTax,
					OrderShippingExclTax = totals.ShippingExclTax ?? 0, OrderShippingInclTax = totals.ShippingInclTax ?? 0,
					PaymentMethodAdditionalFeeExclTax = totals.PaymentFeeExclTax, PaymentMethodAdditionalFeeInclTax = totals.PaymentFeeInclTax,
					OrderTax = totals.Tax, OrderTotal = processPaymentRequest.OrderTotal,
					ShippingMethod = totals.ShippingOption?.Name, ShippingRateComputationMethodSystemName = totals.ShippingOption?.ShippingRateComputationMethodSystemName,
					CustomValuesXml = processPaymentRequest.CustomValues?.GetXml(),
					AuthorizationTransactionId = payment.AuthorizationTransactionId, AuthorizationTransactionCode = payment.AuthorizationTransactionCode,
					AuthorizationTransactionResult = payment.AuthorizationTransactionResult,
					CaptureTransactionId = payment.CaptureTransactionId, CaptureTransactionResult = payment.CaptureTransactionResult,
					SubscriptionTransactionId = payment.SubscriptionTransactionId,
					PaidDateUtc = payment.NewPaymentStatus == PaymentStatus.Paid ? DateTime.UtcNow : null,
					CreatedOnUtc = DateTime.UtcNow
				};
				await orderService.InsertOrderAsync(order);

				foreach (var item in cart)
				{
					var product = await productService.GetProductByIdAsync(item.ProductId);
					var (subTotal, _, _, _) = await shoppingCartService.GetSubTotalAsync(item, true);
					await orderItemRepository.InsertAsync(new OrderItem
					{
						OrderId = order.Id, ProductId = item.ProductId, Quantity = item.Quantity,
						PriceExclTax = (await taxService.GetProductPriceAsync(product, subTotal, false, customer)).price,
						PriceInclTax = (await taxService.GetProductPriceAsync(product, subTotal, true, customer)).price
					});
				}

				// Stock is not adjusted and no order-placed notifications are sent here.
				// nopCommerce does both when it places an order.
				await NoteAsync(order, "Order placed");
				await shoppingCartService.ClearShoppingCartAsync(customer, storeId);
				await CheckOrderStatusAsync(order);
				await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
				result.PlacedOrder = order;
			}
			catch (Exception exc)
			{
				await logger.ErrorAsync(exc.Message, exc);
				result.AddError(exc.Message);
			}
			return result;
		}

		public async Task CheckOrderStatusAsync(Order order)
		{
			ArgumentNullException.ThrowIfNull(order);
			if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
				order.PaidDateUtc = DateTime.UtcNow;
			// Complete is reached here only for a paid order with no shipping address. nopCommerce
			// decides it from the shipping status, so a paid order there also completes once it is
			// delivered.
			if (order.OrderStatus == OrderStatus.Pending && order.PaymentStatus is PaymentStatus.Authorized or PaymentStatus.Paid)
				order.OrderStatus = OrderStatus.Processing;
			//nothing to ship: a paid order is complete
			if (order.OrderStatus == OrderStatus.Processing && order.PaymentStatus == PaymentStatus.Paid && order.ShippingAddressId == null)
				order.OrderStatus = OrderStatus.Complete;
			await orderService.UpdateOrderAsync(order);
		}

		private async Task<IPaymentMethod> MethodAsync(Order order) => await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

		// runs an online operation through the payment plug-in; on success applies it and notes it, else notes the errors
		private async Task<IList<string>> RunAsync<TResult>(Order order, bool allowed, string operation, Func<Task<TResult>> call, Action<TResult> apply)
			where TResult : PaymentResultBase, new()
		{
			if (!allowed)
				return [$"Cannot do {operation} for order."];
			TResult result;
			try
			{
				result = await call();
			}
			catch (Exception exc)
			{
				result = new TResult();
				result.AddError(exc.Message);
			}
			if (result.Success)
			{
				apply(result);
				if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
					order.PaidDateUtc = DateTime.UtcNow;
				await orderService.UpdateOrderAsync(order);
				await NoteAsync(order, $"Order {operation}: done");
				await CheckOrderStatusAsync(order);
			}
			else
			{
				var message = $"Unable to {operation} order. {string.Join(". ", result.Errors)}";
				await NoteAsync(order, message);
				await logger.ErrorAsync(message);
			}
			return result.Errors;
		}

		public async Task<bool> CanCaptureAsync(Order order) =>
			order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Authorized && (await MethodAsync(order))?.SupportCapture == true;

		public async Task<IList<string>> CaptureAsync(Order order) =>
			await RunAsync(order, await CanCaptureAsync(order), "capture", () => paymentService.CaptureAsync(new CapturePaymentRequest { Order = order }), r =>
			{
				order.CaptureTransactionId = r.CaptureTransactionId;
				order.CaptureTransactionResult = r.CaptureTransactionResult;
				order.PaymentStatus = r.NewPaymentStatus;
			});

		public async Task<bool> CanRefundAsync(Order order) =>
			order.OrderTotal > 0 && order.RefundedAmount == 0 && order.PaymentStatus == PaymentStatus.Paid && (await MethodAsync(order))?.SupportRefund == true;

		public async Task<IList<string>> RefundAsync(Order order)
		{
			var amount = order.OrderTotal;
			return await RunAsync(order, await CanRefundAsync(order), "refund",
				() => paymentService.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = false }), r =>
				{
					order.RefundedAmount += amount;
					order.PaymentStatus = r.NewPaymentStatus;
				});
		}

		public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund) =>
			CanPartiallyRefundOffline(order, amountToRefund) && (await MethodAsync(order))?.SupportPartiallyRefund == true;

		public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund) =>
			await RunAsync(order, await CanPartiallyRefundAsync(order, amountToRefund), "partial refund",
				() => paymentService.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = true }), r =>
				{
					order.RefundedAmount += amountToRefund;
					order.PaymentStatus = r.NewPaymentStatus;
				});

		public async Task<bool> CanVoidAsync(Order order) =>
			order.OrderTotal > 0 && order.PaymentStatus == PaymentStatus.Authorized && (await MethodAsync(order))?.SupportVoid == true;

		public async Task<IList<string>> VoidAsync(Order order) =>
			await RunAsync(order, await CanVoidAsync(order), "void", () => paymentService.VoidAsync(new VoidPaymentRequest { Order = order }),
				r => order.PaymentStatus = r.NewPaymentStatus);

		// offline operations (the payment service already did it, e.g. reported by a webhook)
		private async Task SetOfflineAsync(Order order, bool allowed, string operation, Action apply)
		{
			if (!allowed)
				throw new NopException($"You can't {operation} this order");
			apply();
			await orderService.UpdateOrderAsync(order);
			await NoteAsync(order, $"Order has been {operation} (offline)");
			await CheckOrderStatusAsync(order);
		}

		public bool CanMarkOrderAsPaid(Order order) =>
			order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

		public Task MarkOrderAsPaidAsync(Order order) => SetOfflineAsync(order, CanMarkOrderAsPaid(order), "marked as paid", () =>
		{
			order.PaymentStatus = PaymentStatus.Paid;
			order.PaidDateUtc = DateTime.UtcNow;
		});

		public bool CanMarkOrderAsAuthorized(Order order) => order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

		public Task MarkAsAuthorizedAsync(Order order) =>
			SetOfflineAsync(order, CanMarkOrderAsAuthorized(order), "marked as authorized", () => order.PaymentStatus = PaymentStatus.Authorized);

		public bool CanRefundOffline(Order order) => order.OrderTotal > 0 && order.RefundedAmount == 0 && order.PaymentStatus == PaymentStatus.Paid;

		public Task RefundOfflineAsync(Order order) => SetOfflineAsync(order, CanRefundOffline(order), "refunded", () =>
		{
			order.RefundedAmount += order.OrderTotal;
			order.PaymentStatus = PaymentStatus.Refunded;
		});

		public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) =>
			order.OrderTotal > 0 && amountToRefund > 0 && amountToRefund <= order.OrderTotal - order.RefundedAmount
			&& order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;

		public Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund) =>
			SetOfflineAsync(order, CanPartiallyRefundOffline(order, amountToRefund), $"partially refunded ({amountToRefund})", () =>
			{
				order.RefundedAmount += amountToRefund;
				order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
			});

		public bool CanVoidOffline(Order order) => order.OrderTotal > 0 && order.PaymentStatus == PaymentStatus.Authorized;

		public Task VoidOfflineAsync(Order order) => SetOfflineAsync(order, CanVoidOffline(order), "voided", () => order.PaymentStatus = PaymentStatus.Voided);
	}
}

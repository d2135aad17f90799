// Stand-in for nopCommerce's Nop.Services.Orders: orders, carts, totals, and the order processing a payment plug-in relies on.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Payments;
using Nop.Services.Tax;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task<Order> GetOrderByGuidAsync(Guid orderGuid);
    Task UpdateOrderAsync(Order order);
    Task InsertOrderNoteAsync(OrderNote orderNote);
    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
}

public class OrderService(ShopData shopData) : IOrderService
{
    public Task<Order> GetOrderByIdAsync(int orderId) => Task.FromResult(shopData.GetById<Order>(orderId));

    public Task<Order> GetOrderByGuidAsync(Guid orderGuid) =>
        Task.FromResult(shopData.All<Order>().FirstOrDefault(o => o.OrderGuid == orderGuid));

    public Task UpdateOrderAsync(Order order)
    {
        shopData.Update(order);
        return Task.CompletedTask;
    }

    public Task InsertOrderNoteAsync(OrderNote orderNote)
    {
        shopData.Insert(orderNote);
        return Task.CompletedTask;
    }

    public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        Task.FromResult<IList<OrderItem>>(shopData.All<OrderItem>().Where(i => i.OrderId == orderId).ToList());
}

public interface IShoppingCartService
{
    Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
    Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
    Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
        string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity,
        bool addRequiredProducts, int shoppingCartItemId);
    Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);

    /// <summary>Item subtotal in the primary store currency, tax excluded (no discounts in this shop).</summary>
    Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
        ShoppingCartItem shoppingCartItem, bool includeDiscounts);
}

public class ShoppingCartService(ShopData shopData) : IShoppingCartService
{
    public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
        Task.FromResult<IList<ShoppingCartItem>>(shopData.All<ShoppingCartItem>().Where(i => i.CustomerId == customer?.Id
            && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId)).ToList());

    /// <summary>
    /// Only an empty cart gives a warning here; checkoutAttributesXml and
    /// validateCheckoutAttributes are ignored, where nopCommerce validates checkout attributes.
    /// </summary>
    public Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes) =>
        Task.FromResult<IList<string>>(shoppingCart.Any() ? new List<string>() : new List<string> { "Your Shopping Cart is empty!" });

    public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
        string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity,
        bool addRequiredProducts, int shoppingCartItemId)
    {
        // Only a missing product and a quantity of zero or less are checked here; stock,
        // publishing, quantity limits and attributes are not, unlike nopCommerce.
        var warnings = new List<string>();
        if (product == null)
            warnings.Add("Product not found");
        if (quantity <= 0)
            warnings.Add("Quantity should be positive");
        return Task.FromResult<IList<string>>(warnings);
    }

    public Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart) =>
        Task.FromResult(shoppingCart.Any(i => shopData.GetById<Product>(i.ProductId)?.IsShipEnabled == true));

    public Task<(decimal subTotal, decimal discountAmount, List<Discount> appliedDiscounts, int? maximumDiscountQty)> GetSubTotalAsync(
        ShoppingCartItem shoppingCartItem, bool includeDiscounts)
    {
        // includeDiscounts is ignored and no attribute or tier prices apply here: a
        // customer-entered price of 0 with Price 12.50 and quantity 3 gives 37.50.
        var unitPrice = shoppingCartItem.CustomerEnteredPrice > 0 ? shoppingCartItem.CustomerEnteredPrice
            : shopData.GetById<Product>(shoppingCartItem.ProductId)?.Price ?? 0;
        return Task.FromResult((unitPrice * shoppingCartItem.Quantity, 0m, new List<Discount>(), (int?)null));
    }
}

public interface IOrderTotalCalculationService
{
    /// <summary>
    /// Cart total in the primary store currency: item subtotals with tax, plus the additional fee of the payment method
    /// selected by the customer (generic attribute NopCustomerDefaults.SelectedPaymentMethodAttribute), rounded to 2 decimals.
    /// </summary>
    Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, decimal appliedGiftCardsAmount,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);

    /// <summary>Sum of the item subtotals, tax excluded.</summary>
    Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart);

    /// <summary>The fee itself, or that percentage of the cart subtotal.</summary>
    Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
}

public class OrderTotalCalculationService(ShopData shopData, IShoppingCartService shoppingCartService, ITaxService taxService,
    IGenericAttributeService genericAttributeService, IPaymentPluginManager paymentPluginManager) : IOrderTotalCalculationService
{
    public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<Discount> appliedDiscounts, decimal appliedGiftCardsAmount,
        int redeemedRewardPoints, decimal redeemedRewardPointsAmount)> GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart,
        bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
    {
        // No shipping, checkout attribute, gift card or reward point amounts enter the total here,
        // and useRewardPoints is ignored; an empty cart gives a total of 0.
        var total = 0m;
        var customer = cart.Any() ? shopData.GetById<Customer>(cart[0].CustomerId) : null;
        foreach (var item in cart)
        {
            var (subTotal, _, _, _) = await shoppingCartService.GetSubTotalAsync(item, true);
            var (price, _) = await taxService.GetProductPriceAsync(shopData.GetById<Product>(item.ProductId), subTotal, true, customer);
            total += price;
        }

        if (usePaymentMethodAdditionalFee && customer != null)
        {
            var systemName = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, cart[0].StoreId);
            var paymentMethod = systemName == null ? null : await paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
            if (paymentMethod != null)
                total += await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
        }

        return (Math.Round(total, 2), 0m, new List<Discount>(), 0m, 0, 0m);
    }

    public async Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart)
    {
        var subTotal = 0m;
        foreach (var item in cart)
            subTotal += (await shoppingCartService.GetSubTotalAsync(item, true)).subTotal;
        return subTotal;
    }

    public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
        usePercentage && fee > 0 ? Math.Round(await GetShoppingCartSubTotalAsync(cart) * fee / 100m, 2) : fee;
}

public class PlaceOrderResult
{
    public IList<string> Errors { get; set; } = new List<string>();
    public bool Success => !Errors.Any();
    public void AddError(string error) => Errors.Add(error);
    public Order PlacedOrder { get; set; }
}

public interface IOrderProcessingService
{
    /// <summary>
    /// Places an order from the customer's cart (the request's OrderGuid when set): the cart total in the primary currency,
    /// the working currency's code and rate, the payment method's ProcessPaymentAsync result; then clears the cart.
    /// </summary>
    Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);

    /// <summary>Keeps the request in the session (null removes it).</summary>
    Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false);

    Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
    Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);

    /// <summary>Capture, refund, partial refund and void through the order's payment method; each returns the errors.</summary>
    Task<IList<string>> CaptureAsync(Order order);
    Task<IList<string>> RefundAsync(Order order);
    Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
    Task<IList<string>> VoidAsync(Order order);

    bool CanVoidOffline(Order order);
    Task VoidOfflineAsync(Order order);
    bool CanRefundOffline(Order order);
    Task RefundOfflineAsync(Order order);
    bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
    Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
    bool CanMarkOrderAsPaid(Order order);
    Task MarkOrderAsPaidAsync(Order order);
    bool CanMarkOrderAsAuthorized(Order order);
    Task MarkAsAuthorizedAsync(Order order);
}

public class OrderProcessingService(ShopData shopData, IShoppingCartService shoppingCartService,
    IOrderTotalCalculationService orderTotalCalculationService, ITaxService taxService, IPaymentPluginManager paymentPluginManager,
    IHttpContextAccessor httpContextAccessor, CurrencySettings currencySettings, OrderSettings orderSettings) : IOrderProcessingService
{
    private void AddNote(Order order, string note) =>
        shopData.Insert(new OrderNote { OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow });

    private void SetPaymentStatus(Order order, PaymentStatus status)
    {
        order.PaymentStatus = status;
        // Only Paid moves a Pending order to Processing here; nopCommerce's status check also does
        // so for Authorized and can mark a paid, shipped order Complete.
        if (status == PaymentStatus.Paid)
        {
            order.PaidDateUtc ??= DateTime.UtcNow;
            if (order.OrderStatus == OrderStatus.Pending)
                order.OrderStatus = OrderStatus.Processing;
        }
        shopData.Update(order);
    }

    public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new PlaceOrderResult();
        var customer = shopData.GetById<Customer>(processPaymentRequest.CustomerId);
        var cart = customer == null ? new List<ShoppingCartItem>()
            : await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
        // Unlike nopCommerce, no minimum-order, stock or address checks run before payment, and no
        // order-placed event or customer message follows.
        if (!cart.Any())
        {
            result.AddError("Cart is empty");
            return result;
        }

        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName);
        if (paymentMethod == null)
        {
            result.AddError("Payment method couldn't be loaded");
            return result;
        }

        var (total, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        processPaymentRequest.OrderTotal = total ?? 0;
        if (processPaymentRequest.OrderGuid == Guid.Empty)
            processPaymentRequest.OrderGuid = Guid.NewGuid();

        var payment = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
        if (!payment.Success)
        {
            foreach (var error in payment.Errors)
                result.AddError(error);
            return result;
        }

        // CurrencyRate takes the customer currency's own rate here; nopCommerce divides it by the
        // primary currency's rate, so with rates 3 and 2 it stores 3 here and 1.5 there.
        var currency = CurrencyService.GetCustomerCurrency(shopData, currencySettings, customer);
        var languages = shopData.All<Language>();
        var order = shopData.Insert(new Order
        {
            OrderGuid = processPaymentRequest.OrderGuid,
            StoreId = processPaymentRequest.StoreId,
            CustomerId = customer.Id,
            OrderTotal = processPaymentRequest.OrderTotal,
            CurrencyRate = currency?.Rate ?? 1m,
            CustomerCurrencyCode = currency?.CurrencyCode,
            CustomerLanguageId = (languages.FirstOrDefault(l => l.Id == customer.LanguageId) ?? languages.FirstOrDefault())?.Id ?? 0,
            BillingAddressId = customer.BillingAddressId ?? 0,
            ShippingAddressId = await shoppingCartService.ShoppingCartRequiresShippingAsync(cart) ? customer.ShippingAddressId : null,
            PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
            PaymentStatus = payment.NewPaymentStatus,
            OrderStatus = OrderStatus.Pending,
            AuthorizationTransactionId = payment.AuthorizationTransactionId,
            AuthorizationTransactionCode = payment.AuthorizationTransactionCode,
            AuthorizationTransactionResult = payment.AuthorizationTransactionResult,
            CaptureTransactionId = payment.CaptureTransactionId,
            CaptureTransactionResult = payment.CaptureTransactionResult,
            CreatedOnUtc = DateTime.UtcNow
        });
        // Set to the id here; nopCommerce builds it from OrderSettings.CustomOrderNumberMask.
        order.CustomOrderNumber = order.Id.ToString();

        foreach (var item in cart)
        {
            var product = shopData.GetById<Product>(item.ProductId);
            var (subTotal, _, _, _) = await shoppingCartService.GetSubTotalAsync(item, true);
            var unitPrice = item.Quantity > 0 ? subTotal / item.Quantity : 0;
            var (unitPriceInclTax, _) = await taxService.GetProductPriceAsync(product, unitPrice, true, customer);
            shopData.Insert(new OrderItem
            {
                OrderId = order.Id,
                ProductId = item.ProductId,
                Quantity = item.Quantity,
                UnitPriceExclTax = unitPrice,
                UnitPriceInclTax = unitPriceInclTax
            });
            shopData.Delete(item);
        }

        AddNote(order, "Order placed");
        SetPaymentStatus(order, order.PaymentStatus);
        result.PlacedOrder = order;
        return result;
    }

    /// <summary>
    /// useNewOrderGuid is ignored here; nopCommerce gives the request a new OrderGuid when it is
    /// true.
    /// </summary>
    public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest, bool useNewOrderGuid = false)
    {
        var session = httpContextAccessor.HttpContext?.Features.Get<ISessionFeature>()?.Session;
        if (session == null)
            return;
        await session.LoadAsync();
        if (processPaymentRequest == null)
            session.Remove("OrderPaymentInfo");
        else
            session.SetString("OrderPaymentInfo", JsonConvert.SerializeObject(processPaymentRequest));
    }

    public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
        !cart.Any() || await orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart) >= orderSettings.MinOrderSubtotalAmount;

    public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart) =>
        !cart.Any() || (await orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal >= orderSettings.MinOrderTotalAmount;

    /// <summary>
    /// Exceptions from the payment method propagate here; nopCommerce catches them and returns them
    /// among the errors.
    /// </summary>
    public async Task<IList<string>> CaptureAsync(Order order)
    {
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (paymentMethod?.SupportCapture != true || order.PaymentStatus != PaymentStatus.Authorized || order.OrderStatus == OrderStatus.Cancelled)
            return ["Cannot do capture for order."];

        var result = await paymentMethod.CaptureAsync(new CapturePaymentRequest { Order = order });
        if (result.Success)
        {
            order.CaptureTransactionId = result.CaptureTransactionId;
            order.CaptureTransactionResult = result.CaptureTransactionResult;
            SetPaymentStatus(order, result.NewPaymentStatus);
            AddNote(order, "Order has been captured");
        }
        else
            AddNote(order, $"Unable to capture order. {string.Join(". ", result.Errors)}");
        return result.Errors;
    }

    public Task<IList<string>> RefundAsync(Order order) => RefundAsync(order, order.OrderTotal, false);

    public Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund) => RefundAsync(order, amountToRefund, true);

    /// <summary>
    /// As in CaptureAsync, payment method exceptions propagate here rather than being returned as
    /// errors.
    /// </summary>
    private async Task<IList<string>> RefundAsync(Order order, decimal amountToRefund, bool isPartialRefund)
    {
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        var allowed = isPartialRefund
            ? paymentMethod?.SupportPartiallyRefund == true && CanPartiallyRefundOffline(order, amountToRefund)
            : paymentMethod?.SupportRefund == true && CanRefundOffline(order);
        if (!allowed)
            return ["Cannot do refund for order."];

        var result = await paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = isPartialRefund });
        if (result.Success)
        {
            order.RefundedAmount += amountToRefund;
            SetPaymentStatus(order, result.NewPaymentStatus);
            AddNote(order, $"Order has been {(isPartialRefund ? "partially " : "")}refunded. Amount = {amountToRefund:0.00}");
        }
        else
            AddNote(order, $"Unable to refund order. {string.Join(". ", result.Errors)}");
        return result.Errors;
    }

    /// <summary>
    /// As in CaptureAsync, payment method exceptions propagate here rather than being returned as
    /// errors.
    /// </summary>
    public async Task<IList<string>> VoidAsync(Order order)
    {
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (paymentMethod?.SupportVoid != true || !CanVoidOffline(order))
            return ["Cannot do void for order."];

        var result = await paymentMethod.VoidAsync(new VoidPaymentRequest { Order = order });
        if (result.Success)
        {
            SetPaymentStatus(order, result.NewPaymentStatus);
            AddNote(order, "Order has been voided");
        }
        else
            AddNote(order, $"Unable to void order. {string.Join(". ", result.Errors)}");
        return result.Errors;
    }

    public bool CanVoidOffline(Order order) =>
        order.OrderTotal != 0 && order.PaymentStatus == PaymentStatus.Authorized && order.OrderStatus != OrderStatus.Cancelled;

    /// <summary>
    /// No CanVoidOffline check here; nopCommerce throws when the order cannot be voided.
    /// </summary>
    public Task VoidOfflineAsync(Order order)
    {
        SetPaymentStatus(order, PaymentStatus.Voided);
        AddNote(order, "Order has been marked as voided");
        return Task.CompletedTask;
    }

    public bool CanRefundOffline(Order order) =>
        order.OrderTotal != 0 && order.RefundedAmount == 0 && order.PaymentStatus == PaymentStatus.Paid && order.OrderStatus != OrderStatus.Cancelled;

    /// <summary>
    /// No CanRefundOffline check here, unlike nopCommerce, which throws; a second call adds
    /// OrderTotal to RefundedAmount again.
    /// </summary>
    public Task RefundOfflineAsync(Order order)
    {
        var amount = order.OrderTotal;
        order.RefundedAmount += amount;
        SetPaymentStatus(order, PaymentStatus.Refunded);
        AddNote(order, $"Order has been marked as refunded. Amount = {amount:0.00}");
        return Task.CompletedTask;
    }

    public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund) =>
        order.OrderTotal != 0 && amountToRefund > 0 && amountToRefund <= order.OrderTotal - order.RefundedAmount
        && order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded && order.OrderStatus != OrderStatus.Cancelled;

    /// <summary>
    /// No CanPartiallyRefundOffline check here, unlike nopCommerce, which throws; 30 on a 100 order
    /// with 80 refunded makes RefundedAmount 110 and the status Refunded.
    /// </summary>
    public Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
    {
        order.RefundedAmount += amountToRefund;
        SetPaymentStatus(order, order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded);
        AddNote(order, $"Order has been marked as partially refunded. Amount = {amountToRefund:0.00}");
        return Task.CompletedTask;
    }

    public bool CanMarkOrderAsPaid(Order order) =>
        order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

    /// <summary>
    /// No CanMarkOrderAsPaid check here; nopCommerce throws when the order cannot be marked as
    /// paid.
    /// </summary>
    public Task MarkOrderAsPaidAsync(Order order)
    {
        SetPaymentStatus(order, PaymentStatus.Paid);
        AddNote(order, "Order has been marked as paid");
        return Task.CompletedTask;
    }

    public bool CanMarkOrderAsAuthorized(Order order) =>
        order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

    public Task MarkAsAuthorizedAsync(Order order)
    {
        SetPaymentStatus(order, PaymentStatus.Authorized);
        AddNote(order, "Order has been marked as authorized");
        return Task.CompletedTask;
    }
}

// Stand-in for the nopCommerce shop's public store: catalog, cart, checkout (place order, then the payment's post-processing), order details.
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace NopHost.Controllers;

/// <summary>An order as its pages show it, with the operations its payment method and state allow.</summary>
public record OrderPage(Order Order, IList<OrderNote> Notes, bool CanRetry, bool CanCapture = false, bool CanRefund = false,
    bool CanPartiallyRefund = false, bool CanVoid = false);

/// <summary>The cart (or the checkout page) with its total and the payment method offered, if any.</summary>
public record CartPage(IList<ShoppingCartItem> Items, decimal? Total, bool Checkout, IPaymentMethod PaymentMethod = null, IList<string> Warnings = null);

/// <summary>Formats an amount of the primary store currency in the working currency.</summary>
public class Money(IWorkContext workContext, ICurrencyService currencyService, IPriceFormatter priceFormatter)
{
    public async Task<string> FormatAsync(decimal amount) => await priceFormatter.FormatPriceAsync(
        await currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, await workContext.GetWorkingCurrencyAsync()), true, false);
}

public class ShopController(ShopData shop, IWorkContext workContext, IStoreContext storeContext, IShoppingCartService cartService,
    IOrderTotalCalculationService totalService, IGenericAttributeService attributeService, IPaymentPluginManager paymentPluginManager,
    IOrderProcessingService orderProcessingService) : Controller
{
    private async Task<IList<ShoppingCartItem>> CartAsync() => await cartService.GetShoppingCartAsync(
        await workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);

    /// <summary>The installed payment method (the shop offers this plug-in only), unless it hides itself for this cart.</summary>
    private async Task<IPaymentMethod> PaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        var descriptor = shop.Plugins.FirstOrDefault(d => d.Installed && typeof(IPaymentMethod).IsAssignableFrom(d.PluginType));
        var method = descriptor == null ? null : await paymentPluginManager.LoadPluginBySystemNameAsync(descriptor.SystemName);
        return method == null || await method.HidePaymentMethodAsync(cart) ? null : method;
    }

    private async Task<IActionResult> PostProcessAsync(IPaymentMethod method, Order order)
    {
        await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        // When the payment method sets no redirect, the customer lands on the order-details page,
        // whereas nopCommerce's checkout goes to its checkout-completed page.
        return Response.Headers.Location.Count > 0 ? new EmptyResult() : RedirectToRoute("OrderDetails", new { orderId = order.Id });
    }

    [HttpGet("/")]
    public IActionResult Index() => View(shop.All<Product>());

    [HttpPost("/cart/add/{productId:int}")]
    public async Task<IActionResult> AddToCart(int productId)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var item = (await CartAsync()).FirstOrDefault(i => i.ProductId == productId);
        // The item goes straight into the shop data without the checks nopCommerce's cart service
        // makes, such as stock or published state, and an unknown product id adds nothing.
        if (item != null)
            item.Quantity++;
        else if (shop.GetById<Product>(productId) != null)
            shop.Insert(new ShoppingCartItem { CustomerId = customer.Id, StoreId = (await storeContext.GetCurrentStoreAsync()).Id,
                ProductId = productId, Quantity = 1, ShoppingCartType = ShoppingCartType.ShoppingCart });
        return RedirectToRoute("ShoppingCart");
    }

    [HttpGet("/cart", Name = "ShoppingCart")]
    public async Task<IActionResult> Cart()
    {
        var cart = await CartAsync();
        return View(new CartPage(cart, (await totalService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal, false));
    }

    [HttpPost("/currency")]
    public async Task<IActionResult> SetCurrency(string code)
    {
        await workContext.SetWorkingCurrencyAsync(shop.All<Currency>().FirstOrDefault(c => c.CurrencyCode == code));
        return Redirect(Request.Headers.Referer.FirstOrDefault() ?? "/");
    }

    [HttpGet("/checkout", Name = "Checkout")]
    public async Task<IActionResult> Checkout(IList<string> warnings = null)
    {
        var cart = await CartAsync();
        var (customer, storeId) = (await workContext.GetCurrentCustomerAsync(), (await storeContext.GetCurrentStoreAsync()).Id);
        // the shop's shipping step: its one shipping method is chosen for a cart that ships
        if (await cartService.ShoppingCartRequiresShippingAsync(cart))
            await attributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute,
                new ShippingOption { Name = "Ground", ShippingRateComputationMethodSystemName = "Shipping.FixedRate" }, storeId);
        // The payment method is picked for the customer, whereas nopCommerce's checkout has a
        // payment-method step where the customer chooses one.
        var method = await PaymentMethodAsync(cart);
        if (method != null)
            await attributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, method.PluginDescriptor.SystemName, storeId);
        return View("Cart", new CartPage(cart, (await totalService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal, true, method, warnings));
    }

    [HttpPost("/checkout/confirm")]
    public async Task<IActionResult> Confirm()
    {
        var method = await PaymentMethodAsync(await CartAsync());
        if (method == null)
            return await Checkout(["No payment method is available."]);
        var form = Request.HasFormContentType ? Request.Form : FormCollection.Empty;
        var warnings = await method.ValidatePaymentFormAsync(form);
        if (warnings.Any())
            return await Checkout(warnings);

        var request = await method.GetPaymentInfoAsync(form) ?? new ProcessPaymentRequest();
        request.StoreId = (await storeContext.GetCurrentStoreAsync()).Id;
        request.CustomerId = (await workContext.GetCurrentCustomerAsync()).Id;
        request.PaymentMethodSystemName = method.PluginDescriptor.SystemName;
        var result = await orderProcessingService.PlaceOrderAsync(request);
        return result.Success ? await PostProcessAsync(method, result.PlacedOrder) : await Checkout(result.Errors);
    }

    [HttpGet("/orderdetails/{orderId:int}", Name = "OrderDetails")]
    public async Task<IActionResult> Order(int orderId)
    {
        var order = shop.GetById<Order>(orderId);
        // Any order that is not deleted is shown, whoever the current customer is, whereas
        // nopCommerce's order-details page shows only the current customer's own orders.
        if (order == null || order.Deleted)
            return NotFound();
        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        return View(new OrderPage(order, shop.All<OrderNote>().Where(n => n.OrderId == orderId && n.DisplayToCustomer).ToList(),
            method != null && await method.CanRePostProcessPaymentAsync(order)));
    }

    [HttpPost("/orderdetails/{orderId:int}/retrypayment")]
    public async Task<IActionResult> RetryPayment(int orderId)
    {
        var order = shop.GetById<Order>(orderId);
        var method = order == null ? null : await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        if (method == null || !await method.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("OrderDetails", new { orderId });
        return await PostProcessAsync(method, order);
    }

    /// <summary>
    /// Every system name gets the same fixed text, whereas nopCommerce loads the topic with that
    /// system name and shows its body.
    /// </summary>
    [HttpGet("/t-popup/{SystemName}", Name = "TopicPopup")]
    public IActionResult TopicPopup(string systemName) => Content($"<!DOCTYPE html><html><body><h1>{WebUtility.HtmlEncode(systemName)}</h1>" +
        "<p>Conditions of use: goods are shipped after payment; you may return them within 14 days.</p></body></html>", "text/html");
}

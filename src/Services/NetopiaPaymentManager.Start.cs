/*
 * Starts a NETOPIA hosted payment, either for an existing order or for a shopping cart that has no
 * order yet, and holds shared helpers for order notes and for judging or describing API operation
 * results. Both start paths load the store settings, require credentials and build a
 * NetopiaTransaction in Created state with a fresh NETOPIA order id. They then build the request
 * through CreateStartRequestAsync, optionally attach order lines, and pass everything to
 * StartWithRetryAsync, which yields the payment URL. The order path then writes the NETOPIA ids
 * back onto the order and adds a note. The cart path leaves OrderId at 0.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    public virtual async Task<(NetopiaTransaction transaction, string paymentUrl)> StartForOrderAsync(
        Order order, Customer customer, string returnUrl, string cancelUrl)
    {
        ArgumentNullException.ThrowIfNull(order);

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
            throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Notifications.MissingCredentials"));

        // Amount, currency and rate come from the order; a null currency, or one the settings do
        // not support, aborts before any transaction is built.
        var (amount, currency, rate) = await GetOrderAmountAsync(order, settings);
        if (currency == null || !IsCurrencySupported(settings, currency.CurrencyCode))
            throw new NopException(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Notifications.UnsupportedCurrency"),
                currency?.CurrencyCode ?? order.CustomerCurrencyCode));

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var shippingAddress = order.ShippingAddressId.HasValue ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;

        var language = await GetLanguageAsync(order.CustomerLanguageId);
        // Falls back to the current store when the order's store id resolves to nothing; the store
        // name feeds the payment description.
        var store = await _storeService.GetStoreByIdAsync(order.StoreId) ?? await _storeContext.GetCurrentStoreAsync();
        // A null customer argument is replaced by the order's customer, whose email is one of the
        // candidates for the request.
        customer ??= await _customerService.GetCustomerByIdAsync(order.CustomerId);
        // The custom order number seeds the NETOPIA order id prefix and is passed to the retry
        // helper.
        var prefix = order.CustomOrderNumber;

        // CurrencyCode is trimmed and upper-cased here, while the cart path copies the quote's
        // code as given.
        var transaction = new NetopiaTransaction
        {
            StoreId = order.StoreId,
            CustomerId = order.CustomerId,
            OrderGuid = order.OrderGuid,
            OrderId = order.Id,
            Mode = CreateOrderMode.BeforePayment,
            NetopiaOrderId = NetopiaOrderIdHelper.New(prefix),
            Amount = amount,
            CurrencyCode = currency.CurrencyCode.Trim().ToUpperInvariant(),
            CurrencyRate = rate,
            OrderTotal = order.OrderTotal,
            Status = NetopiaTransactionStatus.Created,
            LanguageId = language?.Id ?? 0,
            CurrencyId = currency.Id
        };

        var request = await CreateStartRequestAsync(
            customer?.Email,
            billingAddress,
            shippingAddress,
            returnUrl,
            cancelUrl,
            language,
            settings,
            order.CustomOrderNumber,
            store,
            transaction);

        // Lines are built from the order using its language, rate and currency.
        if (settings.SendOrderLines)
            request.Order.Products = await GetNetopiaProductsAsync(order, language?.Id ?? 0, rate, currency);

        if (_showDebugInfo)
            await LogAsync($"NETOPIA order start #{order.Id}: {transaction.NetopiaOrderId}, amount: {NetopiaAmount.Format(amount, transaction.CurrencyCode)}, language: {request.Config.Language}, products: {request.Order.Products?.Count ?? 0}");

        // The code below runs only if the start call returns; an exception leaves the order
        // unchanged.
        var paymentUrl = await StartWithRetryAsync(settings, transaction, request, prefix);

        // The order is read again before the update, so the authorization fields are written onto
        // the latest stored copy rather than the caller's instance.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        order.AuthorizationTransactionId = transaction.NetopiaOrderId;
        order.AuthorizationTransactionCode = transaction.NtpId;
        order.AuthorizationTransactionResult = "NETOPIA NVP API";
        await _orderService.UpdateOrderAsync(order);
        await SaveOrderNoteAsync(order, $"NETOPIA start OK: {transaction.NetopiaOrderId}, amount: {NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}, id_ntp: {transaction.NtpId}{(settings.UseSandbox ? " (sandbox)" : string.Empty)}.");

        return (transaction, paymentUrl);
    }

    public virtual async Task<(NetopiaTransaction transaction, string paymentUrl)> StartForCartAsync(
        NetopiaCartQuote quote, IList<ShoppingCartItem> cart, Customer customer, Store store, string returnUrl, string cancelUrl)
    {
        ArgumentNullException.ThrowIfNull(quote);
        // A null or empty cart stops the start with a localized error.
        if (cart == null || !cart.Any())
            throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Notifications.CartEmpty"));

        var settings = await LoadSettingsAsync(store.Id);
        if (!HasCredentials(settings))
            throw new NopException(await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Notifications.MissingCredentials"));

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // The shipping address is looked up only when the cart needs shipping; otherwise the
        // request copies billing.
        var shippingAddress = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart)
            ? await _customerService.GetCustomerShippingAddressAsync(customer)
            : null;

        var language = await GetLanguageAsync(quote.LanguageId);
        // With no order number yet, the prefix is derived from the quote's order GUID.
        var prefix = NetopiaOrderIdHelper.OrderGuidPrefix(quote.OrderGuid);

        // OrderId 0 and AfterPayment mode mark a transaction whose order does not exist yet;
        // CartFingerprint keeps the quote's fingerprint.
        var transaction = new NetopiaTransaction
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = quote.OrderGuid,
            OrderId = 0,
            Mode = CreateOrderMode.AfterPayment,
            NetopiaOrderId = NetopiaOrderIdHelper.New(prefix),
            Amount = quote.Amount,
            CurrencyCode = quote.CurrencyCode,
            CurrencyRate = quote.Rate,
            OrderTotal = quote.OrderTotal,
            Status = NetopiaTransactionStatus.Created,
            CartFingerprint = quote.Fingerprint,
            LanguageId = quote.LanguageId,
            CurrencyId = quote.CurrencyId
        };

        var request = await CreateStartRequestAsync(
            customer.Email,
            billingAddress,
            shippingAddress,
            returnUrl,
            cancelUrl,
            language,
            settings,
            prefix,
            store,
            transaction);

        if (settings.SendOrderLines)
            request.Order.Products = await GetNetopiaProductsAsync(quote, cart, customer);

        if (_showDebugInfo)
            await LogAsync($"NETOPIA cart start for customer #{customer.Id}, order guid: {quote.OrderGuid}, reused draft: {quote.Reused}, ref: {transaction.NetopiaOrderId}, amount: {NetopiaAmount.Format(quote.Amount, quote.CurrencyCode)}, language: {request.Config.Language}, products: {request.Order.Products?.Count ?? 0}");

        // No order exists, so nothing is written back; the caller gets only the transaction and
        // the URL.
        var paymentUrl = await StartWithRetryAsync(settings, transaction, request, prefix);
        return (transaction, paymentUrl);
    }

    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        // A null order makes the call a no-op, so callers can pass an order that may be missing.
        if (order == null)
            return;

        // The error flag only adds a logger entry; the note is stored either way.
        if (error)
            await _logger.ErrorAsync(note);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Success when the payment status is one of the given codes, otherwise when there is no error
    /// object or its code counts as approved. Example: status 4 with successStatuses {4} is true
    /// even with an error attached, and status 5 with a null Error is also true.
    /// </summary>
    private static bool IsOperationSuccessful(NtpOperationResponse response, params int[] successStatuses)
    {
        if (response == null)
            return false;

        var status = response.Payment?.Status;
        if (status.HasValue && successStatuses?.Contains(status.Value) == true)
            return true;

        return response.Error == null || NetopiaCodes.IsApproved(response.Error.Code);
    }

    private static string DescribeOperationResponse(NtpOperationResponse response)
    {
        var code = response?.Error?.Code;
        var message = response?.Error?.Message ?? response?.Payment?.Message;
        var status = response?.Payment?.Status;
        var statusText = status.HasValue ? " (" + NetopiaCodes.Describe(status.Value) + ")" : string.Empty;

        // Missing parts collapse: with only a message, the leading space is trimmed away.
        return (code + " " + message + statusText).Trim();
    }

    /// <summary>
    /// The checks run in a fixed order, so an exception flagged as both unauthorized and transport
    /// is described as unauthorized.
    /// </summary>
    private static string DescribeOperationError(string operation, NetopiaException exception)
    {
        if (exception.IsUnauthorized)
            return $"NETOPIA {operation} was refused as unauthorized (HTTP {exception.Status}). Check the API key and the POS signature configured for the selected environment.";

        if (exception.IsOperationUnavailable)
            return $"NETOPIA {operation}: check the transaction in the NETOPIA admin panel ({exception.Message})";

        if (exception.IsValidation)
            return $"NETOPIA {operation}: {exception.Message}. check the transaction in the NETOPIA admin panel";

        if (exception.IsTransport)
            return $"NETOPIA {operation} could not reach the payment server ({exception.Message}). Verify the transaction status later.";

        return "NETOPIA " + operation + ": " + exception.Message;
    }
}

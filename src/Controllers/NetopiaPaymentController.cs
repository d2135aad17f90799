/*
 * Runs a NETOPIA Payments checkout by choosing views, redirects and JSON answers, while the
 * payment manager does the payment work itself. A checkout script posts to start a portal payment
 * from the cart, but only when orders are created after payment, and gets back the portal URL as
 * JSON. A pending order can instead be resumed: confirmed portal payments are settled first,
 * otherwise a new payment starts. After the portal, the customer comes back through a return
 * action that queries transaction status, settles confirmed payments, records declines, and
 * otherwise shows a processing page that calls the same action again with a higher attempt number.
 * Server notifications are read as raw bytes, checked for their header token, then processed, and
 * the answer carries the result's HTTP status. The debug flag is copied from settings when the
 * controller is built and gates the extra log lines.
 */
using System.Text;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using MelveVo.Plugin.Payments.NETOPIAPayments.Models;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Controllers;

/// <summary>
/// Every action first checks that the plugin is loaded and active, and each maps exceptions from
/// the payment manager to a message for the customer or a notification result.
/// </summary>
public class NetopiaPaymentController : BasePaymentController
{
    private readonly INetopiaPaymentManager _netopiaPaymentManager;
    private readonly INetopiaTransactionService _transactionService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderService _orderService;
    private readonly ICustomerService _customerService;
    private readonly ILocalizationService _localizationService;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly OrderSettings _orderSettings;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public NetopiaPaymentController(INetopiaPaymentManager netopiaPaymentManager,
        INetopiaTransactionService transactionService,
        IPaymentPluginManager paymentPluginManager,
        IShoppingCartService shoppingCartService,
        IOrderService orderService,
        ICustomerService customerService,
        ILocalizationService localizationService,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        OrderSettings orderSettings,
        NetopiaPaymentSettings netopiaPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _netopiaPaymentManager = netopiaPaymentManager;
        _transactionService = transactionService;
        _paymentPluginManager = paymentPluginManager;
        _shoppingCartService = shoppingCartService;
        _orderService = orderService;
        _customerService = customerService;
        _localizationService = localizationService;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _orderSettings = orderSettings;
        // A copy taken at construction, so a settings change only affects controllers created
        // afterwards.
        _showDebugInfo = netopiaPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #region Private helpers

    /// <summary>
    /// Writes only when debug output is on and a logger was injected. Callers that build costly
    /// interpolated strings also check the flag first, so the string is not built when nothing
    /// would be written.
    /// </summary>
    private async Task LogMessageAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// False when nothing is loaded under the system name, when the loaded plugin is not a
    /// NetopiaPaymentProcessor, or when the plugin manager reports it inactive.
    /// </summary>
    private async Task<bool> IsPluginActivatedAsync()
    {
        var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        return method is NetopiaPaymentProcessor np && _paymentPluginManager.IsPluginActive(np);
    }

    /// <summary>
    /// Renders the shared error view with one warning. The back link and its text stay null unless
    /// they are passed in.
    /// </summary>
    private async Task<IActionResult> BackWithWarningAsync(string warning,
        string? returnUrl = null, string? returnText = null)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };
        model.Warnings.Add(warning);
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Error.cshtml");
        return View(viewPath, model);
    }

    private async Task<IActionResult> BackWithWarningsAsync(IList<string> warnings,
        string? returnUrl = null, string? returnText = null)
    {
        var model = new ErrorMessageModel
        {
            ReturnUrl = returnUrl,
            ReturnText = returnText
        };
        // Blank entries are dropped, so a list holding only blank strings renders the error view
        // with no warning at all.
        foreach (var warning in warnings.Where(w => !string.IsNullOrWhiteSpace(w)))
            model.Warnings.Add(warning);
        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Error.cshtml");
        return View(viewPath, model);
    }

    /// <summary>
    /// The JSON object has the single property redirectUrl. The cart fallback and the portal URL
    /// both use it, so the script handles both in the same way.
    /// </summary>
    private IActionResult RedirectJson(string redirectUrl) =>
        Json(new { redirectUrl });

    /// <summary>
    /// The protocol argument makes RouteUrl produce an absolute URL, which is needed because the
    /// portal sends the customer back from outside the site. Both guids become route values that
    /// ReturnHandler binds by name.
    /// </summary>
    private string BuildReturnUrl(Guid customerGuid, Guid orderGuid) =>
        Url.RouteUrl(NetopiaDefaults.ReturnHandlerRoute,
            new { customerGuid, orderGuid }, _webHelper.GetCurrentRequestProtocol());

    /// <summary>
    /// Same route as the return URL plus cancel=true, which binds to ReturnHandler's cancel
    /// parameter.
    /// </summary>
    private string BuildCancelUrl(Guid customerGuid, Guid orderGuid) =>
        Url.RouteUrl(NetopiaDefaults.ReturnHandlerRoute,
            new { customerGuid, orderGuid, cancel = true }, _webHelper.GetCurrentRequestProtocol());

    private string OrderUrl(int orderId) =>
        Url.RouteUrl("OrderDetails", new { orderId });

    private async Task<string> GetResourceAsync(string resource) =>
        await _localizationService.GetResourceAsync(resource);

    /// <summary>
    /// Resolves the customer of a return request: the session customer when the guid matches,
    /// otherwise the customer found by the guid (flagged as a different customer).
    /// </summary>
    private async Task<(Customer? customer, bool differentCustomer)> GetCurrentCustomerAsync(Guid customerGuid)
    {
        var current = await _workContext.GetCurrentCustomerAsync();
        if (current is not null && current.CustomerGuid == customerGuid)
            return (current, false);

        var byGuid = await _customerService.GetCustomerByGuidAsync(customerGuid);
        // When no customer has the guid, the session customer is returned and is not flagged as
        // different. The result is null only when there is also no session customer.
        if (byGuid is null)
            return (current, false);

        if (_showDebugInfo)
            await LogMessageAsync($"[NETOPIA] ReturnHandler session customer#{current?.Id} differs from return customer#{byGuid.Id}");

        return (byGuid, true);
    }

    /// <summary>
    /// Reads the request body; returns null when it exceeds the allowed size.
    /// </summary>
    private async Task<byte[]?> ReadAllBytesAsync()
    {
        // Copies the body in 8192-byte chunks and checks the running length after each write. The
        // read stops as soon as the limit is passed, so at most one extra chunk is held. An empty
        // body yields an empty array, not null.
        using var stream = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await Request.Body.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            stream.Write(buffer, 0, read);
            if (stream.Length > NetopiaDefaults.IpnBodyMaxBytes)
                return null;
        }

        return stream.ToArray();
    }

    /// <summary>
    /// The HTTP status code comes from the result itself, so a refusal or an error reaches the
    /// caller with the status that the result chose.
    /// </summary>
    private IActionResult IpnResult(NetopiaIpnResult result) =>
        new ContentResult
        {
            Content = result.ToJson(),
            ContentType = "application/json",
            StatusCode = result.HttpStatus
        };

    /// <summary>
    /// Shows the processing page that re-requests the return URL with the next attempt number.
    /// </summary>
    private async Task<IActionResult> OrderPendingAsync(Guid customerGuid, Guid orderGuid, int attempt,
        Order? order, bool differentCustomer)
    {
        // The refresh URL repeats the same guids with attempt + 1 and no cancel flag. A page
        // rendered for attempt 2 links to attempt 3. Finished becomes true once the attempt
        // reaches the configured maximum.
        var model = new PendingModel
        {
            RefreshUrl = Url.RouteUrl(NetopiaDefaults.ReturnHandlerRoute,
                new { customerGuid, orderGuid, attempt = attempt + 1 }, _webHelper.GetCurrentRequestProtocol()),
            RefreshSeconds = NetopiaDefaults.PendingRefreshSeconds,
            Finished = attempt >= NetopiaDefaults.PendingMaxAttempts
        };

        // Back links go only to the session customer who owns the return. A different customer
        // gets the processing page with no link.
        if (!differentCustomer)
        {
            if (order is not null)
            {
                model.BackUrl = OrderUrl(order.Id);
                model.BackText = await GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.BackToOrderDetails");
            }
            else
            {
                model.BackUrl = Url.RouteUrl("Checkout");
                model.BackText = await GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.BackToPaymentPage");
            }
        }

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Pending.cshtml");
        return View(viewPath, model);
    }

    private async Task<IActionResult> RedirectWithOrderAsync(Order order, bool differentCustomer)
    {
        // The order's own customer goes to the order page; anyone else only gets a notice.
        if (differentCustomer)
        {
            var message = await GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.OrderPaidDifferentCustomer");
            // The resource's first placeholder receives the order's custom number. No back link is
            // given.
            return await BackWithWarningAsync(string.Format(message, order.CustomOrderNumber), null, null);
        }

        return RedirectToRoute("OrderDetails", new { orderId = order.Id });
    }

    #endregion

    /// <summary>
    /// Resumes the payment of an existing pending order of the current customer: completes it when
    /// the portal already confirmed a payment, otherwise starts a new portal payment for it.
    /// </summary>
    public async Task<IActionResult> RedirectHandler(int orderId)
    {
        // Thrown outside the try block, so an inactive plugin is not turned into a warning view.
        if (!await IsPluginActivatedAsync())
            throw new NopException("NETOPIA Payments module cannot be loaded");

        var customer = await _workContext.GetCurrentCustomerAsync();
        // A missing, deleted or foreign order answers with Challenge rather than a message.
        var order = await _orderService.GetOrderByIdAsync(orderId);

        // Only the order's own customer may resume its payment.
        if (order is null || order.Deleted || order.CustomerId != customer.Id)
            return Challenge();

        if (_showDebugInfo)
            await LogMessageAsync($"[NETOPIA] RedirectHandler orderId={order.Id} paymentStatus={order.PaymentStatus} auth={order.AuthorizationTransactionId}");

        var backText = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.BackToOrderDetails");

        // Only Pending orders can be resumed. Any other status shows an info message whose
        // placeholders take the custom order number and the localized status, with a link back to
        // the order.
        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            var infoFormat = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.OrderStatusInfo");
            return await BackWithWarningAsync(
                string.Format(infoFormat, order.CustomOrderNumber, await _localizationService.GetLocalizedEnumAsync(order.PaymentStatus)),
                OrderUrl(order.Id), backText);
        }

        // Pending: re-check any active transaction once more before starting a new payment.
        try
        {
            // Only Started or Authorized rows that already carry an NtpId can be queried. Take(3)
            // caps the portal status calls per visit at three, in the order the service returns
            // them.
            var transactions = (await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
                .Where(t => (t.Status == NetopiaTransactionStatus.Started ||
                             t.Status == NetopiaTransactionStatus.Authorized) && !string.IsNullOrWhiteSpace(t.NtpId))
                .Take(3).ToList();

            foreach (var transaction in transactions)
            {
                var data = await _netopiaPaymentManager.GetPaymentDataAsync(transaction);
                if (data is null)
                    continue;

                // A confirmed payment is settled with the source label "redirect". If settling
                // yields no order, the loop moves on, and after the last row a new payment is
                // started even though a confirmed one exists.
                if (data.IsPaid || data.IsAuthorized)
                {
                    var result = await _netopiaPaymentManager.ProcessConfirmedPaymentAsync(transaction, data, "redirect");
                    if (result.Order is not null)
                        return RedirectToRoute("OrderDetails", new { orderId = result.Order.Id });
                }
            }

            // No confirmed payment: start a new portal payment for the existing order.
            var (_, paymentUrl) = await _netopiaPaymentManager.StartForOrderAsync(order, customer,
                BuildReturnUrl(customer.CustomerGuid, order.OrderGuid),
                BuildCancelUrl(customer.CustomerGuid, order.OrderGuid));

            if (_showDebugInfo)
                await LogMessageAsync($"[NETOPIA] RedirectHandler orderId={order.Id} -> {paymentUrl}");

            return Redirect(paymentUrl);
        }
        catch (NetopiaException exc)
        {
            await _logger.ErrorAsync($"NETOPIA Payments: resuming order #{order.Id} failed. {exc.Message}", exc);
            await _netopiaPaymentManager.SaveOrderNoteAsync(order, $"Resume exception: {exc.Message}", false, false);
            var errorFormat = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.ServiceFailed");
            return await BackWithWarningAsync(string.Format(errorFormat, exc.Message), OrderUrl(order.Id), backText);
        }
        catch (NopException exc)
        {
            await LogMessageAsync($"[NETOPIA] RedirectHandler orderId={order.Id} NopException: {exc.Message}");
            return await BackWithWarningAsync(exc.Message, OrderUrl(order.Id), backText);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"NETOPIA Payments: resuming order #{order.Id} failed. {exc.Message}", exc);
            var errorFormat = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.UnknownError");
            return await BackWithWarningAsync(string.Format(errorFormat, exc.Message), OrderUrl(order.Id), backText);
        }
    }

    /// <summary>
    /// Starts the portal payment for the current shopping cart and answers with the URL the
    /// checkout page redirects to. Returns JSON because it is called from the checkout page script.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> StartPayment(bool termsAccepted)
    {
        if (!await IsPluginActivatedAsync())
            return ErrorJson("NETOPIA Payments module cannot be loaded");

        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        // Settings are loaded for the current store, so the mode and credentials checked below are
        // the per-store values.
        var settings = await _netopiaPaymentManager.LoadSettingsAsync(store.Id);

        // Paying from the cart is only used when the order is created after payment.
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            return RedirectJson(Url.RouteUrl("ShoppingCart"));

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart,
            store.Id);

        // An empty cart also returns to the cart page rather than reporting an error.
        if (!cart.Any())
            return RedirectJson(Url.RouteUrl("ShoppingCart"));

        // The terms flag is checked only when the order settings ask for terms acceptance on the
        // confirm page.
        if (_orderSettings.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
        {
            var message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.TermsNotAccepted");
            return ErrorJson(message);
        }

        var warnings = await _netopiaPaymentManager.GetCartWarningsAsync(cart, customer, store, settings);
        // All cart warnings are joined with single spaces into one error message.
        if (warnings.Any())
            return ErrorJson(string.Join(" ", warnings));

        if (!_netopiaPaymentManager.HasCredentials(settings))
        {
            var message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.NoCredentials");
            return ErrorJson(message);
        }

        try
        {
            // The quote supplies the order guid used in the return and cancel URLs before any
            // order exists. Its Reused flag is only logged here.
            var quote = await _netopiaPaymentManager.BuildCartQuoteAsync(cart, customer, store, settings);

            var (transaction, paymentUrl) = await _netopiaPaymentManager.StartForCartAsync(quote, cart,
                customer, store, BuildReturnUrl(customer.CustomerGuid, quote.OrderGuid),
                BuildCancelUrl(customer.CustomerGuid, quote.OrderGuid));

            if (_showDebugInfo)
                await LogMessageAsync($"[NETOPIA] StartPayment customer#{customer.Id} order {quote.OrderGuid} " +
                                      $"reused={quote.Reused} netopiaOrderId={transaction.NetopiaOrderId} ntp={transaction.NtpId} -> {paymentUrl}");

            return RedirectJson(paymentUrl);
        }
        catch (NetopiaException exc)
        {
            await _logger.ErrorAsync($"NETOPIA Payments: portal payment for customer #{customer.Id} failed. {exc.Message}", exc);
            var message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.RequestFailed");
            return ErrorJson(string.Format(message, exc.Message));
        }
        catch (NopException exc)
        {
            await LogMessageAsync($"[NETOPIA] StartPayment rejected for customer#{customer.Id}: {exc.Message}");
            return ErrorJson(exc.Message);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"NETOPIA Payments: portal payment for customer #{customer.Id} failed. {exc.Message}", exc);
            var message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.UnknownError");
            return ErrorJson(string.Format(message, exc.Message));
        }
    }

    /// <summary>
    /// NETOPIA Payments redirects the customer back here after the portal, with their identifiers
    /// in the path. Resolves the outcome and sends the customer to the order page, a notice, or the
    /// processing page that checks again.
    /// </summary>
    [AcceptVerbs("GET", "POST")]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid, bool cancel = false, int attempt = 0)
    {
        if (!await IsPluginActivatedAsync())
            throw new NopException("NETOPIA Payments module cannot be loaded");

        // From here on the customer is never null. differentCustomer is true when the return's
        // guid differs from the session customer.
        var (customer, differentCustomer) = await GetCurrentCustomerAsync(customerGuid);

        if (customer is null)
        {
            var infoMessage = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.InfoCustomerNotFound");
            return await BackWithWarningAsync(string.Format(infoMessage, customerGuid), null, null);
        }

        // The order can be null, for instance for a cart payment whose order is created only after
        // the payment is confirmed.
        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        // An order owned by another customer is never reconciled here.
        if (order is not null && order.CustomerId != customer.Id)
            return Challenge();

        if (_showDebugInfo)
            await LogMessageAsync($"[NETOPIA] ReturnHandler {Request.Method} customerGuid={customerGuid} orderGuid={orderGuid} " +
                                  $"cancel={cancel} attempt={attempt} differentCustomer={differentCustomer} order#{order?.Id}");

        // With an order present, every transaction for the guid is kept, since ownership was
        // already checked. Without one, only rows of the resolved customer remain, so a row of
        // another customer is dropped.
        var transactions = (await _transactionService.GetTransactionsByOrderGuidAsync(orderGuid))
            .Where(t => t.CustomerId == customer.Id || order is not null).ToList();

        // Nothing to resolve: show the order if it exists, otherwise point back to the cart.
        if (!transactions.Any())
        {
            // With no transactions left, an existing order goes through the normal order redirect.
            // Otherwise the customer is pointed back to the cart.
            if (order is not null)
                return await RedirectWithOrderAsync(order, differentCustomer);

            var infoMessage = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.InfoTransactionNotFound");
            return await BackWithWarningAsync(infoMessage, Url.RouteUrl("ShoppingCart"),
                await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.BackToCart"));
        }

        // A different customer gets no checkout link. The order link is likewise given only to the
        // order's own customer.
        var backToCheckout = differentCustomer ? null : Url.RouteUrl("Checkout");
        var backToCheckoutText = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.BackToPaymentPage");

        // The back target is the order page when an order exists and the checkout page otherwise.
        var backUrl = order is not null ? (differentCustomer ? null : OrderUrl(order.Id)) : backToCheckout;
        var backText = order is not null
            ? await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.BackToOrderDetails")
            : backToCheckoutText;

        // Already settled (paid, refunded or authorized): nothing more to resolve.
        if (order is not null &&
            (order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded ||
             order.PaymentStatus == PaymentStatus.Refunded || order.PaymentStatus == PaymentStatus.Authorized ||
             transactions.Any(t => t.Status == NetopiaTransactionStatus.Paid || t.Status == NetopiaTransactionStatus.Authorized)))
            return await RedirectWithOrderAsync(order, differentCustomer);

        // A transaction that already used all its order attempts cannot be resolved again.
        var failed = transactions.FirstOrDefault(t => t.OrderAttempts >= NetopiaDefaults.MaxOrderAttempts &&
            (t.Status == NetopiaTransactionStatus.OrderFailed || t.Status == NetopiaTransactionStatus.Refunded));
        if (order is null && failed is not null)
        {
            var errorFormat = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.OrderFailure");
            return await BackWithWarningAsync(string.Format(errorFormat, failed.Note), backToCheckout, backToCheckoutText);
        }

        try
        {
            // Created rows count only once they have an NtpId. Take(5) bounds the portal calls
            // made in one request.
            var unsettled = transactions
                .Where(t => t.Status == NetopiaTransactionStatus.Started ||
                            t.Status == NetopiaTransactionStatus.OrderFailed ||
                            t.Status == NetopiaTransactionStatus.Expired ||
                            t.Status == NetopiaTransactionStatus.Declined ||
                            (t.Status == NetopiaTransactionStatus.Created && !string.IsNullOrWhiteSpace(t.NtpId)))
                .Take(5).ToList();

            // The transaction row of the newest order attempt decides a declared decline.
            var newest = transactions.First();
            NetopiaPaymentData? declined = null;

            foreach (var transaction in unsettled)
            {
                // A null answer skips this transaction.
                var data = await _netopiaPaymentManager.GetPaymentDataAsync(transaction);

                // On the first return, ask the portal again a bounded number of times while the status is undecided.
                for (var i = 0; attempt == 0 && !cancel && i < NetopiaDefaults.ReturnStatusRetries &&
                     data is not null && !data.IsPaid && !data.IsAuthorized && !data.IsDeclined && !data.IsRefund; i++)
                {
                    await Task.Delay(NetopiaDefaults.ReturnStatusDelayMs);
                    data = await _netopiaPaymentManager.GetPaymentDataAsync(transaction);
                }

                if (data is null)
                    continue;

                if (_showDebugInfo)
                    await LogMessageAsync($"[NETOPIA] resolve order {transaction.NetopiaOrderId} ntp={transaction.NtpId} " +
                                          $"status={data.StatusText} amount={NetopiaAmount.Format(data.Amount, data.Currency)}");

                // The first confirmed transaction ends the request. With an order, the customer
                // goes to it. If another request is settling it, the processing page is shown. A
                // Failed state shows the joined warnings with a checkout link. Anything else shows
                // the warnings, or a not-paid message when there are none.
                if (data.IsPaid || data.IsAuthorized)
                {
                    var result = await _netopiaPaymentManager.ProcessConfirmedPaymentAsync(transaction, data, "return");
                    if (result.Order is not null)
                        return await RedirectWithOrderAsync(result.Order, differentCustomer);

                    // Another request is still settling the order: show the processing page.
                    if (result.InProgress)
                        return await OrderPendingAsync(customerGuid, orderGuid, attempt, order, differentCustomer);

                    if (result.State == NetopiaConfirmState.Failed)
                    {
                        var errorFormat = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.OrderFailure");
                        return await BackWithWarningAsync(string.Format(errorFormat, string.Join(" ", result.Warnings)),
                            backToCheckout, backToCheckoutText);
                    }

                    return await BackWithWarningsAsync(result.Warnings.Any()
                        ? result.Warnings
                        : new List<string>
                        {
                            await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.NotPaid")
                        }, backUrl, backText);
                }

                // Every declined transaction is recorded with the source label "return", but only
                // the newest row's data is kept for the message.
                if (data.IsDeclined)
                {
                    await _netopiaPaymentManager.ProcessDeclinedPaymentAsync(transaction, data, "return");
                    if (transaction.Id == newest.Id)
                        declined = data;
                }
            }

            // Cancel is checked after the loop, so declines are still recorded and a confirmed
            // payment still wins over a cancel.
            if (cancel)
            {
                var message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.Cancelled");
                return await BackWithWarningAsync(message, backUrl, backText);
            }

            // Exactly one trailing period is kept: "Card expired.." becomes "Card expired.". When
            // the message is blank, the status text plus a period is used instead.
            if (declined is not null)
            {
                var message = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.Declined");
                return await BackWithWarningAsync(
                    string.Format(message, string.IsNullOrWhiteSpace(declined.Message)
                        ? declined.StatusText + "." : declined.Message.TrimEnd('.') + "."),
                    backUrl, backText);
            }

            // Still undecided: show the processing page that checks again.
            return await OrderPendingAsync(customerGuid, orderGuid, attempt, order, differentCustomer);
        }
        catch (NoFoundOrderException exc)
        {
            await LogMessageAsync("[NETOPIA] ReturnHandler order not resolvable yet: " + exc.Message);
            return await OrderPendingAsync(customerGuid, orderGuid, attempt, order, differentCustomer);
        }
        catch (NetopiaException exc)
        {
            // Portal failures show a service-failed message with the back link chosen above.
            await _logger.ErrorAsync($"NETOPIA Payments: return handling for order {orderGuid} failed. {exc.Message}", exc);
            var errorFormat = await _localizationService.GetResourceAsync("Plugins.ZENDATRA.Payments.Netopia.ServiceFailed");
            return await BackWithWarningAsync(string.Format(errorFormat, exc.Message), backUrl, backText);
        }
    }

    /// <summary>
    /// Payment notification endpoint called by NETOPIA with a signed token in a request header.
    /// Answers with the HTTP status and JSON body of the processing result.
    /// </summary>
    [HttpPost]
    [IgnoreAntiforgeryToken]
    public async Task<IActionResult> Ipn()
    {
        // Raw bytes are kept for the token verification.
        byte[]? raw;
        // A failure while reading the body still answers with an error result instead of an
        // exception.
        try
        {
            raw = await ReadAllBytesAsync();
        }
        catch (Exception exc)
        {
            await LogMessageAsync($"[NETOPIA] IPN body read failed: {exc.Message}");
            return IpnResult(NetopiaIpnResult.Error("Body read failed."));
        }

        // Null means the size limit was exceeded. This is answered as a bad-token result before
        // any header or verification work.
        if (raw is null)
            return IpnResult(NetopiaIpnResult.BadToken("Body too large."));

        var ip = _webHelper.GetCurrentIpAddress();
        // A missing header gives an empty string, and only its length or "missing" is logged.
        var token = Request.Headers[NetopiaDefaults.IpnHeaderName].ToString();
        // The UTF-8 text is used for logging and processing, while the untouched bytes go to
        // verification.
        var body = Encoding.UTF8.GetString(raw);
        await LogMessageAsync($"[NETOPIA] IPN {ip} header={NetopiaDefaults.IpnHeaderName} " +
                              $"{(!string.IsNullOrWhiteSpace(token) ? "tokenLength=" + token.Length : "token=missing")}{Environment.NewLine}{body}");

        NetopiaIpnResult result;
        try
        {
            // Verification runs before the plugin check, so requests are refused even when the
            // plugin is inactive. A verified notification for an inactive plugin is acknowledged
            // with Ok and not processed.
            var (refused, ipn, _) = await _netopiaPaymentManager.VerifyIpnAsync(token, raw);
            if (refused is not null)
            {
                await _logger.WarningAsync($"NETOPIA Payments: IPN from {ip} refused ({refused.Message}).");
                return IpnResult(refused);
            }

            if (!await IsPluginActivatedAsync())
                return IpnResult(NetopiaIpnResult.Ok());

            // The null-forgiving operator relies on VerifyIpnAsync returning a notification
            // whenever it refuses nothing.
            result = await _netopiaPaymentManager.ProcessIpnAsync(ipn!, body, ip);
        }
        catch (NoFoundOrderException exc)
        {
            await LogMessageAsync($"[NETOPIA] IPN ignored: {exc.Message}");
            result = NetopiaIpnResult.Ok();
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"NETOPIA Payments: IPN processing failed. {exc.Message}", exc);
            await LogMessageAsync($"[NETOPIA] IPN failed: {exc.Message}");
            result = NetopiaIpnResult.Error(exc.Message);
        }

        // The final status and JSON body are logged only when debug output is on.
        if (_showDebugInfo)
            await LogMessageAsync($"[NETOPIA] IPN answer {result.HttpStatus}: {result.ToJson()}");

        return IpnResult(result);
    }
}

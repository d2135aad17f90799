/*
 * Handles NETOPIA card payments for nopCommerce orders: it starts payments, captures authorized
 * amounts, reconciles stored transactions against NETOPIA's live status, and works out the charge
 * currency and amount from store settings. A transaction is found by order ID first, then by order
 * GUID through its NETOPIA order ID. Live status is asked for by ntpID first and by NETOPIA order
 * ID second. Capture takes a per-order-GUID lock before reading the status and releases it before
 * UpdateTransactionDataAsync, which takes that lock itself. Reconciliation expires old
 * transactions, re-checks a batch and routes each one by its status, then handles requested
 * refunds.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public partial class NetopiaPaymentManager(
    INetopiaApiClient netopiaApiClient,
    INetopiaTransactionService netopiaTransactionService,
    IAddressService addressService,
    ICategoryService categoryService,
    ICountryService countryService,
    IStateProvinceService stateProvinceService,
    ICustomerService customerService,
    IGenericAttributeService genericAttributeService,
    IProductService productService,
    IOrderService orderService,
    ICurrencyService currencyService,
    IShoppingCartService shoppingCartService,
    IOrderTotalCalculationService orderTotalCalculationService,
    IOrderProcessingService orderProcessingService,
    IPriceCalculationService priceCalculationService,
    IPriceFormatter priceFormatter,
    ITaxService taxService,
    ISettingService settingService,
    ILocalizationService localizationService,
    ILanguageService languageService,
    IStoreService storeService,
    ILocker locker,
    IHttpContextAccessor httpContextAccessor,
    IWorkContext workContext,
    IStoreContext storeContext,
    IWebHelper webHelper,
    ILogger logger,
    CurrencySettings currencySettings,
    OrderSettings orderSettings,
    ShippingSettings shippingSettings,
    ShoppingCartSettings shoppingCartSettings,
    NetopiaPaymentSettings netopiaPaymentSettings,
    ZENDATRALogger zendatraLogger) : INetopiaPaymentManager
{
    /// <summary>
    /// Source tags passed to the processing methods to record which path reached a transaction;
    /// ReconcileAsync passes SourceAuto.
    /// </summary>
    private const string SourceApi = "api";
    private const string SourceIpn = "ipn";
    private const string SourceAuto = "auto";
    private const string ConfirmedByNetopiaMark = "[confirmed by NETOPIA]";
    private const string ManualOperationMessage = "NETOPIA does not offer this operation through the API for your POS (yet): do it in the NETOPIA admin, then use the offline button in nopCommerce.";

    /// <summary>
    /// Reads the injected settings object on each access, not the per-store settings that
    /// CaptureAsync loads, so debug logging follows the injected instance.
    /// </summary>
    private bool _showDebugInfo => netopiaPaymentSettings.showDebugInfo;
    /// <summary>
    /// Aliases over the primary-constructor parameters so members can use underscore names; each
    /// one just returns the injected service.
    /// </summary>
    private INetopiaApiClient _apiClient => netopiaApiClient;
    private INetopiaTransactionService _transactionService => netopiaTransactionService;
    private IOrderProcessingService _orderProcessingService => orderProcessingService;
    private IOrderService _orderService => orderService;
    private ZENDATRALogger _zendatraLogger => zendatraLogger;
    private ILogger _logger => logger;
    private IAddressService _addressService => addressService;
    private ICategoryService _categoryService => categoryService;
    private ICountryService _countryService => countryService;
    private IStateProvinceService _stateProvinceService => stateProvinceService;
    private ICustomerService _customerService => customerService;
    private IGenericAttributeService _genericAttributeService => genericAttributeService;
    private IProductService _productService => productService;
    private ICurrencyService _currencyService => currencyService;
    private IShoppingCartService _shoppingCartService => shoppingCartService;
    private IOrderTotalCalculationService _orderTotalCalculationService => orderTotalCalculationService;
    private IPriceFormatter _priceFormatter => priceFormatter;
    private ITaxService _taxService => taxService;
    private ILocalizationService _localizationService => localizationService;
    private ILanguageService _languageService => languageService;
    private IStoreService _storeService => storeService;
    private ILocker _locker => locker;
    private IHttpContextAccessor _httpContextAccessor => httpContextAccessor;
    private IWorkContext _workContext => workContext;
    private IStoreContext _storeContext => storeContext;
    private IWebHelper _webHelper => webHelper;
    private CurrencySettings _currencySettings => currencySettings;
    private OrderSettings _orderSettings => orderSettings;
    private ShippingSettings _shippingSettings => shippingSettings;
    private ShoppingCartSettings _shoppingCartSettings => shoppingCartSettings;

    /// <summary>
    /// Returns the order's transaction, which may be null, together with its ntpID and NETOPIA
    /// order ID. The ntpID falls back to the order's AuthorizationTransactionId when no transaction
    /// is found or the transaction has none, so a capture can still proceed without a stored row.
    /// </summary>
    private async Task<(NetopiaTransaction transaction, string? ntpId, string? netopiaOrderId)> ResolveTransactionAsync(Order order)
    {
        var transaction = (await _transactionService.GetTransactionsByOrderIdAsync(order.Id)).FirstOrDefault();
        if (transaction == null)
        {
            // Looks the transaction up again by the GUID match's NetopiaOrderId. The result is the
            // row recorded for that NETOPIA order ID, which may not be the GUID match itself.
            var related = (await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid)).FirstOrDefault();
            if (related != null)
                transaction = await _transactionService.GetTransactionByNetopiaOrderIdAsync(related.NetopiaOrderId);
        }

        var ntpId = transaction?.NtpId ?? order.AuthorizationTransactionId;
        var netopiaOrderId = transaction?.NetopiaOrderId;
        // When the transaction has no NETOPIA order ID, one is taken from any transaction under
        // the same order GUID; if there is none, netopiaOrderId stays null.
        if (string.IsNullOrWhiteSpace(netopiaOrderId))
            netopiaOrderId = (await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid)).FirstOrDefault()?.NetopiaOrderId;

        return (transaction, ntpId, netopiaOrderId);
    }

    /// <summary>
    /// A response counts when it has no error or when its error code passes
    /// NetopiaCodes.IsApproved. The method returns null when neither identifier is set or neither
    /// query gives a usable response.
    /// </summary>
    private async Task<NetopiaPaymentData?> ReconcileStatusAsync(NetopiaPaymentSettings settings, string? ntpId, string? netopiaOrderId)
    {
        if (!string.IsNullOrWhiteSpace(ntpId))
        {
            try
            {
                var response = await _apiClient.GetStatusAsync(settings, new NtpStatusRequest { PosId = settings.PosSignature.Trim(), NtpId = ntpId });
                // On the ntpID path, a null from FromPayment still gives data with status 0 and
                // the known ntpID, so the caller gets a result instead of falling through to the
                // order-ID query.
                if (response.Error == null || NetopiaCodes.IsApproved(response.Error.Code))
                    return NetopiaPaymentData.FromPayment(response.Payment, netopiaOrderId, null)
                        ?? new NetopiaPaymentData { NetopiaStatus = 0, NtpId = ntpId };
            }
            catch (NetopiaException exception) when (_zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync($"NETOPIA status check failed for '{ntpId}' (HTTP {exception.Status}): {exception.Message}");
            }
        }

        if (!string.IsNullOrWhiteSpace(netopiaOrderId))
        {
            try
            {
                var response = await _apiClient.GetStatusAsync(settings, new NtpStatusRequest { PosId = settings.PosSignature.Trim(), OrderId = netopiaOrderId });
                // Unlike the ntpID path, a null from FromPayment is returned as it is.
                if (response.Error == null || NetopiaCodes.IsApproved(response.Error.Code))
                    return NetopiaPaymentData.FromPayment(response.Payment, netopiaOrderId, null);
            }
            catch (NetopiaException exception) when (_zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync($"NETOPIA status check failed for order ID '{netopiaOrderId}' (HTTP {exception.Status}): {exception.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Collects a previously authorized payment. The steps are: check credentials, resolve the
    /// ntpID, take the order lock, read the live status, capture a capped amount, then record the
    /// result as Paid with an order note.
    /// </summary>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError("Plugins.Payments.NETOPIA.Error.NoCredentialsCapture");
            return result;
        }

        try
        {
            var (transaction, ntpId, netopiaOrderId) = await ResolveTransactionAsync(order);
            // With no ntpID from either the transaction or the order, NETOPIA has no payment to
            // address, so capture stops here.
            if (string.IsNullOrWhiteSpace(ntpId))
            {
                result.AddError("Plugins.Payments.NETOPIA.Error.NoNTPIDOnOrder");
                return result;
            }

            // Serializes work on the same order GUID. If the lock isn't obtained within
            // NetopiaDefaults.OrderLockWaitMs, capture returns an error instead of waiting longer.
            using var orderLock = await NetopiaOrderLock.LockAsync(order.OrderGuid, NetopiaDefaults.OrderLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError("Plugins.Payments.NETOPIA.Error.OrderLockTimeout");
                return result;
            }

            // reconcile the live status first
            var current = await GetPaymentDataAsync(transaction, settings, ntpId, netopiaOrderId);
            // An already paid transaction counts as success: stored data is refreshed and the
            // result is marked Paid without a second capture call.
            if (current is { IsPaid: true })
            {
                orderLock.Dispose(); // UpdateTransactionDataAsync takes the order lock itself
                await UpdateTransactionDataAsync(transaction, current);
                ApplyResult(current, result, ref ntpId);
                await SaveOrderNoteAsync(order, $"NETOPIA capture: ntpID={ntpId} — operation already completed ({current.StatusText}).");
                return result;
            }
            // A null status passes this check, so capture goes ahead when the live status could
            // not be read; only a known non-authorized status stops it.
            if (current is { IsAuthorized: false })
            {
                result.AddError("NETOPIA: the operation cannot be completed (the transaction is " + current.StatusText + ").");
                return result;
            }

            // the amount to collect: the recorded authorized amount (never above it), else the order total
            decimal amount;
            string? currencyCode;
            if (transaction != null)
            {
                // With a stored transaction, the amount is the order total converted into the
                // currency that transaction was opened in; otherwise the amount and currency are
                // recomputed from the order and settings.
                amount = await GetOrderTotalInTransactionCurrencyAsync(transaction, order);
                currencyCode = transaction.CurrencyCode;
            }
            else
            {
                var (totalAmount, totalCurrency, _) = await GetOrderAmountAsync(order, settings);
                amount = totalAmount;
                currencyCode = totalCurrency?.CurrencyCode;
            }
            // Caps the amount at the recorded authorized amount once it is exceeded by more than
            // AmountTolerance. For example, authorized 100.00 and computed 100.50 with a tolerance
            // of 0.01 gives 100.00.
            if (transaction != null && amount > transaction.Amount + NetopiaDefaults.AmountTolerance)
                amount = transaction.Amount;

            NtpOperationResponse response;
            try
            {
                response = await _apiClient.CaptureAsync(settings, ntpId, amount);
            }
            catch (NetopiaException captureException)
            {
                // API errors become a result error; the details go to the log only when debug info
                // is on.
                if (_showDebugInfo)
                    await LogAsync($"Capture: order {order.Id}, ntpID={ntpId} - error_code={captureException.Status}. " +
                                                $"{captureException.Message}");
                result.AddError(DescribeOperationError("NETOPIA could not collect the amount from the cardholder", captureException));
                return result;
            }
            // A response that comes back without throwing can still be refused; that case is
            // reported with the text from DescribeOperationResponse.
            if (!IsOperationSuccessful(response, 3, 5))
            {
                result.AddError("NETOPIA could not collect the amount from the cardholder: " + DescribeOperationResponse(response));
                return result;
            }
            // When the response carries no payment data, the result is built from status 3 and the
            // ntpID already known.
            var captured = NetopiaPaymentData.FromPayment(response.Payment, netopiaOrderId, null)
                           ?? new NetopiaPaymentData { NetopiaStatus = 3, NtpId = ntpId };
            if (captured.NetopiaStatus == 0)
                captured.NetopiaStatus = 3; // a successful capture returns PAID; tolerate its absence

            // Must come before UpdateTransactionDataAsync, as in the already-paid branch;
            // otherwise that call would wait on a lock this method still holds.
            orderLock.Dispose();
            await UpdateTransactionDataAsync(transaction, captured);
            ApplyResult(captured, result, ref ntpId);
            await SaveOrderNoteAsync(order,
                $"NETOPIA capture: ntpID={ntpId} — collected {NetopiaAmount.Format(amount, currencyCode)} ({captured.StatusText}).");
            if (_showDebugInfo)
                await LogAsync($"Capture: order {order.Id}, ntpID={ntpId} - amount={amount} - {captured.StatusText}");
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogAsync($"Capture: order {order.Id} - {exc.Message}");
            // Any other failure becomes a result error, using the inner exception's message when
            // there is one, so the caller gets errors rather than an exception.
            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    /// <summary>
    /// Settings are loaded per store, so credentials and options can differ between stores.
    /// </summary>
    public virtual Task<NetopiaPaymentSettings> LoadSettingsAsync(int storeId) =>
        settingService.LoadSettingAsync<NetopiaPaymentSettings>(storeId);

    /// <summary>
    /// Null settings give false: the null-conditional makes PosSignature null, and the
    /// short-circuit skips ApiKey. Both values must be non-blank.
    /// </summary>
    public virtual bool HasCredentials(NetopiaPaymentSettings settings) =>
        !string.IsNullOrWhiteSpace(settings?.PosSignature) && !string.IsNullOrWhiteSpace(settings.ApiKey);

    public virtual string GetBaseUrl(NetopiaPaymentSettings settings) => _apiClient.GetBaseUrl(settings);

    /// <summary>
    /// The IPN callback address is the current store location followed by NetopiaDefaults.IpnRoute.
    /// </summary>
    public virtual string GetIpnUrl() => _webHelper.GetStoreLocation() + NetopiaDefaults.IpnRoute;

    /// <summary>
    /// A blank configured key falls back to the built-in default PEM; a configured key is trimmed.
    /// </summary>
    public virtual string GetPublicKeyPem(NetopiaPaymentSettings settings) =>
        string.IsNullOrWhiteSpace(settings?.PublicKey) ? NetopiaDefaults.DefaultPublicKeyPem : settings.PublicKey.Trim();

    /// <summary>
    /// Splits on comma, semicolon or space, trims, upper-cases and removes duplicates; for example,
    /// "ron; eur,RON" gives RON, EUR. A blank setting uses the default list.
    /// </summary>
    public virtual IList<string> GetSupportedCurrencies(NetopiaPaymentSettings settings) =>
        (string.IsNullOrWhiteSpace(settings?.SupportedCurrencies) ? NetopiaDefaults.DefaultSupportedCurrencies : settings.SupportedCurrencies)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.Trim().ToUpperInvariant()).Distinct().ToList();

    /// <summary>
    /// Compares case-insensitively through the upper-cased list; a blank code is never supported.
    /// </summary>
    public virtual bool IsCurrencySupported(NetopiaPaymentSettings settings, string currencyCode) =>
        !string.IsNullOrWhiteSpace(currencyCode) && GetSupportedCurrencies(settings).Contains(currencyCode.Trim().ToUpperInvariant());

    /// <summary>
    /// Charges in the customer's working currency only when multi-currency is on and that currency
    /// is supported. Otherwise it uses the primary store currency if that is supported, else null.
    /// </summary>
    public virtual async Task<Currency> GetChargeCurrencyAsync(NetopiaPaymentSettings settings, Currency workingCurrency)
    {
        if (settings.SupportMultiCurrency && workingCurrency != null && IsCurrencySupported(settings, workingCurrency.CurrencyCode))
            return workingCurrency;

        var primaryCurrency = await GetPrimaryStoreCurrencyAsync();
        return primaryCurrency != null && IsCurrencySupported(settings, primaryCurrency.CurrencyCode) ? primaryCurrency : null;
    }

    public virtual async Task<(decimal chargeAmount, Currency chargeCurrency, decimal exchangeRate)>
        GetOrderAmountAsync(Order order, NetopiaPaymentSettings settings, decimal? primaryAmount = null)
    {
        // The order's customer currency code is resolved and offered as the working currency.
        var currency = await GetChargeCurrencyAsync(settings, await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode));
        var rate = currency == null ? decimal.One : await GetTransactionCurrencyRateAsync(currency.CurrencyCode, order, decimal.One);

        // primaryAmount replaces OrderTotal when given. For example, a total of 100 at rate 4.97
        // gives 497 before RoundAmountAsync; with no charge currency the rate is 1.
        return (await RoundAmountAsync((primaryAmount ?? order.OrderTotal) * rate, currency), currency, rate);
    }

    public virtual async Task ReconcileAsync()
    {
        // One reference time is shared by the expiry window, the reconcile window and the refund
        // pass.
        var now = DateTime.UtcNow;
        var expired = await _transactionService.ExpireTransactionsAsync(now.AddHours(-NetopiaDefaults.ReconcileMaxAgeHours));
        // Takes at most ReconcileBatchSize transactions aged between ReconcileMinAgeMinutes and
        // ReconcileMaxAgeHours, so very recent ones are not polled yet.
        var transactions = await _transactionService.GetTransactionsToReconcileAsync(now.AddHours(-NetopiaDefaults.ReconcileMaxAgeHours),
            now.AddMinutes(-NetopiaDefaults.ReconcileMinAgeMinutes), NetopiaDefaults.ReconcileBatchSize);
        await LogAsync($"Reconcile: {expired} expired, {transactions.Count} to check");

        foreach (var transaction in transactions)
        {
            try
            {
                // A null status means NETOPIA returned nothing usable; the transaction is skipped
                // in this run.
                var data = await GetPaymentDataAsync(transaction);
                if (data == null)
                    continue;

                // a payment that no order can take is given back (AutoRefundUnusedPayments) by the confirm path
                if (data.IsPaid || data.IsAuthorized)
                    await ProcessConfirmedPaymentAsync(transaction, data, SourceAuto);
                else if (data.IsDeclined)
                    await ProcessDeclinedPaymentAsync(transaction, data, SourceAuto);
                else if (data.IsRefund)
                    await HandleOrderRefundedAsync(transaction, data, SourceAuto);
                else
                    await SyncOrderFromNetopiaAsync(transaction, data, SourceAuto);
            }
            catch (Exception exception)
            {
                // Failures are caught per transaction, so one bad transaction does not stop the
                // rest of the batch or the refund pass.
                await _logger.ErrorAsync($"NETOPIA: reconcile of {DescribeTransaction(transaction)} failed. {exception.Message}", exception);
            }
        }

        // Requested refunds are handled after the batch, with LoadSettingsAsync passed as the
        // per-store settings loader.
        await ReconcileRequestedRefundsAsync(now, LoadSettingsAsync);
    }

    /// <summary>
    /// A 409 from NETOPIA triggers a new NETOPIA order ID and another attempt, up to
    /// MaxOrderAttempts; a 409 on the last attempt propagates. On success it stores the ntpID, the
    /// payment URL and the status, and marks the transaction Started.
    /// </summary>
    private async Task<string> StartWithRetryAsync(NetopiaPaymentSettings settings, NetopiaTransaction transaction, NtpStartRequest request, string prefix)
    {
        // The row is inserted before any API call, so it exists even if every start attempt fails.
        await _transactionService.InsertTransactionAsync(transaction);
        for (var attempt = 1; ; attempt++)
        {
            NtpStartResponse response;
            try
            {
                response = await _apiClient.StartAsync(settings, request);
            }
            catch (NetopiaException exception) when (exception.Status == 409 && attempt < NetopiaDefaults.MaxOrderAttempts)
            {
                // NETOPIA already knows this orderID: send the payment again under a new one
                await RenewNetopiaOrderIdAsync(transaction, prefix, request);
                continue;
            }

            // The URL comes from the payment, else from the customer action; with neither, it
            // throws with NETOPIA's error code attached.
            var paymentUrl = response.Payment?.PaymentUrl ?? response.CustomerAction?.Url;
            if (string.IsNullOrWhiteSpace(paymentUrl))
                throw new NetopiaException(NetopiaError.Api, $"NETOPIA start: no payment URL. {response.Error?.Code} {response.Error?.Message}", response.Error?.Code, null);

            transaction.NtpId = response.Payment?.NtpId;
            transaction.PaymentUrl = paymentUrl;
            // Keeps the previous NETOPIA status when the response carries none.
            transaction.NetopiaStatus = response.Payment?.Status ?? transaction.NetopiaStatus;
            transaction.Status = NetopiaTransactionStatus.Started;
            await _transactionService.UpdateTransactionAsync(transaction);

            return paymentUrl;
        }
    }

    /// <summary>
    /// Prefers the ntpID that NETOPIA returned and writes it back through ref, so later notes and
    /// logs use it; the result is always set to Paid.
    /// </summary>
    private static void ApplyResult(NetopiaPaymentData data, CapturePaymentResult result, ref string ntpId)
    {
        ntpId = data.NtpId ?? ntpId;
        result.CaptureTransactionId = ntpId;
        result.CaptureTransactionResult = PaymentSummary(data);
        result.NewPaymentStatus = PaymentStatus.Paid;
    }

    /// <summary>
    /// Chargebacks go through the same order sync used for statuses with no specific handler.
    /// </summary>
    private Task ProcessChargebackPaymentAsync(NetopiaTransaction transaction, NetopiaPaymentData data, string source) =>
        SyncOrderFromNetopiaAsync(transaction, data, source);

    /// <summary>
    /// A refund is open only while it is still Requested and was created within
    /// RefundReconcileMaxAgeDays of now.
    /// </summary>
    private static bool IsOpenAsyncRefund(NetopiaRefund refund, DateTime now) =>
        refund.Status == NetopiaRefundStatus.Requested && refund.CreatedOnUtc >= now.AddDays(-NetopiaDefaults.RefundReconcileMaxAgeDays);

    /// <summary>
    /// The name falls back to the code when truncation gives null. VAT is the given rate or,
    /// failing that, derived from gross over net: price 121 and net 100 give (1.21 - 1) * 100 = 21.
    /// A net of zero or less gives 0.
    /// </summary>
    private static NtpProduct CreateNetopiaProduct(string name, string code, string category, decimal price, decimal net, decimal? taxRate) => new()
    {
        Name = NetopiaTextHelper.Truncate(name, NetopiaDefaults.ProductNameMaxLength) ?? code,
        Code = NetopiaTextHelper.Truncate(code, NetopiaDefaults.ProductCodeMaxLength),
        Category = category,
        Price = NetopiaAmount.Round(price),
        Vat = NetopiaAmount.Round(taxRate ?? (net > decimal.Zero ? (price / net - decimal.One) * 100 : decimal.Zero))
    };

    /// <summary>
    /// Gives a log-friendly label and accepts a null transaction.
    /// </summary>
    private static string DescribeTransaction(NetopiaTransaction transaction) =>
        transaction == null ? "(no transaction)" : $"#{transaction.Id} (orderID {transaction.NetopiaOrderId}, ntpID {transaction.NtpId})";
}

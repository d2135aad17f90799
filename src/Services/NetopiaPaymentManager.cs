using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using MelveVo.Plugin.Payments.NETOPIAPayments.Models;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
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
    bool isAuthorize,
    ZENDATRALogger zendatraLogger) : INetopiaPaymentManager
{
    private const string SourceApi = "api";
    private const string SourceIpn = "ipn";
    private const string SourceAuto = "auto";
    private const string ConfirmedByNetopiaMark = "[confirmed by NETOPIA]";
    private const string ManualOperationMessage = "NETOPIA does not offer this operation through the API for your POS (yet): do it in the NETOPIA admin, then use the offline button in nopCommerce.";

    private async Task<(NetopiaTransaction transaction, string? ntpId, string? netopiaOrderId)> ResolveTransactionAsync(Order order)
    {
        var transaction = await netopiaTransactionService.GetByOrderIdAsync(order.Id);
        if (transaction == null)
        {
            var related = await netopiaTransactionService.GetRelatedRowByOrderAsync(order.OrderGuid);
            if (related != null)
                transaction = await netopiaTransactionService.GetByNpnIdAsync("NTP", related.NetopiaOrderId);
        }

        var ntpId = transaction?.NtpId ?? order.AuthorizationTransactionId;
        var netopiaOrderId = transaction?.NetopiaOrderId;
        if (string.IsNullOrWhiteSpace(netopiaOrderId))
            netopiaOrderId = (await netopiaTransactionService.GetRelatedRowByOrderAsync(order.OrderGuid))?.NetopiaOrderId;

        return (transaction, ntpId, netopiaOrderId);
    }

    private async Task<NetopiaPaymentData?> ReconcileStatusAsync(NetopiaPaymentSettings settings, string? ntpId, string? netopiaOrderId)
    {
        if (!string.IsNullOrWhiteSpace(ntpId))
        {
            try
            {
                var response = await netopiaApiClient.GetStatusAsync(settings, ntpId);
                if (response.ErrorCode == 0)
                    return NetopiaPaymentData.FromPayment(response.Payment, netopiaOrderId, null)
                        ?? new NetopiaPaymentData { NetopiaStatus = 0, NtpId = ntpId };
            }
            catch (NetopiaException whole) when (zendatraLogger != null)
            {
                await zendatraLogger.LogAsync($"NETOPIA status check failed for '{ntpId}' (HTTP {whole.Status}): {whole.Message}");
            }
        }

        if (!string.IsNullOrWhiteSpace(netopiaOrderId))
        {
            try
            {
                var response = await netopiaApiClient.GetStatusByOrderIdAsync(settings, netopiaOrderId);
                if (response.ErrorCode == 0)
                    return NetopiaPaymentData.FromPayment(response.Payment, netopiaOrderId, null);
            }
            catch (NetopiaException whole) when (zendatraLogger != null)
            {
                await zendatraLogger.LogAsync($"NETOPIA status check failed for order ID '{netopiaOrderId}' (HTTP {whole.Status}): {whole.Message}");
            }
        }

        return null;
    }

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
            if (string.IsNullOrWhiteSpace(ntpId))
            {
                result.AddError("Plugins.Payments.NETOPIA.Error.NoNTPIDOnOrder");
                return result;
            }

            using var orderLock = await NetopiaOrderLock.LockAsync(order.OrderGuid, NetopiaDefaults.OrderLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError("Plugins.Payments.NETOPIA.Error.OrderLockTimeout");
                return result;
            }

            // reconcile the live status first
            var current = await ReconcileStatusAsync(settings, transaction, ntpId, netopiaOrderId);
            if (current is { IsPaid: true })
            {
                await PersistStatusAsync(transaction, current);
                ApplyResult(current, result, ref ntpId);
                await SaveOrderNoteAsync(order, $"NETOPIA capture: ntpID={ntpId} — operation already completed ({current.StatusText}).");
                return result;
            }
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
                amount = await CaptureAmountAsync(order, transaction);
                currencyCode = transaction.CurrencyCode;
            }
            else
            {
                var (totalAmount, totalCurrency, _) = await GetOrderAmountAsync(order, settings);
                amount = totalAmount;
                currencyCode = totalCurrency?.CurrencyCode;
            }
            if (transaction != null && amount > transaction.Amount + NetopiaDefaults.AmountTolerance)
                amount = transaction.Amount;

            NtpOperationResponse response;
            try
            {
                response = await netopiaApiClient.CaptureAsync(settings, ntpId, amount);
            }
            catch (NetopiaException captureException)
            {
                if (isAuthorize)
                    await LogMessageSilentAsync($"Capture: order {order.Id}, ntpID={ntpId} - error_code={captureException.Status}. " +
                                                $"{captureException.Message}");
                result.AddError(FriendlyMessage("NETOPIA could not collect the amount from the cardholder", captureException));
                return result;
            }
            if (!IsOperationSuccessful(response, 3, 5))
            {
                result.AddError("NETOPIA could not collect the amount from the cardholder: " + DescribeResponse(response));
                return result;
            }
            var captured = NetopiaPaymentData.FromPayment(response.Payment, netopiaOrderId, null)
                           ?? new NetopiaPaymentData { NetopiaStatus = 3, NtpId = ntpId };
            if (captured.NetopiaStatus == 0)
                captured.NetopiaStatus = 3; // a successful capture returns PAID; tolerate its absence

            await PersistStatusAsync(transaction, captured);
            ApplyResult(captured, result, ref ntpId);
            await SaveOrderNoteAsync(order,
                $"NETOPIA capture: ntpID={ntpId} — collected {NetopiaAmount.Format(amount, currencyCode)} ({captured.StatusText}).");
            if (isAuthorize)
                await LogMessageSilentAsync($"Capture: order {order.Id}, ntpID={ntpId} - amount={amount} - {captured.StatusText}");
        }
        catch (Exception exc)
        {
            if (isAuthorize)
                await LogMessageSilentAsync($"Capture: order {order.Id} - {exc.Message}");
            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }
}

/*
 * Receives and verifies NETOPIA payment notifications and dispatches them by payment state.
 * VerifyIpnAsync parses the raw body, finds the transaction in order to pick its store's settings,
 * and checks the token against the raw bytes. ProcessIpnAsync then maps the payload to
 * NetopiaPaymentData and routes it to confirmation, decline, refund, chargeback or a plain data
 * update. ProcessDeclinedPaymentAsync works under a lock keyed by the cart guid.
 * GetPaymentDataAsync queries the status API and discards answers that belong to another order or
 * payment. GetNopCommerceOrderAsync finds an order by guid, with retries.
 */
using Newtonsoft.Json;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Service comun pentru payment manager. Il foloseste atat procesatorul de plata, cat si webhook-ul IPN.
/// </summary>
public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    public virtual async Task ProcessDeclinedPaymentAsync(NetopiaTransaction transaction, NetopiaPaymentData data, string source)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(data);
        // The lock is keyed by the cart guid, so handlers for the same cart that use this lock run
        // one at a time.
        using (await NetopiaOrderLock.LockAsync(transaction.OrderGuid, NetopiaDefaults.OrderLockWaitMs))
        {
            // The transaction is read again inside the lock because the instance passed in may be
            // stale by the time the lock is acquired.
            NetopiaTransaction? current = await _transactionService.GetTransactionByIdAsync(transaction.Id);
            if (current == null)
            {
                return;
            }

            // Paid, Refunded and Rejected keep their status; a late decline only refreshes the
            // stored NETOPIA data.
            if (current.Status == NetopiaTransactionStatus.Paid || current.Status == NetopiaTransactionStatus.Refunded
                || current.Status == NetopiaTransactionStatus.Rejected)
            {
                ApplyDataToTransaction(current, data);
                await _transactionService.UpdateTransactionAsync(current);
                await LogAsync($"Notification ignored {source} – {DescribeTransaction(current)}, NETOPIA: {data.StatusText}, transactia nu mai accepta statusuri terminale: {current.Status}");
                return;
            }

            bool wasAuthorized = current.Status == NetopiaTransactionStatus.Authorized;
            // first is false only when the transaction is already Declined with the same NETOPIA
            // status. In that case the data is saved but the order is left alone, so repeated
            // notifications add no duplicate notes.
            bool first = current.Status != NetopiaTransactionStatus.Declined
                || current.NetopiaStatus != data.NetopiaStatus;
            ApplyDataToTransaction(current, data);
            current.Status = NetopiaTransactionStatus.Declined;
            current.Note = "NETOPIA: " + data.StatusText + (string.IsNullOrWhiteSpace(data.Message) ? "" : " – " + data.Message);
            await _transactionService.UpdateTransactionAsync(current);
            if (_showDebugInfo)
            {
                await LogAsync($"Notification ignored {source} – {DescribeTransaction(current)}, {current.Note}");
            }

            if (!first)
            {
                return;
            }

            Order? order = await GetOrderByTransactionAsync(current);
            if (order == null)
            {
                return;
            }

            // An earlier authorization is voided offline when the order service allows it;
            // otherwise the code falls through to the note below.
            if (wasAuthorized && _orderProcessingService.CanVoidOffline(order))
            {
                await _orderProcessingService.VoidOfflineAsync(order);
                await SaveOrderNoteAsync(order, $"NETOPIA: tranzactia {DescribeTransaction(current)} declinata ({data.StatusText}). Autorizarea a fost anulata automat.",
                    displayToCustomer: false);
                return;
            }

            // Only BeforePayment orders still Pending get a note; in any other case the order is
            // left untouched.
            if (current.Mode == CreateOrderMode.BeforePayment && order.PaymentStatus == PaymentStatus.Pending)
            {
                await SaveOrderNoteAsync(order, $"NETOPIA: tranzactia {DescribeTransaction(current)} declinata la {current.Note} ({source})" +
                    ". Autorizarea inca nu a putut fi anulata automat de la NETOPIA.",
                    displayToCustomer: false);
            }
        }
    }

    /// <summary>
    /// Returns null when the store has no credentials, when NETOPIA answers with a validation or
    /// not-found error, when the response cannot be mapped, or when the ids do not match. Other
    /// NetopiaException kinds propagate to the caller.
    /// </summary>
    public virtual async Task<NetopiaPaymentData?> GetPaymentDataAsync(NetopiaTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        NetopiaPaymentSettings settings = await LoadSettingsAsync(transaction.StoreId);
        if (!HasCredentials(settings))
        {
            return null;
        }

        NtpStatusResponse response;
        try
        {
            response = await _apiClient.GetStatusAsync(settings, new NtpStatusRequest
            {
                PosId = settings.PosSignature.Trim(),
                NtpId = transaction.NtpId ?? "",
                OrderId = transaction.NetopiaOrderId
            });
        }
        catch (NetopiaException exc) when (exc.IsValidation || exc.IsNotFound)
        {
            await LogAsync($"{DescribeTransaction(transaction)}: status NETOPIA indisponibil – {exc.Message}");
            return null;
        }

        NetopiaPaymentData? data = NetopiaPaymentData.FromStatus(response);
        if (data == null)
        {
            return null;
        }

        // Returned data for another merchant order is discarded; a blank order id in the response
        // skips this check.
        if (!string.IsNullOrWhiteSpace(data.NetopiaOrderId) &&
            !string.Equals(data.NetopiaOrderId, transaction.NetopiaOrderId, StringComparison.OrdinalIgnoreCase))
        {
            await _logger.WarningAsync($"{DescribeTransaction(transaction)}: NETOPIA a returnat date pentru comanda " +
                $"{data.NetopiaOrderId}/{data.NtpId} – nu se potrivesc cu tranzactia");
            return null;
        }

        // Payment ids are compared only when both sides have one, so a transaction that never
        // received an NtpId accepts the one NETOPIA reports.
        if (!string.IsNullOrWhiteSpace(transaction.NtpId) && !string.IsNullOrWhiteSpace(data.NtpId) &&
            !string.Equals(data.NtpId, transaction.NtpId, StringComparison.OrdinalIgnoreCase))
        {
            await _logger.WarningAsync($"{DescribeTransaction(transaction)}: ID plata diferit ({data.NtpId}) " +
                $"– probabil ca s-a facut plata cu alta tranzactie");
            return null;
        }

        return data;
    }

    /// <summary>
    /// An empty guid returns null without a query.
    /// </summary>
    public virtual async Task<Order?> GetNopCommerceOrderAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
        {
            return null;
        }

        Order? order = await _orderService.GetOrderByGuidAsync(orderGuid);
        // Up to OrderLookupRetries extra lookups are made, each after OrderLookupDelayMs. The
        // total wait is therefore at most their product, and none when the first lookup succeeds.
        for (int attempt = 0; order == null && attempt < NetopiaDefaults.OrderLookupRetries; attempt++)
        {
            await Task.Delay(NetopiaDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }

        if (order != null)
        {
            order = await _orderService.GetOrderByIdAsync(order.Id);
        }

        return order;
    }

    /// <summary>
    /// A valid token returns a null result, which means the caller may continue; an invalid one
    /// returns BadToken. The parsed notification is returned in both cases.
    /// </summary>
    public virtual async Task<(NetopiaIpnResult? Result, NtpNotifyRequest? Ipn, NetopiaJwtHelper.Result Verification)>
        VerifyIpnAsync(string? token, byte[] rawBody)
    {
        // Malformed or empty JSON does not stop the call. The notification stays null and
        // verification still runs with the current store's settings.
        rawBody ??= Array.Empty<byte>();
        NtpNotifyRequest? ipn = null;
        try
        {
            string json = System.Text.Encoding.UTF8.GetString(rawBody);
            if (!string.IsNullOrWhiteSpace(json))
            {
                ipn = JsonConvert.DeserializeObject<NtpNotifyRequest>(json, JsonSettings);
            }
        }
        catch (Exception exc)
        {
            await LogAsync("IPN: JSON malformat – " + exc.Message);
            ipn = null;
        }

        NetopiaTransaction? transaction = ipn == null ? null : await FindTransactionAsync(ipn.Order?.OrderId,
            ipn.Payment?.NtpId);
        int storeId = transaction?.StoreId ?? (await _storeContext.GetCurrentStoreAsync()).Id;
        NetopiaPaymentSettings settings = await LoadSettingsAsync(storeId);
        // Verification uses the raw bytes received, not a re-serialized object, so the check
        // covers exactly the body NETOPIA sent.
        NetopiaJwtHelper.Result verification = NetopiaJwtHelper.Verify(token, rawBody, settings.PosSignature,
            GetPublicKeyPem(settings),
            NetopiaDefaults.IpnIssuer, NetopiaDefaults.IpnExpLeewaySeconds, DateTime.UtcNow);
        if (_showDebugInfo)
        {
            await LogAsync($"Store {storeId} – {DescribeTransaction(transaction)}" +
                $", cheie {(string.IsNullOrWhiteSpace(settings.PublicKey) ? "NETOPIA"
                : NetopiaTextHelper.MaskLong(settings.PublicKey))} -> {verification}");
        }

        if (!verification.IsValid)
        {
            return (NetopiaIpnResult.BadToken(verification.Error), ipn, verification);
        }

        return (null, ipn, verification);
    }

    /// <summary>
    /// Each return gives Ok, so NETOPIA gets an acknowledgement even for notifications that are
    /// ignored or only logged.
    /// </summary>
    public virtual async Task<NetopiaIpnResult> ProcessIpnAsync(NtpNotifyRequest ipn, string raw,
        string remoteIp)
    {
        string? netopiaOrderId = ipn?.Order?.OrderId;
        string? ntpId = ipn?.Payment?.NtpId;
        if (ipn?.Payment == null)
        {
            await _logger.ErrorAsync($"IPN: date lipsa, comanda: {remoteIp} – {raw}");
            return NetopiaIpnResult.Ok();
        }

        NetopiaTransaction? transaction = await FindTransactionAsync(netopiaOrderId, ntpId);
        if (transaction == null)
        {
            await LogAsync($"IPN: tranzactie inexistenta – order: {netopiaOrderId} / ntpID: {ntpId}");
            return NetopiaIpnResult.Ok();
        }

        NetopiaPaymentSettings settings = await LoadSettingsAsync(transaction.StoreId);
        // Without merchant credentials the notification changes nothing; the payment is handled
        // only after a later verification of the transaction.
        if (!HasCredentials(settings))
        {
            await LogAsync($"IPN: plata fara credentiale merchant NETOPIA – order nop: {DescribeTransaction(transaction)} – tratata doar dupa verificarea tranzactiei. "
                + $"StoreId: {transaction.StoreId}");
            return NetopiaIpnResult.Ok();
        }

        NetopiaPaymentData data = NetopiaPaymentData.FromIpn(ipn);
        // Paid and authorized states are checked first, then declined, refund and chargeback. Any
        // other state only refreshes the stored transaction data.
        if (data.IsPaid || data.IsAuthorized)
        {
            NetopiaConfirmResult confirm = await ProcessConfirmedPaymentAsync(transaction, data,
                "IPN");
            if (_showDebugInfo)
            {
                await LogAsync($"Notificare tranzactie: {DescribeTransaction(transaction)}, NETOPIA: {data.StatusText}, Rezultat: {confirm.State}, Comanda: {confirm.Order?.Id}");
            }
        }
        else if (data.IsDeclined)
        {
            await ProcessDeclinedPaymentAsync(transaction, data, "IPN");
        }
        else if (data.IsRefund)
        {
            await HandleOrderRefundedAsync(transaction, data, "IPN");
        }
        else if (data.IsChargeback)
        {
            await ProcessChargebackPaymentAsync(transaction, data, "IPN");
        }
        else
        {
            await UpdateTransactionDataAsync(transaction, data);
            await LogAsync($"Notificare tranzactie: {DescribeTransaction(transaction)}, NETOPIA: {data.StatusText} (inca in curs inca)");
        }

        return NetopiaIpnResult.Ok();
    }
}

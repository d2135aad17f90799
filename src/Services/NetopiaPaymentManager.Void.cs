/*
 * Voids a NETOPIA authorization for a store order and serializes confirmation handling per order.
 * VoidAsync checks the store's credentials, resolves the authorized transaction, takes the order
 * lock and reads the current payment data. It then either records a declined payment as voided
 * without calling the gateway, rejects paid or unknown states, or calls the void endpoint and
 * stores the result. ApplyDataToTransaction copies only populated fields onto the local record,
 * and PaymentSummary formats a short status line. ProcessConfirmedPaymentAsync runs
 * ConfirmOrderAsync under both the order lock and the locker, and if the locker does not run it,
 * polls until the order exists.
 */
using System.Runtime.ExceptionServices;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Manages NETOPIA payment operations.
/// </summary>
public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    #region Methods

    /// <summary>
    /// Voids a NETOPIA payment authorization for the specified order.
    /// </summary>
    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;

        // Settings come from the order's store; without credentials the method returns before any
        // lookup or gateway call.
        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError("Plugins.Payments.NETOPIAPayments.Credentials.Missing");
            return result;
        }

        try
        {
            // An empty ntpId means no gateway identifier is known, so there is nothing to void.
            var (transaction, ntpId, netopiaOrderId) = await ResolveAuthorizedTransactionAsync(order);
            if (string.IsNullOrWhiteSpace(ntpId))
            {
                result.AddError("Plugins.Payments.NETOPIAPayments.Void.MissingTransaction");
                return result;
            }

            // The lock is keyed by the order GUID and waits at most OrderLockWaitMs; if it is not
            // entered, a pending error is returned instead of running alongside another operation
            // on the same order.
            using var orderLock = await NetopiaOrderLock.LockAsync(order.OrderGuid, NetopiaDefaults.OrderLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError("Plugins.Payments.NETOPIAPayments.Order.Pending");
                return result;
            }

            var data = await GetPaymentDataAsync(transaction, settings, ntpId, netopiaOrderId);

            // We only call the NETOPIA void endpoint when the transaction currently holds an authorization hold.
            if (data is { IsDeclined: true })
            {
                orderLock.Dispose(); // UpdateTransactionDataAsync takes the order lock itself
                await UpdateTransactionDataAsync(transaction, data);

                // A declined payment is marked Voided locally, with the local record updated and a
                // note saved, and no void request is sent.
                result.NewPaymentStatus = PaymentStatus.Voided;

                await SaveOrderNoteAsync(order, $"Plugins.Payments.NETOPIAPayments.Void.Note ({ntpId}: {data.StatusText})", false, false);

                return result;
            }

            // Property patterns never match null, so when data is null none of these three checks
            // fires and the void endpoint is still called.
            if (data is { IsPaid: true })
            {
                result.AddError("Plugins.Payments.NETOPIAPayments.Void.PaidCannotRefund (" + data.StatusText + ")");
                return result;
            }

            // Reaching here with IsAuthorized false means the payment is neither declined nor
            // paid, so it is reported with its status text.
            if (data is { IsAuthorized: false })
            {
                result.AddError("Plugins.Payments.NETOPIAPayments.Void.UnknownStatus (" + data.StatusText + ")");
                return result;
            }

            NtpOperationResponse voidResponse;
            try
            {
                // Only NetopiaException is handled here; any other exception falls through to the
                // outer catch.
                voidResponse = await _apiClient.VoidAsync(settings, ntpId);
            }
            catch (NetopiaException ex)
            {
                if (_showDebugInfo)
                {
                    await LogAsync($"NETOPIA void failed order={order.Id} ntpId={ntpId} http={ex.Status}: {ex.Message}");
                }

                result.AddError(DescribeOperationError("Plugins.Payments.NETOPIAPayments.Void.Error", ex));
                return result;
            }

            // Success is judged against status 4, the same value assigned below when the response
            // carries no status.
            if (!IsOperationSuccessful(voidResponse, 4))
            {
                result.AddError("Plugins.Payments.NETOPIAPayments.Void.Failed: " + DescribeOperationResponse(voidResponse));
                return result;
            }

            // When no payment data can be built from the response, a minimal record with status 4
            // and the known ntpId is used so the local transaction still records the void.
            var voidedData = NetopiaPaymentData.FromPayment(voidResponse.Payment, netopiaOrderId, null);
            if (voidedData == null)
            {
                voidedData = new NetopiaPaymentData();
                voidedData.NetopiaStatus = 4;
                voidedData.NtpId = ntpId;
            }

            // In case we do not receive any status, assume the void was successful.
            if (voidedData.NetopiaStatus == 0)
            {
                voidedData.NetopiaStatus = 4;
            }

            // As in the declined branch, the lock is released before UpdateTransactionDataAsync
            // runs.
            orderLock.Dispose();
            await UpdateTransactionDataAsync(transaction, voidedData);

            result.NewPaymentStatus = PaymentStatus.Voided;

            await SaveOrderNoteAsync(order, $"Plugins.Payments.NETOPIAPayments.Void.Note ({ntpId}, {voidedData.StatusText})", false, false);

            if (_showDebugInfo)
            {
                await LogAsync($"NETOPIA voided order={order.Id} ntpId={ntpId} status={voidedData.StatusText}");
            }
        }
        catch (Exception ex)
        {
            if (_showDebugInfo)
            {
                await LogAsync($"NETOPIA void error order={order.Id}: {ex.Message}");
            }

            // The inner exception's message is preferred when there is one, so a wrapped failure
            // reports its underlying cause.
            result.AddError(ex.InnerException?.Message ?? ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Writes NETOPIA NTP identifiers, status and display fields to the local transaction record.
    /// </summary>
    private static void ApplyDataToTransaction(NetopiaTransaction transaction, NetopiaPaymentData data)
    {
        // Null data leaves the transaction unchanged.
        if (data == null)
        {
            return;
        }

        // NtpId is filled only when the record has none yet, so an existing identifier is never
        // overwritten.
        if (string.IsNullOrWhiteSpace(transaction.NtpId) && !string.IsNullOrWhiteSpace(data.NtpId))
        {
            transaction.NtpId = data.NtpId;
        }

        // This check and the ones below copy a field only when data has a value (status above
        // zero, non-blank strings), so a partial update keeps earlier values.
        if (data.NetopiaStatus > 0)
        {
            transaction.NetopiaStatus = data.NetopiaStatus;
        }

        if (!string.IsNullOrWhiteSpace(data.Method))
        {
            transaction.NetopiaMethod = data.Method;
        }

        if (!string.IsNullOrWhiteSpace(data.PanMasked))
        {
            transaction.PanMasked = data.PanMasked;
        }

        if (!string.IsNullOrWhiteSpace(data.Rrn))
        {
            transaction.Rrn = data.Rrn;
        }

        if (!string.IsNullOrWhiteSpace(data.Message))
        {
            transaction.Message = data.Message;
        }
    }

    /// <summary>
    /// Builds a short status summary, truncated to 200 characters.
    /// </summary>
    private static string PaymentSummary(NetopiaPaymentData data)
    {
        // Example: StatusText "X", Rrn "123" and a blank AuthCode give "Stare: X, RRN 123".
        var value = $"Stare: {data.StatusText}";
        if (!string.IsNullOrWhiteSpace(data.Rrn))
        {
            value += $", RRN {data.Rrn}";
        }

        if (!string.IsNullOrWhiteSpace(data.AuthCode))
        {
            value += $", cod autorizare {data.AuthCode}";
        }

        return NetopiaTextHelper.Truncate(value, 200);
    }

    /// <summary>
    /// Serializes confirm processing for one order. When another process holds the order, waits for the order to appear
    /// and returns a busy result.
    /// </summary>
    public virtual async Task<NetopiaConfirmResult> ProcessConfirmedPaymentAsync(NetopiaTransaction transaction, NetopiaPaymentData data, string source)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(data);

        // The order lock and the locker key both derive from the order GUID, so confirmations for
        // the same order run one after another.
        using (await NetopiaOrderLock.LockAsync(transaction.OrderGuid, NetopiaDefaults.OrderLockWaitMs))
        {
            NetopiaConfirmResult result = null;
            Exception error = null;

            // PerformActionWithLockAsync reports whether the action ran; its lock expires after
            // CreateOrderLockSeconds.
            var performed = await _locker.PerformActionWithLockAsync(
                string.Format(NetopiaDefaults.CreateOrderLockKey, transaction.OrderGuid),
                TimeSpan.FromSeconds(NetopiaDefaults.CreateOrderLockSeconds),
                async () =>
                {
                    try
                    {
                        // Exceptions are caught inside the delegate so the locker call itself
                        // completes, then they are rethrown below.
                        result = await ConfirmOrderAsync(transaction.Id, data, source);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                });

            if (error != null)
            {
                // ExceptionDispatchInfo rethrows the captured exception with its original stack
                // trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }

            if (performed)
            {
                // A null result from ConfirmOrderAsync becomes a Final result with no order data.
                return result ?? NetopiaConfirmResult.Final(null, null, false);
            }
        }

        // Reached when the locker did not run the action; polls up to CreateOrderWaitRetries
        // times, each after CreateOrderWaitDelayMs, returning Busy with the order as soon as one
        // exists for the GUID.
        for (var i = 0; i < NetopiaDefaults.CreateOrderWaitRetries; i++)
        {
            await Task.Delay(NetopiaDefaults.CreateOrderWaitDelayMs);

            var order = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
            if (order != null)
            {
                return NetopiaConfirmResult.Busy(order);
            }
        }

        // The seconds figure uses integer division; for example, 3 retries at 500 ms gives 1500 /
        // 1000 and logs 1 second.
        await LogAsync($"NETOPIA {source} confirm busy: no order for {DescribeTransaction(transaction)} after {NetopiaDefaults.CreateOrderWaitRetries * NetopiaDefaults.CreateOrderWaitDelayMs / 1000} seconds");

        // Busy with a null order means no order appeared within the wait.
        return NetopiaConfirmResult.Busy(null);
    }

    #endregion
}

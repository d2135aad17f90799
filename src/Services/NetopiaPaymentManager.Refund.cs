/*
 * Issues a refund through the NETOPIA credit API for a refund request and maps the outcome to a
 * payment status. The paid amount and gateway ids come from a paid stored transaction, or from the
 * order's capture data when there is none. Under the per-order lock, it works out what is still
 * refundable, validates the amount and a double-click window, calls the API and records a
 * NetopiaRefund row. A transport failure is stored as a Requested refund for the reconciliation
 * pass to check. Failures come back as result errors, not exceptions.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Newtonsoft.Json;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public partial class NetopiaPaymentManager : INetopiaPaymentManager
    {
        #region Refund

        public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            var order = refundPaymentRequest.Order;
            var settings = await LoadSettingsAsync(order.StoreId);
            if (!HasCredentials(settings))
            {
                result.AddError("PaymentNetopia.Refund.NotConfigured");
                return result;
            }

            try
            {
                // Transactions found by order id and by order GUID are merged. The first one that
                // is paid and has an NTP id supplies the gateway data, so an entry that appears in
                // both lists does no harm.
                var all = (await _transactionService.GetTransactionsByOrderIdAsync(order.Id)).Concat(
                    await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid)).ToList();
                var transaction = all.FirstOrDefault(t =>
                    t.Status == NetopiaTransactionStatus.Paid && !string.IsNullOrWhiteSpace(t.NtpId));
                string ntpId;
                string netopiaOrderId;
                string currencyCode;
                decimal transactionRate;
                decimal paid;
                if (transaction != null)
                {
                    ntpId = transaction.NtpId;
                    netopiaOrderId = transaction.NetopiaOrderId;
                    currencyCode = transaction.CurrencyCode;
                    transactionRate = transaction.CurrencyRate;
                    paid = transaction.Amount;
                }
                else if (!string.IsNullOrWhiteSpace(order.CaptureTransactionId))
                {
                    //no stored transaction: fall back to the order's capture data and amount
                    var (orderAmount, orderCurrency, orderRate) = await GetOrderAmountAsync(order, settings);
                    // Without a stored transaction, the capture id serves as the NTP id and the
                    // authorization id as the NETOPIA order id. Amount, currency and rate come
                    // from the order.
                    ntpId = order.CaptureTransactionId.Trim();
                    netopiaOrderId = order.AuthorizationTransactionId?.Trim();
                    currencyCode = orderCurrency?.CurrencyCode;
                    transactionRate = orderRate;
                    paid = orderAmount;
                }
                else
                {
                    result.AddError("PaymentNetopia.Refund.NotPaid");
                    return result;
                }

                // An unknown currency code falls back to the primary store currency for rounding.
                var currencyObj = await _currencyService.GetCurrencyByCodeAsync(currencyCode) ?? await GetPrimaryStoreCurrencyAsync();

                using var orderLock = await NetopiaOrderLock.LockAsync(order.OrderGuid, NetopiaDefaults.OrderLockWaitMs);
                // If the lock is not obtained within the wait time, the refund is refused as busy.
                if (!orderLock.Entered)
                {
                    result.AddError("PaymentNetopia.Callback.Busy");
                    return result;
                }

                //re-read under the lock — a concurrent refund/refresh may have just applied one
                if (transaction != null)
                {
                    var fresh = await _transactionService.GetTransactionByIdAsync(transaction.Id);
                    if (fresh != null) transaction = fresh;
                }
                var refunds = await _transactionService.GetRefundsByOrderIdAsync(order.Id);
                // With a stored transaction, its RefundedAmount is used. Without one, non-rejected
                // refunds for the same NTP id are summed, ignoring case. For example, 100.00 paid
                // with 30.00 refunded leaves 70.00.
                var refundedTotal = transaction?.RefundedAmount ?? refunds
                    .Where(r => r.Status != NetopiaRefundStatus.Rejected
                        && string.Equals(r.NtpId, ntpId, StringComparison.OrdinalIgnoreCase))
                    .Sum(r => r.Amount);
                var remaining = NetopiaAmount.Round(paid - refundedTotal);

                // A refund is full when it is not partial, or when it would bring the order's
                // refunded amount up to its total. A full refund sends everything that remains.
                var isFull = !refundPaymentRequest.IsPartialRefund
                             || order.RefundedAmount + refundPaymentRequest.AmountToRefund >= order.OrderTotal;

                decimal refundAmount;
                if (isFull)
                {
                    refundAmount = remaining;
                }
                else
                {
                    // A partial amount is in primary store currency, so it is converted with the
                    // transaction rate and then rounded. For example, 50.00 at rate 0.2 gives
                    // 10.00.
                    var orderRate = await GetTransactionCurrencyRateAsync(currencyCode, order, transactionRate);
                    refundAmount = await RoundAmountAsync(
                        refundPaymentRequest.AmountToRefund * orderRate, currencyObj);
                }

                // Zero, negative, or more than the remaining amount plus tolerance is rejected.
                // For example, 80.00 is rejected against 70.00 remaining.
                if (refundAmount <= decimal.Zero || refundAmount > remaining + NetopiaDefaults.AmountTolerance)
                {
                    result.AddError(
                        $"PaymentNetopia.Refund.Error.ExceedsCaptured {NetopiaAmount.Format(refundAmount, currencyCode)} / {NetopiaAmount.Format(Math.Max(remaining, decimal.Zero), currencyCode)}, ntpID {ntpId}.");
                    return result;
                }

                // A non-rejected back-office refund of the same amount created within the
                // double-click window is treated as a repeat of this request.
                var duplicate = refunds.Any(r => r.Source == NetopiaDefaults.BackOfficeRefundSource
                    && r.Status != NetopiaRefundStatus.Rejected
                    && NetopiaAmount.AreEqual(r.Amount, refundAmount)
                    && (DateTime.UtcNow - r.CreatedOnUtc).TotalSeconds < NetopiaDefaults.RefundDoubleClickSeconds);
                if (duplicate)
                {
                    result.AddError("PaymentNetopia.Refund.Error.Duplicate "
                        + NetopiaAmount.Format(refundAmount, currencyCode)
                        + " PaymentNetopia.Refund.Error.DuplicateTail");
                    return result;
                }

                // The row is built before the call so a transport failure can store it as
                // Requested. AmountPrimary keeps the amount as entered in primary currency.
                var refund = new NetopiaRefund
                {
                    TransactionId = transaction?.Id ?? 0,
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    NtpId = ntpId,
                    NetopiaOrderId = netopiaOrderId,
                    Amount = refundAmount,
                    CurrencyCode = currencyCode,
                    AmountPrimary = refundPaymentRequest.AmountToRefund,
                    Status = NetopiaRefundStatus.Requested,
                    Source = NetopiaDefaults.BackOfficeRefundSource
                };

                NtpOperationResponse response;
                try
                {
                    response = await _apiClient.CreditAsync(settings, ntpId, refundAmount);
                }
                catch (NetopiaException exc)
                {
                    var error = DescribeOperationError("PaymentNetopia.Refund.Error.Api", exc);
                    await LogAsync($"Refund not accepted by Netopia: order {order.Id}, ntpID {ntpId}, amount {refundAmount}, HTTP {exc.Status} {exc.Message}");
                    // A transport failure leaves the outcome undecided, so the Requested refund
                    // and a note are stored. Other API errors return without a refund row.
                    if (exc.IsTransport)
                    {
                        //"offline" — nothing decided; record it for the admin to retry
                        refund.Message = "PaymentNetopia.Refund.Pending " + exc.Message;
                        await _transactionService.InsertRefundAsync(refund);
                        await SaveOrderNoteAsync(order,
                            $"PaymentNetopia.Note.RefundPending {NetopiaAmount.Format(refundAmount, currencyCode)}, {ntpId}, {error}", true, false);
                    }
                    result.AddError(error);
                    return result;
                }

                // A response that IsOperationSuccessful does not accept is reported as rejected,
                // and no refund is stored.
                if (!IsOperationSuccessful(response, 8))
                {
                    var error = DescribeOperationResponse(response);
                    await LogAsync($"Refund not accepted by Netopia: order {order.Id}, ntpID {ntpId}, amount {refundAmount}, credit response {error}");
                    result.AddError("PaymentNetopia.Refund.Error.Rejected " + error);
                    return result;
                }

                refund.Status = NetopiaRefundStatus.Completed;
                refund.Message = response.Payment?.Status is { } st
                    ? "PaymentNetopia.Refund.Message.Accepted SPP-State:" + NetopiaCodes.Describe(st)
                    : "PaymentNetopia.Refund.Message.Credited";
                await _transactionService.InsertRefundAsync(refund);

                // Without a stored transaction there is no running total to raise. The remaining
                // amount is then derived from refund rows on the next request.
                if (transaction != null)
                {
                    transaction.RefundedAmount += refundAmount;
                    if (transaction.RefundedAmount >= transaction.Amount - NetopiaDefaults.AmountTolerance)
                        transaction.Status = NetopiaTransactionStatus.Refunded;
                    await _transactionService.UpdateTransactionAsync(transaction);
                }

                // A partial request reports PartiallyRefunded unless this refund makes the order's
                // refunded amount exactly equal its total.
                result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund
                    ? PaymentStatus.PartiallyRefunded
                    : PaymentStatus.Refunded;
                if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
                    result.NewPaymentStatus = PaymentStatus.Refunded;

                await SaveOrderNoteAsync(order,
                    $"PaymentNetopia.Note.Refund {NetopiaAmount.Format(refundAmount, currencyCode)}, " +
                    $"{netopiaOrderId}, ntpID: {ntpId}, {refund.Message}.", false, false);
                if (_showDebugInfo)
                    await LogAsync($"Refund done in Netopia: order {order.Id}, ntpID {ntpId}, amount {refundAmount} {currencyCode}, full {isFull}, already refunded {remaining}");
            }
            catch (Exception exc)
            {
                if (_showDebugInfo)
                    await LogAsync($"Refund not accepted by Netopia: order {order.Id}, error {exc.Message}");
                // Unexpected errors become a result error, using the inner exception's message
                // when there is one.
                result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
            }

            return result;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Deserialization settings that mark every error handled so bad members are skipped. They
        /// also ignore unknown members, keep dates as strings and read floating-point numbers as
        /// decimal.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            Error = (_, args) => args.ErrorContext.Handled = true,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        /// <summary>
        /// Marks the payment as Paid. The capture id comes from the payment data, or from the
        /// context's NTP id when there is no data, and the result text is a data summary or a fixed
        /// label.
        /// </summary>
        private static void SetResult(NetopiaPaymentData data, ref ProcessPaymentResult result, (int? transactionId, string ntpId, int? orderId) context)
        {
            result.CaptureTransactionId = data?.NtpId ?? context.ntpId;
            result.CaptureTransactionResult = data != null
                ? PaymentSummary(data)
                : "NETOPIA transaction";
            result.NewPaymentStatus = PaymentStatus.Paid;
        }

        #endregion
    }
}

/*
 * Returns money for a NETOPIA payment that no order will use, either by voiding an uncaptured
 * authorization or by crediting the unrefunded remainder. It returns true when the payment is
 * voided, credited, already covered by a non-rejected refund, or has nothing left. It returns
 * false when automatic refunds are off, no NtpId or credentials exist, or the API call fails.
 * Outcomes are logged and, when an order is given, added as private order notes; the credit path
 * also keeps a NetopiaRefund whose status follows the API result.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <inheritdoc cref="INetopiaPaymentManager"/>
public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    #region Unused payments

    private async Task<bool> RefundUnusedPaymentAsync(NetopiaTransaction transaction, NetopiaPaymentData data, string reason, Order order)
    {
        var settings = await LoadSettingsAsync(transaction.StoreId);
        var amount = NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode);
        // The stored NtpId wins; the notification's id is used only when the stored one is blank.
        var ntpId = !string.IsNullOrWhiteSpace(transaction.NtpId) ? transaction.NtpId : data?.NtpId;
        var msg = $"NETOPIA.VoidIfFullyRefunded. NTP orderId {transaction.NetopiaOrderId}, amount {amount}. Reason: {reason}. networkId: {ntpId}.";

        if (!settings.AutoRefundUnusedPayments || string.IsNullOrWhiteSpace(ntpId) || !HasCredentials(settings))
        {
            await _logger.ErrorAsync("NETOPIA.Void. Automatic void was not completed. " + msg);

            if (order != null)
                await SaveOrderNoteAsync(order, msg, false, false);

            return false;
        }

        var refunds = await _transactionService.GetRefundsByTransactionIdAsync(transaction.Id);
        // Any refund that is not rejected, in any state, stops both the void and the credit and
        // returns true.
        if (refunds.Any(r => r.Status != NetopiaRefundStatus.Rejected))
        {
            await LogAsync($"NETOPIA.Refund. Void requested for NTP order {DescribeTransaction(transaction)}, but NTP has an existing refund for the order. Void NOT attempted. Refunds: {string.Join(", ", refunds.Select(r => r.Id + ":" + r.Status))}.");
            return true;
        }

        // An authorization that was never captured can be voided outright.
        if (data != null && data.IsAuthorized)
        {
            try
            {
                // Payment status 4 counts as a successful void; any other unapproved result
                // becomes a NetopiaException so the catch below logs it and adds a note.
                var voidResponse = await _apiClient.VoidAsync(settings, ntpId);
                if (!IsOperationSuccessful(voidResponse, 4))
                    throw new NetopiaException(NetopiaError.Api, DescribeOperationResponse(voidResponse), voidResponse?.Error?.Code, null);

                transaction.Note = reason + ". Authorization voided.";
                await _transactionService.UpdateTransactionAsync(transaction);

                await _logger.WarningAsync($"NETOPIA.VoidIfFullyRefunded. Authorization voided for {DescribeTransaction(transaction)}, amount {amount}. Reason for void: {reason}.");

                if (order != null)
                    await SaveOrderNoteAsync(order, $"NETOPIA.VoidIfFullyRefunded. NTP orderId {DescribeTransaction(transaction)}, amount {amount}. Void reason: {reason}. Authorization voided.", false, false);

                return true;
            }
            catch (Exception ex)
            {
                var error = ex is NetopiaException netopiaEx ? DescribeOperationError("void", netopiaEx) : ex.Message;

                await _logger.ErrorAsync($"NETOPIA.VoidIfFullyRefunded. Void failed for {DescribeTransaction(transaction)}, amount {amount}, {reason}. Error: {error}. Please check the order manually.", ex);

                if (order != null)
                    await SaveOrderNoteAsync(order, msg + " Void failed: " + error, false, false);

                return false;
            }
        }

        // Reached only when data is null or not authorized; a remainder of zero or less leaves
        // nothing to credit and counts as success.
        var remaining = NetopiaAmount.Round(transaction.Amount - transaction.RefundedAmount);
        if (remaining <= decimal.Zero)
            return true;

        var refund = new NetopiaRefund
        {
            TransactionId = transaction.Id,
            OrderId = transaction.OrderId,
            StoreId = transaction.StoreId,
            NtpId = ntpId,
            NetopiaOrderId = transaction.NetopiaOrderId,
            Amount = remaining,
            CurrencyCode = transaction.CurrencyCode
        };
        // A zero or negative rate keeps AmountPrimary equal to the amount; 70.00 at a rate of 3.5
        // gives 20.00.
        refund.AmountPrimary = transaction.CurrencyRate > decimal.Zero
            ? NetopiaAmount.Round(remaining / transaction.CurrencyRate)
            : remaining;
        refund.Status = NetopiaRefundStatus.Requested;
        refund.Source = "AutoVoid";
        refund.Message = reason;

        // The refund is stored as Requested before the API call, so a failed credit still leaves a
        // record to update.
        await _transactionService.InsertRefundAsync(refund);

        try
        {
            var creditResponse = await _apiClient.CreditAsync(settings, ntpId, remaining);
            // Payment status 8 counts as a successful credit.
            if (!IsOperationSuccessful(creditResponse, 8))
                throw new NetopiaException(NetopiaError.Api, DescribeOperationResponse(creditResponse), creditResponse?.Error?.Code, null);

            refund.Status = NetopiaRefundStatus.Completed;
            refund.Message = reason + ". NTP credited without fallback.";
            await _transactionService.UpdateRefundAsync(refund);

            transaction.RefundedAmount += remaining;
            // Status becomes Refunded without a tolerance check, because the whole remainder was
            // just credited.
            transaction.Status = NetopiaTransactionStatus.Refunded;
            transaction.Note = reason + ". NTP credited without fallback.";
            await _transactionService.UpdateTransactionAsync(transaction);

            await _logger.WarningAsync($"NETOPIA.VoidIfFullyRefunded. Remaining amount credited for {DescribeTransaction(transaction)}, amount {amount}. Reason for credit: {reason}.");

            if (order != null)
                await SaveOrderNoteAsync(order, $"NETOPIA.VoidIfFullyRefunded. NTP orderId {DescribeTransaction(transaction)}, amount {amount}. Reason: {reason}. Remaining amount credited.", false, false);

            return true;
        }
        catch (Exception ex)
        {
            var isTransport = ex is NetopiaException transportEx && transportEx.IsTransport;
            var error = ex is NetopiaException netopiaEx ? DescribeOperationError("credit", netopiaEx) : ex.Message;

            // A transport failure leaves the refund Requested, since NETOPIA's outcome is unknown;
            // any other failure marks it Rejected, which no longer blocks a later attempt at the
            // check above.
            refund.Status = isTransport ? NetopiaRefundStatus.Requested : NetopiaRefundStatus.Rejected;
            refund.Message = reason + ". NTP rejected credit request: " + error;
            await _transactionService.UpdateRefundAsync(refund);

            await _logger.ErrorAsync("NETOPIA.Void. Automatic void was not completed. " + msg + " Credit failed: " + error, ex);

            if (order != null)
                await SaveOrderNoteAsync(order, msg + " Credit failed: " + error, false, false);

            return false;
        }
    }
    #endregion
}

/*
 * Applies a refund notification from NETOPIA to a stored transaction while holding a lock keyed on
 * the order GUID. It first tries to close an open refund request. If none matches and nothing
 * remains to refund, it only reconciles the status. Otherwise it records a new completed refund
 * with source "Webhook" and pushes it to the order. RefundedAmount and Status on the reloaded
 * transaction are the shared state each branch updates before saving.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    public async Task HandleOrderRefundedAsync(NetopiaTransaction transaction, NetopiaPaymentData data, string source)
    {
        // The handle is held until the method returns, through the using declaration, and the wait
        // for it is bounded by OrderLockWaitMs.
        using var handle = await NetopiaOrderLock.LockAsync(transaction.OrderGuid, NetopiaDefaults.OrderLockWaitMs);

        // Reloads the transaction so the amounts read under the lock are current; the passed
        // instance is used if the reload finds none.
        var current = await _transactionService.GetTransactionByIdAsync(transaction.Id)
            ?? transaction;

        var now = DateTime.UtcNow;
        // Example: Amount 100.00 with RefundedAmount 30.00 leaves remaining 70.00, which steps 3
        // and 4 rely on.
        var remaining = NetopiaAmount.Round(current.Amount - current.RefundedAmount);
        var refunds = await _transactionService.GetRefundsByTransactionIdAsync(current.Id);

        //1. Open refund requests, oldest first.
        var openRefunds = refunds
            .Where(r => IsOpenAsyncRefund(r, now))
            .OrderBy(r => r.CreatedOnUtc)
            .ThenBy(r => r.Id)
            .ToList();

        //2. Match by the reported amount; a full or missing amount confirms the oldest open request.
        var reported = NetopiaAmount.Round(data.Amount);
        var notification = openRefunds.FirstOrDefault(r => r.Amount == reported);
        if (notification == null && openRefunds.Any())
        {
            // With no exact amount match, the oldest open request is taken only when the
            // notification has no positive amount or reports nearly the full transaction amount;
            // on a 100.00 transaction, 0 or 100.00 picks it, while 40.00 matches nothing and falls
            // through to step 3.
            if (reported <= decimal.Zero || reported >= current.Amount - NetopiaDefaults.AmountTolerance)
                notification = openRefunds.First();
        }

        if (notification != null)
        {
            // Only a request still in Requested state adds to RefundedAmount; a request in any
            // other open state is marked Completed without changing the amounts.
            var applyDelta = notification.Status == NetopiaRefundStatus.Requested;

            notification.Status = NetopiaRefundStatus.Completed;
            notification.Message = (notification.Message + "; notification received").Trim();
            await _transactionService.UpdateRefundAsync(notification);

            ApplyDataToTransaction(current, data);
            if (applyDelta)
            {
                current.RefundedAmount += notification.Amount;
                if (current.RefundedAmount >= current.Amount - NetopiaDefaults.AmountTolerance)
                    current.Status = NetopiaTransactionStatus.Refunded;

                await _transactionService.UpdateTransactionAsync(current);

                // Only back-office requests are pushed to the order through ApplyRefundAsync here;
                // requests from other sources just update the transaction.
                if (notification.Source == NetopiaDefaults.BackOfficeRefundSource)
                {
                    var adminOrder = await GetOrderByTransactionAsync(current);
                    await ApplyRefundAsync(
                        adminOrder,
                        current,
                        notification.Amount,
                        "Refund completed via NETOPIA (asynchronous notification)");
                }
            }
            else
            {
                await _transactionService.UpdateTransactionAsync(current);
            }

            // We do NOT touch order.OrderStatus here.

            await LogAsync(
                $"[NetopiaPlugin] {source}: {DescribeTransaction(current)} refund #{notification.Id} " +
                $"({NetopiaAmount.Format(notification.Amount, notification.CurrencyCode)}, source={notification.Source})" +
                $"{(applyDelta ? " delta-applied" : "")}.");

            return;
        }

        //3. No refund request matches. If nothing remains to be refunded, the notification only
        //reconciles the transaction status.
        if (remaining <= NetopiaDefaults.AmountTolerance)
        {
            ApplyDataToTransaction(current, data);
            // Paid becomes Refunded; any other status is kept as it is.
            if (current.Status == NetopiaTransactionStatus.Paid)
                current.Status = NetopiaTransactionStatus.Refunded;

            await _transactionService.UpdateTransactionAsync(current);

            await LogAsync(
                $"[NetopiaPlugin] {source}: {DescribeTransaction(current)} reconciled (refunded amount already synced)");

            return;
        }

        //4. The transaction is not fully refunded and no refund request matches.
        var amount = NetopiaAmount.Round(data.Amount);
        // Example: with 70.00 remaining, a reported 0 or 120.00 becomes 70.00, while a reported
        // 40.00 is kept.
        if (amount <= decimal.Zero || amount > remaining + NetopiaDefaults.AmountTolerance)
            amount = remaining; //notification lacks a usable amount: assume the remaining amount

        //4.1. Check if there is a duplicate notification.
        if (refunds.Any(r => r.Status == NetopiaRefundStatus.Completed && r.Amount == amount))
        {
            // Any completed refund of exactly this amount on the transaction marks the
            // notification as a duplicate, so nothing is inserted and no amount is added.
            await LogAsync(
                $"[NetopiaPlugin] {source}: {DescribeTransaction(current)} duplicate notification, refund of {NetopiaAmount.Format(amount, current.CurrencyCode)} already known - ignored");

            return;
        }

        var order = await GetOrderByTransactionAsync(current);
        // Read before the status changes below; a transaction that was neither Paid nor Refunded
        // gets only an order note instead of ApplyRefundAsync.
        var orderPaid = current.Status == NetopiaTransactionStatus.Paid || current.Status == NetopiaTransactionStatus.Refunded;

        //4.2. Compute the primary-currency mirror for the amount that is actually applied.
        var primaryRate = await GetTransactionCurrencyRateAsync(current.CurrencyCode, order, current.CurrencyRate);

        // AmountPrimary divides by the rate: 50.00 at a rate of 5 gives 10.00 in the primary
        // currency.
        var refund = new NetopiaRefund
        {
            TransactionId = current.Id,
            OrderId = order?.Id ?? current.OrderId,
            StoreId = current.StoreId,
            NtpId = current.NtpId ?? data.NtpId,
            NetopiaOrderId = current.NetopiaOrderId,

            Amount = amount,
            CurrencyCode = current.CurrencyCode,
            AmountPrimary = NetopiaAmount.Round(amount / primaryRate),

            Status = NetopiaRefundStatus.Completed,
            Source = "Webhook",
            Message = $"Applied from {source} (no matching refund request found)"
        };
        await _transactionService.InsertRefundAsync(refund);

        ApplyDataToTransaction(current, data);
        current.RefundedAmount += amount;
        if (current.RefundedAmount >= current.Amount - NetopiaDefaults.AmountTolerance)
            current.Status = NetopiaTransactionStatus.Refunded;

        await _transactionService.UpdateTransactionAsync(current);

        if (orderPaid)
        {
            await ApplyRefundAsync(
                order,
                current,
                amount,
                "Refund applied from NETOPIA notification (no refund request match)");
        }
        else if (order != null)
        {
            await SaveOrderNoteAsync(
                order,
                $"Refund for {DescribeTransaction(current)} of {NetopiaAmount.Format(amount, current.CurrencyCode)} applied from notification (no refund request match).",
                false,
                false);
        }

        await LogAsync(
            $"[NetopiaPlugin] {source}: {DescribeTransaction(current)} applied refund of {NetopiaAmount.Format(amount, current.CurrencyCode)} " +
            $"(orderPaid={(orderPaid && order != null)}).");
    }
}

/*
 * Answers three lookups over an order's stored refund records, each reloading the list by order id
 * and filtering it in memory. One finds the newest recent refund raised from a confirmation page,
 * one checks whether any refund matches a reported amount, and one checks whether a back-office
 * refund of the same amount was recorded moments ago.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    // ---- Refund management ------------------------------------------------

    public async Task<NetopiaRefund?> FindPendingBankRefundAsync(Order order)
    {
        var refunds = await _transactionService.GetRefundsByOrderIdAsync(order.Id);
        var now = DateTime.UtcNow;
        // A candidate is at most two days old, not rejected, and its message does not contain the
        // case-sensitive word "failed"; ties on creation time go to the higher id, and null is
        // returned when none qualify.
        return refunds
            .Where(r => (r.Source == "ConfirmOrderPage" || r.Source == "ConfirmCustomerPage")
                        && r.Status != NetopiaRefundStatus.Rejected
                        && !(r.Message ?? string.Empty).Contains("failed", StringComparison.Ordinal)
                        && (now - r.CreatedOnUtc).TotalDays <= 2d)
            .OrderByDescending(r => r.CreatedOnUtc).ThenByDescending(r => r.Id)
            .FirstOrDefault();
    }

    public async Task<bool> IsNetopiaRefundRecordedAsync(Order order, decimal reported)
    {
        var refunds = await _transactionService.GetRefundsByOrderIdAsync(order.Id);
        // A reported amount of zero or less never counts as recorded, whatever refunds exist.
        return refunds.Any(r => reported > 0 && NetopiaAmount.AreEqual(r.Amount, reported));
    }

    public async Task<bool> HasRecentHistoricalRefundInRequestAsync(Order order, decimal amount)
    {
        var recent = await _transactionService.GetRefundsByOrderIdAsync(order.Id);
        var now = DateTime.UtcNow;
        return recent.Any(r => r.Source == NetopiaDefaults.BackOfficeRefundSource
                               && NetopiaAmount.AreEqual(r.Amount, amount)
                               && (now - r.CreatedOnUtc).TotalSeconds < NetopiaDefaults.RefundDoubleClickSeconds);
    }
}

/*
 * Decides whether the amount in a payment notification is close enough to the amount stored on the
 * transaction.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public partial class NetopiaPaymentManager : INetopiaPaymentManager
    {
        private async Task<bool> IsPaidAmountAcceptedAsync(
            NetopiaPaymentData data,
            NetopiaTransaction transaction)
        {
            // A notification without a positive amount is accepted and only logged.
            if (data.Amount <= 0)
            {
                await LogAsync($"IPN with no amount for transaction {DescribeTransaction(transaction)}.");
                return true;
            }

            if (NetopiaAmount.AreEqual(data.Amount, transaction.Amount))
                return true;

            // Accepts an amount about a hundred times too large and logs a warning. For a 12.34
            // transaction, 1234 or 1234.3 differs from 1234 by less than 0.5 and is accepted.
            if (Math.Abs(data.Amount - (transaction.Amount * 100)) < 0.5m)
            {
                await _logger.WarningAsync(
                    $"NETOPIA amount inconsistency density for transaction {DescribeTransaction(transaction)}: " +
                    $"IPN Amount={data.Amount} RON (likely 100x the expected). Expected={NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}.");
                return true;
            }

            return false;
        }
    }
}

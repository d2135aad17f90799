/*
 * Brings stored state in line with what NETOPIA reports. One routine saves fresh payment data on a
 * transaction and, only when the status changed, adds an order note, or logs an error when no
 * order is found. The other scans refunds still Requested within an age window and asks the
 * gateway for the transaction's payment data. When that data reports a refund, it marks the refund
 * Completed, raises the transaction's refunded total and notes the order.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public partial class NetopiaPaymentManager : INetopiaPaymentManager
    {
        /// <summary>
        /// Efectueaza un pas de polling: determina starea la NETOPIA si, la nevoie,
        /// sincronizeaza pluginul si adauga o nota pe comanda.
        /// </summary>
        /// <param name="transaction">Tranzactia NETOPIA a comenzii.</param>
        /// <param name="data">Informatia despre plati transmisa de NETOPIA.</param>
        /// <param name="source">Sursa pentru nota (metoda + documentare).</param>
        private async Task SyncOrderFromNetopiaAsync(NetopiaTransaction transaction, NetopiaPaymentData data, string source)
        {
            // The status is compared before the update, so the comparison uses the previously
            // stored status.
            var statusChanged = transaction.NetopiaStatus != data.NetopiaStatus;

            transaction = await UpdateTransactionDataAsync(transaction, data);

            // An unchanged status still saves the new data but adds no note.
            if (!statusChanged)
                return;

            var message = $"NETOPIA actualizat pentru {DescribeTransaction(transaction)}: status {transaction.NetopiaStatus} "
                          + $"({NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}), {data.StatusText}" +
                                    $"{(string.IsNullOrWhiteSpace(data.Message) ? "" : $": {data.Message}")}. Sursa: {source}.";

            var order = await GetOrderByTransactionAsync(transaction);

            if (order != null)
                await SaveOrderNoteAsync(order, message);
            else
                await _logger.ErrorAsync($"NETOPIA: actualizare pentru o comanda ne-afisata. {message}");
        }

        /// <summary>
        /// Reconciliaza refund-urile trimise la NETOPIA cu raspuns intarziat:
        /// cele <see cref="NetopiaRefundStatus.Requested"/> sunt interogate la API
        /// si, daca NETOPIA confirma returul banilor, sunt trecute in
        /// <see cref="NetopiaRefundStatus.Completed"/> si se adauga o nota pe comanda.
        /// </summary>
        private async Task ReconcileRequestedRefundsAsync(DateTime now, Func<int, Task<NetopiaPaymentSettings>> getSettingsAsync)
        {
            IList<NetopiaRefund> pending;

            try
            {
                // Doar refund-urile solicitate de cel putin RefundReconcileMinAgeMinutes
                // si nu mai vechi de RefundReconcileMaxAgeDays.
                var maxCreatedOnUtc = now.AddMinutes(-NetopiaDefaults.RefundReconcileMinAgeMinutes);
                // Refunds newer than the minimum age or older than the maximum age are skipped.
                // Unconfirmed ones stay Requested and are picked up again on later runs until they
                // age out of the window. At most one batch is read per run.
                var minCreatedOnUtc = now.AddDays(-NetopiaDefaults.RefundReconcileMaxAgeDays);

                pending = await _transactionService.GetRequestedRefundsAsync(
                    maxCreatedOnUtc, minCreatedOnUtc, NetopiaDefaults.ReconcileBatchSize);
            }
            catch (Exception exception)
            {
                // A failed read skips the whole run.
                await _logger.ErrorAsync($"NETOPIA: nu am putut citi refund-urile in asteptare. {exception.Message}", exception);
                return;
            }

            foreach (var refund in pending)
            {
                try
                {
                    // Settings are resolved for each refund's store, and stores without
                    // credentials are skipped.
                    var settings = await getSettingsAsync(refund.StoreId);

                    if (!HasCredentials(settings))
                        continue;

                    var transaction = await _transactionService.GetTransactionByIdAsync(refund.TransactionId);

                    if (transaction == null)
                        continue;

                    var data = await GetPaymentDataAsync(transaction);

                    // Only data flagged as a refund confirms it. Otherwise the refund stays
                    // Requested for a later run.
                    if (data == null || !data.IsRefund)
                        continue;

                    //refund-ul a fost confirmat la NETOPIA: consideram suma returnata
                    refund.Status = NetopiaRefundStatus.Completed;
                    // Trimming spaces and semicolons removes the leading space left when the
                    // earlier message was empty.
                    refund.Message = $"{refund.Message} Confirmat de NETOPIA prin reconciliere. {data.StatusText}.".Trim(new[] { ' ', ';' });

                    await _transactionService.UpdateRefundAsync(refund);

                    transaction.RefundedAmount += refund.Amount;
                    // The transaction becomes Refunded once its refunded total reaches the paid
                    // amount within the tolerance. For example, confirmed refunds of 60.00 and
                    // 40.00 on 100.00 paid.
                    if (transaction.RefundedAmount >= transaction.Amount - NetopiaDefaults.AmountTolerance)
                        transaction.Status = NetopiaTransactionStatus.Refunded;
                    await _transactionService.UpdateTransactionAsync(transaction);

                    // The order is taken from the refund's own order id when set, and from the
                    // transaction otherwise.
                    if (refund.OrderId > 0)
                    {
                        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);

                        if (order != null)
                        {
                            var message = $"NETOPIA: refund confirmat prin reconciliere pentru {DescribeTransaction(transaction)}: {data.StatusText} "
                                          + $"({NetopiaAmount.Format(refund.Amount, refund.CurrencyCode)}), solicitat la {refund.CreatedOnUtc:yyyy-MM-dd HH:mm} UTC.";

                            await SaveOrderNoteAsync(order, message);
                        }
                    }
                    else
                    {
                        var order = await GetOrderByTransactionAsync(transaction);

                        if (order != null)
                        {
                            var message = $"NETOPIA: refund confirmat prin reconciliere pentru {DescribeTransaction(transaction)}: {data.StatusText} "
                                          + $"({NetopiaAmount.Format(refund.Amount, refund.CurrencyCode)}), solicitat la {refund.CreatedOnUtc:yyyy-MM-dd HH:mm} UTC.";

                            await SaveOrderNoteAsync(order, message);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure on one refund is logged, and the loop continues with the next.
                    await _logger.ErrorAsync($"NETOPIA: nu am putut reconcilia refund-ul cu ID-ul {refund.Id} (NTP_ID: {refund.NtpId}). {exception.Message}");
                }
            }
        }
    }
}

/*
 * Confirms a payment that NETOPIA reports for a local transaction and applies it to the matching
 * order. The transaction is loaded first. States that need no further work return early. An amount
 * or currency mismatch rejects the payment and calls RefundUnusedPaymentAsync. Otherwise the order
 * is found, or created when it does not exist yet. Payments for orders that use another payment
 * method, are cancelled or deleted, or are already paid are rejected. In the remaining case the
 * transaction becomes Paid or Authorized, payment identifiers are copied onto the order, and the
 * order is marked only when its total matches the paid amount. The transaction is saved before the
 * order is changed, so a later call that finds it Paid returns at the switch.
 */
using System.Text;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public partial class NetopiaPaymentManager : INetopiaPaymentManager
    {
        /// <summary>
        /// Finalizarea comenzii: plata confirmată de NETOPIA.
        /// </summary>
        /// <param name="transactionId">Id-ul tranzacției locale NETOPIA.</param>
        /// <param name="data">Datele plății raportate de NETOPIA.</param>
        /// <param name="source">Sursa notificării (IPN / return / checkstatus).</param>
        public async Task<NetopiaConfirmResult> ConfirmOrderAsync(int transactionId, NetopiaPaymentData data,
            string source)
        {
            // A missing transaction ends the call with Final, a null order and refunded false;
            // nothing is logged or saved.
            var transaction = await _transactionService.GetTransactionByIdAsync(transactionId);
            if (transaction == null)
                return NetopiaConfirmResult.Final("Nu există tranzacția NETOPIA solicitată.", null, false);

            // Settings come from the transaction's own store, not the current request's store;
            // here they are passed only to SaveTransactionNoteAsync.
            var settings = await LoadSettingsAsync(transaction.StoreId);

            //nu serializăm obiectul data complet – conține datele cardului
            if (_showDebugInfo)
            {
                await LogAsync($"Confirmare NETOPIA (sursă: {source}), {DescribeTransaction(transaction)}, " +
                               $"status local={transaction.Status}, mod={transaction.Mode}, " +
                               $"{data.StatusText}, {NetopiaAmount.Format(data.Amount, data.Currency)} {data.Method} " +
                               $"{data.PanMasked}");
            }

            // Only these cases end processing without changing the transaction. Pending, Declined,
            // OrderFailed below the attempt limit, and Authorized with a report that is not itself
            // an authorization all continue below.
            switch (transaction.Status)
            {
                case NetopiaTransactionStatus.Paid:
                {
                    //plata deja confirmată o dată (idempotență)
                    var existingOrder = await GetOrderByTransactionAsync(transaction);
                    return NetopiaConfirmResult.Paid(existingOrder);
                }
                case NetopiaTransactionStatus.Rejected:
                case NetopiaTransactionStatus.Refunded:
                {
                    //statusul nu se mai poate schimba (tranzacție terminală)
                    var note = transaction.Note;
                    var canceledOrder = await GetOrderByTransactionAsync(transaction);
                    return NetopiaConfirmResult.Final(note, canceledOrder, false);
                }
                // Once the attempt limit is reached, a repeated notification neither retries order
                // creation nor calls the refund helper again; the refund helper already ran when
                // the limit was hit further down.
                case NetopiaTransactionStatus.OrderFailed when transaction.OrderAttempts >= NetopiaDefaults.MaxOrderAttempts:
                    //comanda nu a putut fi creată repetat; rambursarea se face manual din merchant.net
                    return NetopiaConfirmResult.Failed(
                        new List<string> { transaction.Note }, false);
                // A second authorization report for an Authorized transaction only returns its
                // order. An Authorized transaction that now receives a paid report continues below
                // and can become Paid.
                case NetopiaTransactionStatus.Authorized when data.IsAuthorized:
                {
                    var authorizedOrder = await GetOrderByTransactionAsync(transaction);
                    return NetopiaConfirmResult.Authorized(authorizedOrder);
                }
            }

            // Currency is checked only when NETOPIA sent one, after trimming and ignoring case, so
            // " ron" matches "RON". A blank currency leaves only the amount check in
            // IsPaidAmountAcceptedAsync.
            if (!await IsPaidAmountAcceptedAsync(data, transaction)
                || (!string.IsNullOrWhiteSpace(data.Currency) && !string.Equals(data.Currency.Trim(), transaction.CurrencyCode, StringComparison.OrdinalIgnoreCase)))
            {
                ApplyDataToTransaction(transaction, data);
                // Rejected is terminal, so any later notification for this transaction stops at
                // the switch above.
                transaction.Status = NetopiaTransactionStatus.Rejected;
                transaction.Note =
                    $"Moneda/suma raportată de NETOPIA ({NetopiaAmount.Format(data.Amount, data.Currency)})" +
                    $" nu corespunde tranzacției ({NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}).";
                await _transactionService.UpdateTransactionAsync(transaction);

                var rejectMessage = $"Tranzacția NETOPIA {DescribeTransaction(transaction)}: {transaction.Note} Notificarea a fost respinsă.";
                await _logger.ErrorAsync(rejectMessage);
                await LogAsync(rejectMessage);

                // The order may not exist yet, for example in AfterPayment mode. In that case no
                // order note is written and the refund helper receives null.
                var transactionOrder = await GetOrderByTransactionAsync(transaction);
                if (transactionOrder != null)
                    await SaveOrderNoteAsync(transactionOrder, rejectMessage, false, false);
                var refunded = await RefundUnusedPaymentAsync(transaction, data,
                    "Potențială fraudă nerezolvată – sumele sunt diferite.", transactionOrder);
                return NetopiaConfirmResult.Final(transaction.Note, transactionOrder, refunded);
            }

            // In BeforePayment mode the order must already exist. The lookup by cart guid retries,
            // and a missing order throws without changing the transaction, so the stored state is
            // unchanged for the next attempt.
            var order = await GetOrderByTransactionAsync(transaction);
            if (order == null && transaction.Mode == CreateOrderMode.BeforePayment)
            {
                order = await GetNopCommerceOrderAsync(transaction.OrderGuid);
                if (order == null)
                    throw new NoFoundOrderException($"Nu s-a găsit nicio comandă pentru tranzacția {DescribeTransaction(transaction)} (ctGuid {transaction.OrderGuid}).");
            }

            // Here the order is created from the stored cart data, after the payment.
            if (order == null)
            {
                //creare comandă după plată
                var (resultOrder, details, _) = await PlaceOrderAfterPaymentAsync(transaction);
                // On a failed creation, the attempt counter is raised and the note joins only the
                // non-blank detail messages. The transaction stays OrderFailed, so the next
                // notification retries until MaxOrderAttempts is reached.
                if (resultOrder == null)
                {
                    ApplyDataToTransaction(transaction, data);
                    transaction.Status = NetopiaTransactionStatus.OrderFailed;
                    transaction.OrderAttempts += 1;
                    transaction.Note = string.Join(" ", details.Where(w => !string.IsNullOrWhiteSpace(w)));
                    await _transactionService.UpdateTransactionAsync(transaction);

                    var log = new StringBuilder();
                    log.AppendLine(
                        $"Plata NETOPIA {DescribeTransaction(transaction)} ({NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}; {data.StatusText}) a fost confirmată, dar crearea comenzii a eșuat. " +
                        $"Cumpărător id {transaction.CustomerId}, coș {transaction.OrderGuid}, magazin {transaction.StoreId}, încercări {transaction.OrderAttempts}/{NetopiaDefaults.MaxOrderAttempts}, sursa {source}.");
                    foreach (var detail in details)
                        log.AppendLine($"  - {detail}");

                    var refunded = false;
                    // The refund helper is called only when the final allowed attempt fails.
                    // Earlier failures just wait for the next notification.
                    if (transaction.OrderAttempts >= NetopiaDefaults.MaxOrderAttempts)
                    {
                        //prea multe eșecuri: comanda nu mai poate fi creată automat
                        refunded = await RefundUnusedPaymentAsync(transaction, data,
                            "Potențială fraudă nerezolvată – nu s-a reușit crearea comenzii.", null);
                        log.AppendLine(refunded
                            ? "  → STOP definitiv: plata acceptată, dar comanda nu poate fi creată automat. Administratorul a fost notificat."
                            : "  → STOP definitiv: plata acceptată, dar comanda nu poate fi creată automat. Risc de stornare – necesită verificare administrativă manuală.");
                    }
                    else
                    {
                        log.AppendLine("  → crearea comenzii se reîncearcă la următoarea notificare.");
                    }

                    // Log level by attempt: the first failure and any failure at or past the limit
                    // are errors, and failures in between are warnings.
                    if (transaction.OrderAttempts > 1 && transaction.OrderAttempts < NetopiaDefaults.MaxOrderAttempts)
                        await _logger.WarningAsync(log.ToString());
                    else
                        await _logger.ErrorAsync("NETOPIA: " + log);
                    await LogAsync(log.ToString());
                    return NetopiaConfirmResult.Failed(details, refunded);
                }

                // The new order id is saved right away, so later notifications find the order
                // through the transaction instead of creating another one.
                order = resultOrder;
                transaction.OrderId = order.Id;
                await _transactionService.UpdateTransactionAsync(transaction);
            }

            // The order is reloaded by id so the checks below see its current payment status,
            // deletion flag and payment method.
            order = await _orderService.GetOrderByIdAsync(order.Id);
            // A payment method mismatch still links the transaction to this order, so the rejected
            // payment can be traced from it.
            if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
            {
                //comanda folosește altă metodă de plată: plata nu se atribuie comenzii
                var statusMessage =
                    $"Plata NETOPIA {DescribeTransaction(transaction)} ({NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}) a fost respinsă: " +
                    $"comanda {order.Id} are metoda de plată {order.PaymentMethodSystemName}.";
                await _logger.WarningAsync("NETOPIA: " + statusMessage);
                ApplyDataToTransaction(transaction, data);
                transaction.Status = NetopiaTransactionStatus.Rejected;
                transaction.Note = statusMessage;
                transaction.OrderId = order.Id;
                await _transactionService.UpdateTransactionAsync(transaction);
                bool refunded = await RefundUnusedPaymentAsync(transaction, data,
                    $"Comanda {order.Id} folosește altă metodă de plată.", order);
                return NetopiaConfirmResult.Final(statusMessage, order, refunded);
            }

            // Other transactions are gathered both by cart guid and by order id, and the current
            // one is excluded by Id. A transaction found by both queries appears twice, which does
            // not change the result of Any.
            var transactionsByGuid = await _transactionService.GetTransactionsByOrderGuidAsync(transaction.OrderGuid);
            var transactionsByOrder = await _transactionService.GetTransactionsByOrderIdAsync(order.Id);
            var paidByOtherTransaction = transactionsByGuid.Concat(transactionsByOrder)
                .Any(t => t.Id != transaction.Id
                          && (t.Status == NetopiaTransactionStatus.Paid || t.Status == NetopiaTransactionStatus.Authorized));

            // PartiallyRefunded and Refunded count as already paid. wasAuthorized lets a
            // transaction that authorized this same order move on to Paid even though the order
            // already shows as paid.
            var alreadyPaid = order.PaymentStatus == PaymentStatus.Paid
                              || order.PaymentStatus == PaymentStatus.PartiallyRefunded
                              || order.PaymentStatus == PaymentStatus.Refunded;
            var canceled = order.Deleted || order.OrderStatus == OrderStatus.Cancelled;
            var wasAuthorized = transaction.Status == NetopiaTransactionStatus.Authorized;

            // A cancelled or deleted order wins over every other reason. For example, an order
            // already paid by another Paid transaction is rejected here, yet the method returns
            // Paid for it because the order really is paid.
            if (canceled || paidByOtherTransaction || (alreadyPaid && !wasAuthorized))
            {
                //comanda anulată/ștearsă sau deja plătită: plata nu se aplică, administratorul decide rambursarea
                var reason = canceled
                    ? "Comanda a fost anulată sau ștearsă; plata necesită verificare administrativă manuală."
                    : "Comanda este deja plătită; plata suplimentară se rambursează manual din merchant.net.";
                ApplyDataToTransaction(transaction, data);
                transaction.Status = NetopiaTransactionStatus.Rejected;
                transaction.Note = reason;
                transaction.OrderId = order.Id;
                await _transactionService.UpdateTransactionAsync(transaction);

                var refunded = await RefundUnusedPaymentAsync(transaction, data,
                    canceled ? "Plată pentru o comandă anulată sau ștearsă." : "Plată dublă pentru o comandă deja plătită.",
                    order);

                var notice = refunded ? " Administratorul a fost notificat." : " Administratorul nu a fost notificat.";
                var note = !canceled
                    ? $"Plată suplimentară NETOPIA {DescribeTransaction(transaction)} ({NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}; {data.StatusText}): comanda este deja plătită, rambursarea se face manual din merchant.net.{notice}"
                    : $"Plata NETOPIA {DescribeTransaction(transaction)} ({NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}; {data.StatusText}): comanda este anulată sau ștearsă, nu se restabilește.{notice}";
                await SaveOrderNoteAsync(order, note, true, false);

                return alreadyPaid || paidByOtherTransaction
                    ? NetopiaConfirmResult.Paid(order)
                    : NetopiaConfirmResult.Final(reason, order, refunded);
            }

            // Note is cleared because it held the reason of an earlier failure, such as
            // OrderFailed. PaidOnUtc is set only for a full payment, not for an authorization.
            ApplyDataToTransaction(transaction, data);
            transaction.Status = data.IsPaid ? NetopiaTransactionStatus.Paid : NetopiaTransactionStatus.Authorized;
            if (data.IsPaid)
                transaction.PaidOnUtc = DateTime.UtcNow;
            transaction.OrderId = order.Id;
            transaction.Note = null;
            await _transactionService.UpdateTransactionAsync(transaction);

            // Everything in this block only adds payment details to the order. A failure is logged
            // and processing continues, because the transaction is already saved as Paid or
            // Authorized.
            try
            {
                order = await _orderService.GetOrderByIdAsync(order.Id);
                order.AuthorizationTransactionId = transaction.NetopiaOrderId;
                order.AuthorizationTransactionCode = transaction.NtpId;
                order.AuthorizationTransactionResult = data.IsAuthorized
                    ? "Plată confirmată prin NETOPIA Payments, fonduri autorizate"
                    : data.NetopiaStatus == 5
                        ? "Plată confirmată prin NETOPIA Payments, fonduri blocate, urmează confirmarea rezultatului autorizării"
                        : "Plată confirmată prin NETOPIA Payments";
                if (data.IsPaid)
                {
                    // Capture fields are filled only for a paid report; an authorization leaves
                    // them for a later paid notification.
                    order.CaptureTransactionId = transaction.NtpId;
                    order.CaptureTransactionResult = PaymentSummary(data);
                }
                await _orderService.UpdateOrderAsync(order);

                await SaveTransactionNoteAsync(order, transaction, data, settings, source);

                //comentariu privind mecanismul prin care s-a confirmat plata
                var paymentDetails = string.Join(" ",
                    new[] { data.Method, data.PanMasked }.Where(part => !string.IsNullOrWhiteSpace(part)));
                // Method and masked card number are joined with blanks skipped. For example, a
                // method of "card" with no PAN yields "(card)", and both blank yield the text
                // without parentheses.
                await SaveConfirmationCustomValueAsync(order, string.IsNullOrWhiteSpace(paymentDetails)
                    ? "Plata a fost confirmată prin NETOPIA Payments."
                    : "Plata a fost confirmată prin NETOPIA Payments (" + paymentDetails + ").");
            }
            catch (Exception ex)
            {
                //plata e acceptată și comanda există; doar detaliile plății nu au fost salvate
                string logMessage =
                    $"Plata confirmată prin NETOPIA (tranzacția {DescribeTransaction(transaction)}, {data.StatusText}) – comanda {order.Id} este creată," +
                    $" dar salvarea unor detalii ale plății în comandă a eșuat: {ex.Message}";
                await _logger.ErrorAsync(logMessage, ex);
            }

            order = await _orderService.GetOrderByIdAsync(order.Id);
            // The order total is converted into the transaction currency so it can be compared
            // with the amount NETOPIA charged.
            var orderAmount = await GetOrderTotalInTransactionCurrencyAsync(transaction, order);
            var difference = Math.Abs(orderAmount - transaction.Amount);
            // Example: a total of 100.00 against a payment of 100.01 gives a difference of 0.01,
            // which is within 0.0105, so the order is marked. It also gets a rounding note if 0.01
            // exceeds AmountTolerance. A difference of 0.02 only adds the manual-check note in the
            // else branch.
            if (difference <= 0.0105m)
            {
                if (difference > NetopiaDefaults.AmountTolerance)
                {
                    await SaveOrderNoteAsync(order,
                        $"Plata NETOPIA {DescribeTransaction(transaction)}: suma plătită {NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)} " +
                        $"diferă prin rotunjire de totalul comenzii {NetopiaAmount.Format(orderAmount, transaction.CurrencyCode)}.",
                        false, false);
                }

                // Marking is skipped without a note when the order service refuses it, for example
                // for an order already marked paid.
                if (data.IsPaid)
                {
                    if (_orderProcessingService.CanMarkOrderAsPaid(order))
                        await _orderProcessingService.MarkOrderAsPaidAsync(order);
                }
                else if (_orderProcessingService.CanMarkOrderAsAuthorized(order))
                {
                    await _orderProcessingService.MarkAsAuthorizedAsync(order);
                    await SaveOrderNoteAsync(order,
                        "Plata NETOPIA " + DescribeTransaction(transaction) + " a fost autorizată; fondurile sunt blocate până la captare.",
                        false, false);
                }
            }
            else
            {
                // The suffix tells the reader that the order was created only after the payment
                // arrived.
                var mode = transaction.Mode == CreateOrderMode.AfterPayment ? " (comanda a fost creată după plată)" : "";
                await SaveOrderNoteAsync(order,
                    $"Plata NETOPIA {DescribeTransaction(transaction)}: suma plătită {NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)} " +
                    $"nu corespunde totalului comenzii {NetopiaAmount.Format(orderAmount, transaction.CurrencyCode)}{mode}; " +
                    $"comanda nu a fost marcată automat ({(data.IsPaid ? "Plată confirmată prin NETOPIA Payments" : "Plată confirmată prin NETOPIA Payments, fonduri autorizate")}). " +
                    "Necesită verificare administrativă manuală.",
                    true, false);
            }

            if (_showDebugInfo)
            {
                // The order is read again only for logging, so the logged payment status reflects
                // the marking done above.
                var currentOrder = await _orderService.GetOrderByIdAsync(order.Id);
                await LogAsync(string.Format(
                    "Confirmare NETOPIA {0}: comanda {1}, total comandă {2}, sumă plătită {3}, status plată {4}.",
                    DescribeTransaction(transaction), order.Id, orderAmount, transaction.Amount,
                    currentOrder?.PaymentStatus));
            }

            // The result follows the payment data, even when the order was not marked because the
            // amounts differed.
            return data.IsPaid ? NetopiaConfirmResult.Paid(order) : NetopiaConfirmResult.Authorized(order);
        }
    }
}

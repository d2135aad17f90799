/*
 * Helpers shared by the payment manager's other parts. They give a transaction and its start
 * request a new NETOPIA order id, run an action as a given customer with an optional working
 * language and currency, round amounts for the gateway, and write confirmation data and payment
 * summaries onto the order. RunAsCustomerAsync swaps the work context's customer only while the
 * action runs, and it restores that customer before rethrowing any exception. RoundAmountAsync is
 * the rounding step used when product lines and partial refund amounts are built.
 */
using System.Runtime.ExceptionServices;
using System.Text;

using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    /// <summary>
    /// A new id from NetopiaOrderIdHelper with the given prefix is written to both the transaction
    /// and the outgoing request so they match, and then the transaction is saved. The request
    /// already carries the new id even if the save fails.
    /// </summary>
    private async Task RenewNetopiaOrderIdAsync(NetopiaTransaction transaction, string prefix, NtpStartRequest request)
    {
        transaction.NetopiaOrderId = NetopiaOrderIdHelper.New(prefix);
        request.Order.OrderId = transaction.NetopiaOrderId;

        await _transactionService.UpdateTransactionAsync(transaction);
    }

    private async Task<T> RunAsCustomerAsync<T>(
        Customer customer,
        int languageId,
        int currencyId,
        Func<Task<T>> action)
    {
        var previousCustomer = await _workContext.GetCurrentCustomerAsync();
        // The customer is switched when there is no current customer or the current one is someone
        // else. The same flag later decides whether the previous customer is restored.
        var switchedCustomer = previousCustomer is null || previousCustomer.Id != customer.Id;

        Exception exception = null;
        T result = default;

        try
        {
            if (switchedCustomer)
                await _workContext.SetCurrentCustomerAsync(customer);

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();

            if (currentCustomer is not null &&
                currentCustomer.Id == customer.Id)
            {
                // Language and currency are applied only when the work context reports the target
                // customer after the switch. A non-positive id means keep the current value. An
                // unknown language, an unpublished one, or the one already stored on the customer
                // is also ignored.
                if (languageId > 0)
                {
                    var language = await _languageService.GetLanguageByIdAsync(languageId);

                    if (language is not null &&
                        language.Published &&
                        currentCustomer.LanguageId != language.Id)
                    {
                        await _workContext.SetWorkingLanguageAsync(language);
                    }
                }

                if (currencyId > 0)
                {
                    var currency = await _currencyService.GetCurrencyByIdAsync(currencyId);

                    if (currency is not null &&
                        currency.Published &&
                        currentCustomer.CurrencyId != currency.Id)
                    {
                        await _workContext.SetWorkingCurrencyAsync(currency);
                    }
                }
            }

            result = await action();
        }
        catch (Exception ex)
        {
            exception = ex;
        }
        finally
        {
            // The customer is restored only if it was switched and a previous customer existed.
            if (switchedCustomer && previousCustomer is not null)
                await _workContext.SetCurrentCustomerAsync(previousCustomer);
        }

        // Any exception from the setup or the action was held until now so the customer is
        // restored first. ExceptionDispatchInfo rethrows it with its original stack trace.
        if (exception != null)
            ExceptionDispatchInfo.Capture(exception).Throw();

        return result;
    }
    /// <summary>
    /// Store rounding runs first when prices are rounded during calculation and a currency is
    /// known. NetopiaAmount.Round then runs in every case, so a null currency still gets the
    /// gateway rounding.
    /// </summary>
    private async Task<decimal> RoundAmountAsync(decimal amount, Currency currency)
    {
        if (_shoppingCartSettings.RoundPricesDuringCalculation && currency is not null)
            amount = await _priceFormatter.RoundPriceAsync(amount, currency);

        return NetopiaAmount.Round(amount);
    }
    private async Task SaveConfirmationCustomValueAsync(Order order, string confirmation)
    {
        if (string.IsNullOrWhiteSpace(confirmation))
            return;

        // The order is reloaded so the custom values are parsed from the latest stored XML and not
        // from the caller's copy.
        order = await _orderService.GetOrderByIdAsync(order.Id);
        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, tryToDecode: false);

        var customValueName = await _localizationService.GetResourceAsync("NTP.CustomValuesXML");
        if (string.IsNullOrWhiteSpace(customValueName))
            customValueName = "Proces Card";

        // An existing entry under this name is kept. The first confirmation saved therefore wins,
        // and later ones do not overwrite it.
        if (customValues.Any(x => x.Name == customValueName))
            return;

        customValues[customValueName] = confirmation;
        order.CustomValuesXml = customValues.SerializeToXml();
        await _orderService.UpdateOrderAsync(order);
    }
    /// <summary>
    /// Builds a multi-line order note hidden from the customer. Method, masked PAN, RRN, auth code
    /// and message appear only when they are not blank, and sandbox settings add a test-mode line.
    /// </summary>
    private async Task SaveTransactionNoteAsync(Order order, NetopiaTransaction transaction, NetopiaPaymentData data, NetopiaPaymentSettings settings, string source)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Netopia");
        sb.AppendLine($"Mode: {transaction.Mode}");
        sb.AppendLine($"orderId: {transaction.NetopiaOrderId}");
        sb.AppendLine($"ntpID: {transaction.NtpId}");
        sb.AppendLine($"Status: {data.StatusText}");
        sb.AppendLine($"Amount: {NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}");

        if (!string.IsNullOrWhiteSpace(data.Method))
            sb.AppendLine($"Method: {data.Method}");

        if (!string.IsNullOrWhiteSpace(data.PanMasked))
            sb.AppendLine($"PAN: {data.PanMasked}");

        if (!string.IsNullOrWhiteSpace(data.Rrn))
            sb.AppendLine($"RRN: {data.Rrn}");

        if (!string.IsNullOrWhiteSpace(data.AuthCode))
            sb.AppendLine($"AuthCode: {data.AuthCode}");

        if (!string.IsNullOrWhiteSpace(data.Message))
            sb.AppendLine($"Message: {data.Message}");

        sb.AppendLine($"Source: {source}");

        if (settings.UseSandbox)
            sb.AppendLine("TEST MODE");

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = sb.ToString(),
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}

/*
 * Helper members of the payment manager that resolve a language and an order with fallbacks, query
 * payment status through the API client, choose a currency rate, write debug log lines and record
 * declined or paid outcomes on transactions. Lookups by id run only for positive ids. Both marking
 * methods reload the transaction by id before changing it.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    public async Task<Language> GetLanguageAsync(int languageId)
    {
        // A non-positive id skips the lookup, and a language that is not found also falls back to
        // the current working language.
        var language = languageId > 0
            ? await _languageService.GetLanguageByIdAsync(languageId)
            : null;
        return language ?? await _workContext.GetWorkingLanguageAsync();
    }

    public async Task<Order> GetOrderByTransactionAsync(NetopiaTransaction transaction)
    {
        // An order id of 0 or one that finds no order falls through to a lookup by the
        // transaction's order GUID.
        var order = transaction.OrderId > 0
            ? await _orderService.GetOrderByIdAsync(transaction.OrderId)
            : null;

        return order ?? await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
    }

    public async Task<NetopiaPaymentData> GetPaymentStatusAsync(NetopiaPaymentSettings settings, string ntpId, string netopiaOrderId)
    {
        try
        {
            // Null ids are sent as empty strings.
            var response = await _apiClient.GetStatusAsync(settings, new NtpStatusRequest
            {
                PosId = settings.PosSignature.Trim(),
                NtpId = ntpId ?? string.Empty,
                OrderId = netopiaOrderId ?? string.Empty
            });

            return NetopiaPaymentData.FromStatus(response);
        }
        catch (NetopiaException ex) when (ex.IsValidation || ex.IsNotFound)
        {
            // Validation and not-found errors yield null, while any other NetopiaException reaches
            // the caller.
            return null;
        }
    }

    public async Task<Currency> GetPrimaryStoreCurrencyAsync() =>
        await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);

    public async Task<decimal> GetTransactionCurrencyRateAsync(string currencyCode, Order order, decimal transactionRate)
    {
        var primaryCurrency = await GetPrimaryStoreCurrencyAsync();
        // For example, with primary currency RON and code "ron" the rate is 1. EUR matching the
        // order's customer currency at rate 0.2 gives 0.2. Otherwise transactionRate is used, or 1
        // when it is zero or below.
        if (string.Equals(currencyCode, primaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            return 1M;

        if (order != null &&
            string.Equals(currencyCode, order.CustomerCurrencyCode, StringComparison.OrdinalIgnoreCase) &&
            order.CurrencyRate > 0M)
            return order.CurrencyRate;

        return transactionRate > 0M ? transactionRate : 1M;
    }

    public async Task LogAsync(string message)
    {
        // Logging is a silent no-op unless debug info is enabled and a logger exists.
        if (!_showDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    public async Task MarkPaymentAsDeclinedAsync(NetopiaTransaction transaction, NetopiaPaymentData data)
    {
        if (transaction == null)
            return;

        // The stored copy is updated when found, otherwise the passed instance.
        transaction = await _transactionService.GetTransactionByIdAsync(transaction.Id) ?? transaction;
        ApplyDataToTransaction(transaction, data);
        transaction.Status = NetopiaTransactionStatus.Declined;
        transaction.Note = "Payment declined.";
        await _transactionService.UpdateTransactionAsync(transaction);
    }

    public async Task MarkPaymentAsPaidAsync(NetopiaTransaction transaction, NetopiaPaymentData data)
    {
        if (transaction == null)
            return;

        transaction = await _transactionService.GetTransactionByIdAsync(transaction.Id) ?? transaction;
        ApplyDataToTransaction(transaction, data);
        transaction.Status = NetopiaTransactionStatus.Paid;
        // A paid result stamps the UTC time and clears the note, while a decline leaves PaidOnUtc
        // as it was.
        transaction.PaidOnUtc = DateTime.UtcNow;
        transaction.Note = null;
        await _transactionService.UpdateTransactionAsync(transaction);
    }
}

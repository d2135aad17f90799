/*
 * Resolves stored records tied to a NETOPIA payment and places the order for a payment made before
 * any order existed. Lookups go through the transaction, order, category and currency services.
 * PlaceOrderAfterPaymentAsync first returns an existing order found by GUID, so a repeated call
 * does not reach order placement. Otherwise it runs ProcessCallbackAsync under the customer's
 * stored language and currency.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    private async Task<(Order Order, IList<string> Warnings, bool CartChanged)> PlaceOrderAfterPaymentAsync(NetopiaTransaction transaction)
    {
        var warnings = new List<string>();
        var order = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
        if (order != null)
            return (order, warnings, false);

        var customer = await _customerService.GetCustomerByIdAsync(transaction.CustomerId);
        // A missing or deleted customer yields a null order and a localized warning instead of an
        // exception.
        if (customer == null || customer.Deleted)
        {
            warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("ShoppingCart.CannotLoadCustomer"),
                transaction.CustomerId));
            return (null, warnings, false);
        }

        var store = await _storeService.GetStoreByIdAsync(transaction.StoreId)
            ?? await _storeContext.GetCurrentStoreAsync();

        var placedOrder = await RunAsCustomerAsync(customer, transaction.LanguageId, transaction.CurrencyId, async () =>
        {
            return await ProcessCallbackAsync(
                transaction,
                customer,
                store,
                warnings);
        });

        // CartChanged is false on every path of this method.
        return (placedOrder, warnings, false);
    }
    private async Task<NetopiaTransaction> FindTransactionAsync(string netopiaOrderId, string ntpId)
    {
        // The NETOPIA order id is tried first, and NtpId only when that finds nothing.
        var transaction = await _transactionService.GetTransactionByNetopiaOrderIdAsync(netopiaOrderId);
        if (transaction != null)
            return transaction;

        return await _transactionService.GetTransactionByNtpIdAsync(ntpId);
    }
    private async Task<(NetopiaTransaction Source, string NtpId, string NetopiaOrderId)> ResolveAuthorizedTransactionAsync(Order order)
    {
        var transactions = await _transactionService.GetTransactionsByOrderIdAsync(order.Id);
        // Transactions linked by id and by GUID are merged; a transaction found both ways does no
        // harm, since only the first authorized one with an NtpId is taken.
        transactions = transactions
            .Concat(await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
            .ToList();

        var source = transactions
            .FirstOrDefault(t => t.Status == NetopiaTransactionStatus.Authorized && !string.IsNullOrWhiteSpace(t.NtpId));

        if (source != null)
            return (source, source.NtpId, source.NetopiaOrderId);

        // Without such a transaction, the ids written onto the order at start are used, trimmed,
        // with no source transaction.
        if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionCode))
            return (null, order.AuthorizationTransactionCode.Trim(), order.AuthorizationTransactionId?.Trim());

        return (null, null, null);
    }

    private async Task<string> GetCategoryNameAsync(int productId, int languageId)
    {
        try
        {
            var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(productId);
            // Only the first category mapping is used; with none, the id is 0 and the default
            // category name is returned.
            var categoryId = productCategories?.FirstOrDefault()?.CategoryId ?? 0;
            Category category = categoryId > 0
                ? await _categoryService.GetCategoryByIdAsync(categoryId)
                : null;

            // A null category, or a Truncate result of null, falls back to the default name, and
            // any exception does the same.
            return NetopiaTextHelper.Truncate(
                category == null
                    ? null
                    : await _localizationService.GetLocalizedAsync(category, entity => entity.Name, languageId),
                NetopiaDefaults.ProductCategoryMaxLength) ?? NetopiaDefaults.DefaultProductCategory;
        }
        catch
        {
            return NetopiaDefaults.DefaultProductCategory;
        }
    }

    private async Task<decimal> GetOrderTotalInTransactionCurrencyAsync(NetopiaTransaction transaction, Order order)
    {
        var primaryCurrency = await GetPrimaryStoreCurrencyAsync();
        var orderCurrency = await _currencyService.GetCurrencyByCodeAsync(transaction.CurrencyCode) ?? primaryCurrency;
        var orderTotal = order.OrderTotal;

        // Converts only when the transaction currency differs from the primary one. The rate is
        // the order's own rate when the order used the transaction currency and that rate is
        // positive, else the transaction's positive rate, else 1. Example: a total of 100 at a
        // rate of 4.9 gives 490 before rounding.
        if (!string.Equals(transaction.CurrencyCode, primaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
        {
            var storeRate = string.Equals(order.CustomerCurrencyCode, transaction.CurrencyCode, StringComparison.OrdinalIgnoreCase)
                && order.CurrencyRate > 0
                ? order.CurrencyRate
                : transaction.CurrencyRate > 0
                    ? transaction.CurrencyRate
                    : 1m;

            orderTotal *= storeRate;
        }

        return await RoundAmountAsync(orderTotal, orderCurrency);
    }
}

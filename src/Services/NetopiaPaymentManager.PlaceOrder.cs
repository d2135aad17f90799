/*
 * Turns a NETOPIA gateway callback into a placed order for the customer's current cart. The cart
 * must be non-empty and have a total, and its fingerprint is compared with the one stored on the
 * transaction to detect changes since payment started. The order is placed with the transaction's
 * order GUID while the session holds that GUID under the plugin's token. Problems before the order
 * exists become localized warnings and a null result. Problems after that point are only logged,
 * and the order is still returned.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Default implementation of <see cref="INetopiaPaymentManager"/>.
/// </summary>
public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    #region ProcessCallbackAsync

    private async Task<Order> ProcessCallbackAsync(NetopiaTransaction transaction, Customer customer, Store store, IList<string> warnings)
    {
        IList<ShoppingCartItem> cart = await _shoppingCartService.GetShoppingCartAsync(
            customer, ShoppingCartType.ShoppingCart, store.Id);
        // An empty cart leaves nothing to turn into an order for this payment, so it is reported
        // as a session mismatch.
        if (!cart.Any())
        {
            warnings.Add(await _localizationService.GetResourceAsync(
                $"Plugins.{PluginLog.SystemName}.Errors.PaymentSessionMismatch"));
            return null;
        }

        // Keep the selected payment method in sync with what the transaction represents.
        await _genericAttributeService.SaveAttributeAsync(
            customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
            PluginLog.SystemName, store.Id);

        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (!orderTotal.HasValue)
        {
            warnings.Add(await _localizationService.GetResourceAsync(
                $"Plugins.{PluginLog.SystemName}.Errors.OrderTotalMissing"));
            return null;
        }

        string currentFingerprint = await ComputeCartFingerprintAsync(
            customer, store.Id, cart, orderTotal.Value, transaction.CurrencyCode);
        // An ordinal comparison with the fingerprint stored when payment started. A difference
        // does not stop the order; it only adds a note after placement.
        bool cartChanged = !string.Equals(
            currentFingerprint, transaction.CartFingerprint, StringComparison.Ordinal);

        // Using the transaction's OrderGuid gives the placed order the same GUID the transaction
        // and the order lock are keyed by.
        var request = new ProcessPaymentRequest
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            PaymentMethodSystemName = PluginLog.SystemName,
            OrderGuid = transaction.OrderGuid
        };

        ISession session = null;
        // Reading Session can throw when the request has no session available, so an exception is
        // treated like a missing session.
        try
        {
            session = _httpContextAccessor.HttpContext?.Session;
        }
        catch
        {
            session = null;
        }

        if (session == null)
        {
            warnings.Add(await _localizationService.GetResourceAsync(
                $"Plugins.{PluginLog.SystemName}.Errors.PlaceOrderException"));
            await _logger.WarningAsync(
                $"NETOPIA callback could not access the session for transaction {DescribeTransaction(transaction)}.");
            return null;
        }

        // The token holds the OrderGuid only while PlaceOrderAsync runs. The finally block removes
        // it even when placement throws.
        await session.SetAsync(NetopiaDefaults.SessionToken, transaction.OrderGuid);

        PlaceOrderResult placeResult;
        try
        {
            placeResult = await _orderProcessingService.PlaceOrderAsync(request);
        }
        catch (Exception ex)
        {
            string format = await _localizationService.GetResourceAsync(
                $"Plugins.{PluginLog.SystemName}.Errors.PlaceOrderFailed");
            warnings.Add(string.Format(format,
                ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            return null;
        }
        finally
        {
            await session.RemoveAsync(NetopiaDefaults.SessionToken);
        }

        if (!placeResult.Success || placeResult.PlacedOrder is null)
        {
            warnings.Add(await _localizationService.GetResourceAsync(
                $"Plugins.{PluginLog.SystemName}.Errors.PlaceOrderException"));
            // The generic warning is followed by each error that the order service returned.
            foreach (string error in placeResult.Errors)
                warnings.Add(error);

            return null;
        }

        Order order = placeResult.PlacedOrder;
        try
        {
            await _orderProcessingService.SetProcessPaymentRequestAsync(null, false);
            await SaveOrderNoteAsync(order,
                $"NETOPIA transaction {DescribeTransaction(transaction)} finalized by gateway callback.",
                false, false);

            // A warning note is added when the cart fingerprint changed or the created order's
            // total differs from the payment-time total by at least the tolerance. For example,
            // 100.00 paid against an order created at 95.00 differs by 5.00.
            if (cartChanged || Math.Abs(order.OrderTotal - transaction.OrderTotal) >= NetopiaDefaults.AmountTolerance)
            {
                await SaveOrderNoteAsync(order,
                    $"NETOPIA transaction {DescribeTransaction(transaction)} was finalized by the gateway, but the shopping cart changed after payment started. Paid amount={NetopiaAmount.Format(transaction.Amount, transaction.CurrencyCode)}; payment-time total={transaction.OrderTotal:0.00}; order total at creation={order.OrderTotal:0.00}. Verify stock and fulfillment before continuing.",
                    true, false);
            }

            if (_showDebugInfo)
            {
                await LogAsync(
                    $"NETOPIA callback processed for order {order.Id} ({order.CustomOrderNumber}), " +
                    $"order GUID {transaction.OrderGuid}, " +
                    $"transaction {DescribeTransaction(transaction)}, " +
                    $"order total {order.OrderTotal}, " +
                    $"payment-time total {transaction.OrderTotal}, " +
                    $"cart changed {cartChanged}, " +
                    $"customer {customer.Id}, " +
                    $"store {store.Id}.");
            }
        }
        catch (Exception ex)
        {
            // The order already exists here, so follow-up failures are only logged and the order
            // is still returned.
            await _logger.ErrorAsync(
                $"NETOPIA callback could not finish order {order.Id} for transaction {DescribeTransaction(transaction)}: {ex.Message}",
                ex);
        }

        return order;
    }

    #endregion
}

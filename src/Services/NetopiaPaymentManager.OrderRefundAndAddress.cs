/*
 * Applies a NETOPIA refund to a store order and builds the address block that is sent to NETOPIA.
 * ApplyRefundAsync converts the refunded amount back into the order's currency, then picks a full
 * offline refund, a partial offline refund, or only a note. CreateAddressAsync starts from default
 * country values and fills them from the address, its country and its state.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services
{
    public partial class NetopiaPaymentManager : INetopiaPaymentManager
    {
        /// <summary>
        /// A null order is ignored. `what` is the reason text that opens every note written here.
        /// </summary>
        public async Task ApplyRefundAsync(Order order, NetopiaTransaction transaction, decimal amount, string what)
        {
            if (order == null)
                return;

            var conversionRate = await GetTransactionCurrencyRateAsync(
                transaction.CurrencyCode,
                order,
                transaction.CurrencyRate);

            // The amount is divided by the transaction's rate to get the order's currency. For
            // example, a refund of 50.00 at a rate of 0.2 becomes 250.00.
            var primaryAmount = NetopiaAmount.Round(amount / conversionRate);
            order = await _orderService.GetOrderByIdAsync(order.Id);

            var refundString = NetopiaAmount.Format(amount, transaction.CurrencyCode);
            // A refund counts as total when it covers what is still unrefunded, within 0.01. For
            // example, total 250.00, refunded 0 and refund 250.00 gives a difference of 0.
            var isTotalRefund = Math.Abs(order.OrderTotal - order.RefundedAmount - primaryAmount) < 0.01m;

            // When a full offline refund is not allowed, the code still tries a partial refund of
            // the same amount.
            if (isTotalRefund && _orderProcessingService.CanRefundOffline(order))
            {
                await _orderProcessingService.RefundOfflineAsync(order);
                await SaveOrderNoteAsync(order,
                    $"{what}; Transaction ID {DescribeTransaction(transaction)}; Amount {refundString}; Order marked as refunded manually because the OrderTotal was fully covered in the refund process.",
                    false, false);
            }
            else if (_orderProcessingService.CanPartiallyRefundOffline(order, primaryAmount))
            {
                await _orderProcessingService.PartiallyRefundOfflineAsync(order, primaryAmount);
                await SaveOrderNoteAsync(order,
                    $"{what}; Transaction ID {DescribeTransaction(transaction)}; Amount {refundString}; Refunded now {primaryAmount:0.00}.",
                    false, false);
            }
            else
            {
                // When neither refund is allowed, the order is left unchanged and the note records
                // the status and the amounts for manual handling.
                await SaveOrderNoteAsync(order,
                    $"{what}; Transaction ID {DescribeTransaction(transaction)}; Amount {refundString}; Order.PaymentStatus {order.PaymentStatus}; refunded {order.RefundedAmount:0.00}/{order.OrderTotal:0.00}.",
                    true, false);
            }
        }

        public async Task<NtpAddress> CreateAddressAsync(string? email, Address? address)
        {
            // A null email becomes an empty string; the default country applies when the address
            // or its country is missing.
            var result = new NtpAddress
            {
                Email = email ?? "",
                Country = NetopiaDefaults.DefaultCountryNumeric,
                CountryName = NetopiaDefaults.DefaultCountryName
            };

            if (address == null)
                return result;

            result.Phone = NetopiaTextHelper.Phone(address.PhoneNumber);
            result.FirstName = NetopiaTextHelper.Field(address.FirstName, NetopiaDefaults.NameMaxLength);
            result.LastName = NetopiaTextHelper.Field(address.LastName, NetopiaDefaults.NameMaxLength);
            result.City = NetopiaTextHelper.Field(address.City, NetopiaDefaults.CityMaxLength);
            result.PostalCode = NetopiaTextHelper.Field(address.ZipPostalCode, NetopiaDefaults.PostalCodeMaxLength);
            result.Details = NetopiaTextHelper.Details(address.Address1, address.Address2);

            var country = address.CountryId != null ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
            if (country != null)
            {
                // A numeric ISO code of 0 is treated as unknown and keeps the default.
                if (country.NumericIsoCode > 0)
                    result.Country = country.NumericIsoCode;

                if (!string.IsNullOrWhiteSpace(country.Name))
                    result.CountryName = NetopiaTextHelper.Field(country.Name, NetopiaDefaults.NameMaxLength);
            }

            var state = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
            // The state province name is used when it exists; otherwise the address County is
            // used, cut to StateMaxLength.
            result.State = NetopiaTextHelper.Field(!string.IsNullOrWhiteSpace(state?.Name) ? state.Name : address.County, NetopiaDefaults.StateMaxLength);

            return result;
        }
    }
}

/*
 * Builds the payload sent to NETOPIA to start a payment, and computes a fingerprint of a
 * customer's checkout state. The request combines an email, addresses, client IP and user agent,
 * return and cancel URLs, the mapped page language, and order fields copied from the prepared
 * NetopiaTransaction, so the transaction must be filled in before the call. The fingerprint passes
 * the cart lines and the checkout-related customer attributes to NetopiaCartFingerprint.Compute.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Netopia Payments business facade.
/// </summary>
public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    private async Task<NtpStartRequest> CreateStartRequestAsync(string customerEmail,
        Address billingAddress, Address shippingAddress, string returnUrl, string cancelUrl,
        Language language, NetopiaPaymentSettings settings, string orderNumber, Store store,
        NetopiaTransaction transaction)
    {
        // Both candidate emails go to PickEmail; a null result ends the start with a localized
        // error.
        var email = NetopiaTextHelper.PickEmail(billingAddress?.Email, customerEmail);
        if (email is null)
            throw new NopException(await _localizationService.GetResourceAsync(PluginLocales.CustomerEmailEmpty));

        var ntpBilling = await CreateAddressAsync(email, billingAddress);
        NtpAddress ntpShipping;
        // A separate shipping address keeps its own email when PickEmail accepts it, else the
        // chosen billing email; without a shipping address, shipping is a copy of billing.
        if (shippingAddress is not null)
            ntpShipping = await CreateAddressAsync(
                NetopiaTextHelper.PickEmail(shippingAddress.Email, email) ?? email, shippingAddress);
        else
            ntpShipping = ntpBilling.Copy(); // identical for the use of Netopia

        // Only a non-blank IP and a non-blank user agent are added, and the user agent is cut to
        // 500 characters.
        var extraData = new Dictionary<string, string>();
        var clientIp = _webHelper.GetCurrentIpAddress();
        if (!string.IsNullOrWhiteSpace(clientIp))
            extraData["client_ip"] = clientIp.Trim();
        // HttpContext can be null outside a request, in which case the user agent is skipped.
        var userAgent = _httpContextAccessor.HttpContext?.Request?.Headers["User-Agent"].ToString();
        if (!string.IsNullOrWhiteSpace(userAgent))
            extraData["user_agent"] = NetopiaTextHelper.Truncate(userAgent, 500);

        // NtpId is left empty. Amount, currency and order id come straight from the transaction.
        // The timestamp is UTC in round-trip format with the invariant culture, and the order Data
        // entries carry the store-side GUID, store id and mode.
        var request = new NtpStartRequest
        {
            Config = new NtpConfig
            {
                EmailTemplate = string.Empty,
                NotifyUrl = GetIpnUrl(),
                RedirectUrl = returnUrl,
                CancelUrl = cancelUrl,
                Language = NetopiaLanguageHelper.Map(language?.LanguageCulture,
                    settings.PaymentPageLanguage)
            },
            Payment = new NtpPaymentRequest
            {
                Options = new NtpPaymentOptions
                {
                    Installments = 0,
                    Bonus = 0
                },
                Data = extraData
            },
            Order = new NtpOrder
            {
                NtpId = string.Empty,
                PosSignature = settings.PosSignature.Trim(),
                DateTime = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                Description = NetopiaTextHelper.Description(settings.Description, orderNumber, store?.Name),
                OrderId = transaction.NetopiaOrderId,
                Amount = transaction.Amount,
                Currency = transaction.CurrencyCode,
                Billing = ntpBilling,
                Shipping = ntpShipping,
                Data = new Dictionary<string, string>
                {
                    ["platform"] = "nopCommerce",
                    ["nop_key"] = PluginLog.SystemName + ";" + decimal.One.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    ["nop_order_id"] = transaction.OrderGuid.ToString(),
                    ["nop_store_id"] = transaction.StoreId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["nop_mode"] = transaction.Mode.ToString()
                }
            }
        };
        return request;
    }

    private async Task<string> ComputeCartFingerprintAsync(Customer customer, int storeId,
        IList<ShoppingCartItem> cart, decimal orderTotal, string currencyCode)
    {
        // Checkout attributes, shipping, pickup and reward point choices are read per store, while
        // the two coupon attributes are read without a store id and joined with "|".
        var checkoutSignature = await _genericAttributeService.GetAttributeAsync<string>(
            customer, NopCustomerDefaults.CheckoutAttributes, storeId);
        var selectedShipping = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
            customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
        var selectedPickup = await _genericAttributeService.GetAttributeAsync<PickupPoint>(
            customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId);
        var discountCoupons = await _genericAttributeService.GetAttributeAsync<string>(
            customer, NopCustomerDefaults.DiscountCouponCodeAttribute)
                              + "|" + await _genericAttributeService.GetAttributeAsync<string>(
                                  customer, NopCustomerDefaults.GiftCardCouponCodesAttribute);
        var useRewardPoints = await _genericAttributeService.GetAttributeAsync<bool>(
            customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId);

        // A change to cart lines, shipping or pickup choice, address ids, coupons, reward point
        // use, total or currency gives Compute different input; a null shipping or pickup
        // selection becomes an empty string.
        return NetopiaCartFingerprint.Compute(
            cart.Select(sci => new NetopiaCartFingerprint.Item(sci.ProductId, sci.AttributesXml,
                sci.Quantity, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc)),
            checkoutSignature,
            selectedShipping is null ? "" : $"{selectedShipping.Name}|{selectedShipping.ShippingRateComputationMethodSystemName}",
            selectedPickup is null ? "" : $"{selectedPickup.Id}|{selectedPickup.ProviderSystemName}",
            customer.BillingAddressId, customer.ShippingAddressId, discountCoupons, useRewardPoints,
            orderTotal, currencyCode);
    }
}

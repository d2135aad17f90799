/*
 * Payment logic the plugin's components call. It covers loading per-store settings, credential and
 * currency checks, and starting a payment for either an existing order or a cart quote. It also
 * handles confirmations and declines, notification verification and processing, reconciliation,
 * and refund, capture and void mapped onto nopCommerce payment results. Some calls must come in
 * order. VerifyIpnAsync returns the parsed notification that ProcessIpnAsync takes.
 * BuildCartQuoteAsync produces the quote that StartForCartAsync takes.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public interface INetopiaPaymentManager
{
    Task<NetopiaPaymentSettings> LoadSettingsAsync(int storeId);

    bool HasCredentials(NetopiaPaymentSettings settings);

    string GetBaseUrl(NetopiaPaymentSettings settings);

    string GetIpnUrl();

    string GetPublicKeyPem(NetopiaPaymentSettings settings);

    IList<string> GetSupportedCurrencies(NetopiaPaymentSettings settings);

    bool IsCurrencySupported(NetopiaPaymentSettings settings, string currencyCode);

    /// <summary>
    /// Returns the currency to charge in for the given working currency; the payment panel treats
    /// null as unsupported.
    /// </summary>
    Task<Currency> GetChargeCurrencyAsync(NetopiaPaymentSettings settings, Currency workingCurrency);

    /// <summary>
    /// Returns the charge amount, the currency it is in and the exchange rate used; primaryAmount
    /// is optional and defaults to null.
    /// </summary>
    Task<(decimal chargeAmount, Currency chargeCurrency, decimal exchangeRate)>
        GetOrderAmountAsync(Order order, NetopiaPaymentSettings settings, decimal? primaryAmount = null);

    /// <summary>
    /// Returns messages that block a cart payment; the payment panel shows no start link when this
    /// returns any.
    /// </summary>
    Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store,
        NetopiaPaymentSettings settings);

    Task<NetopiaCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store,
        NetopiaPaymentSettings settings);

    /// <summary>
    /// Both start methods return the created transaction together with the URL the customer is sent
    /// to for payment.
    /// </summary>
    Task<(NetopiaTransaction transaction, string paymentUrl)> StartForOrderAsync(Order order, Customer customer,
        string returnUrl, string cancelUrl);

    Task<(NetopiaTransaction transaction, string paymentUrl)> StartForCartAsync(NetopiaCartQuote quote,
        IList<ShoppingCartItem> cart, Customer customer, Store store, string returnUrl, string cancelUrl);

    Task<NetopiaConfirmResult> ProcessConfirmedPaymentAsync(NetopiaTransaction transaction, NetopiaPaymentData data,
        string source);

    Task ProcessDeclinedPaymentAsync(NetopiaTransaction transaction, NetopiaPaymentData data, string source);

    Task<NetopiaPaymentData> GetPaymentDataAsync(NetopiaTransaction transaction);

    /// <summary>
    /// Returns the parse result, the notification itself and the token verification details
    /// together, so callers can log or reject before processing.
    /// </summary>
    Task<(NetopiaIpnResult Result, NtpNotifyRequest Ipn, NetopiaJwtHelper.Result Verification)> VerifyIpnAsync(string token,
        byte[] rawBody);

    /// <summary>
    /// Takes the raw body and the remote IP alongside the parsed notification.
    /// </summary>
    Task<NetopiaIpnResult> ProcessIpnAsync(NtpNotifyRequest ipn, string raw, string remoteIp);

    Task ReconcileAsync();

    Task<Order> GetNopCommerceOrderAsync(Guid orderGuid);

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    /// <summary>
    /// Both flags default to false, so a note is neither marked as an error nor shown to the
    /// customer unless asked.
    /// </summary>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
}

/*
 * Holds every English text the plug-in installs, keyed by locale resource name, and writes or
 * removes them through the nopCommerce localization service. The key prefixes group the texts into
 * admin labels, settings messages, payment messages, storefront texts, checkout texts and error
 * texts. Code elsewhere looks the texts up by full literal key, as NetopiaPaymentProcessor does
 * for the method description and NetopiaPaymentManager does for the checkout warnings, so a change
 * to a prefix or key must be matched there. UpdateAsync adds or overwrites the whole set in one
 * call, and DeleteAsync removes it key by key.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// The plug-in's locale resources (English)
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Prefix of the labels and hints on the admin settings page.
    /// </summary>
    private const string Admin = "Admin.MelveVo.Plugin.Payments.NETOPIAPayments.";
    /// <summary>
    /// Prefix of the connection test results and configuration warnings. Its middle segment differs
    /// from the other prefixes, so any lookup must spell it exactly this way.
    /// </summary>
    private const string Settings = "Plugins.ZENDATRA.NopPaymentNetopia.";
    /// <summary>
    /// Prefix of the messages shown when a payment is started, declined or cancelled, or when the
    /// shopper is sent back.
    /// </summary>
    private const string Payment = "Plugins.ZENDATRA.Payments.Netopia.";
    /// <summary>
    /// Prefix of the storefront texts. PaymentMethodDescription under it is the key
    /// NetopiaPaymentProcessor reads, and PluginLocales.CustomerEmailEmpty also starts with this
    /// prefix.
    /// </summary>
    private const string Public = "Plugins.MelveVo.NetopiaPayments.";
    /// <summary>
    /// Prefix of the checkout and settlement warnings, which NetopiaPaymentManager looks up by full
    /// literal keys such as MelveVo.Netopia.Checkout.CartEmpty.
    /// </summary>
    private const string Checkout = "MelveVo.Netopia.";
    /// <summary>
    /// Built from PluginLog.SystemName on each read, so these keys follow the plug-in's system name
    /// rather than a fixed string.
    /// </summary>
    private static string Errors => $"Plugins.{PluginLog.SystemName}.Errors.";

    /// <summary>
    /// Because this is a property, each read builds a new dictionary. Entries are set through the
    /// indexer, so a repeated key would keep its last text instead of throwing. Texts with {0} or
    /// {1} are filled by string.Format at the call site; for example, MinOrderSubtotal receives the
    /// formatted minimum amount. The two enum keys use typeof(CreateOrderMode), whose string form
    /// is the full type name, which gives keys of the form Enums.&lt;full type
    /// name&gt;.BeforePayment and AfterPayment.
    /// </summary>
    public static Dictionary<string, string> Resources => new()
    {
        [Admin + "Title"] = "NETOPIA Payments settings",
        [Admin + "OverrideForStore"] = "Override for this store",
        [Admin + "UseSandbox"] = "Use sandbox",
        [Admin + "PosSignature"] = "POS signature",
        [Admin + "ApiKey"] = "API key",
        [Admin + "PublicKey"] = "NETOPIA public key (PEM)",
        [Admin + "PublicKeyIsBuiltIn"] = "Empty: the built-in NETOPIA public key is used.",
        [Admin + "ApiMode"] = "API mode",
        [Admin + "NotificationUrl"] = "Notification (IPN) URL",
        [Admin + "CreateOrderMode"] = "Create the order",
        [Admin + "SkipPaymentInfo"] = "Skip the payment info page",
        [Admin + "RedirectionTip"] = "Redirection tip",
        [Admin + "Description"] = "Payment description ({orderGuid}, {storeName})",
        [Admin + "PaymentPageLanguage"] = "Payment page language",
        [Admin + "SupportMultiCurrency"] = "Charge in the customer's currency",
        [Admin + "SupportedCurrencies"] = "Supported currencies",
        [Admin + "SendOrderLines"] = "Send the order lines",
        [Admin + "AutoRefundUnusedPayments"] = "Refund unused payments automatically",
        [Admin + "ApiBaseUrlLive"] = "Live API base URL",
        [Admin + "ApiBaseUrlSandbox"] = "Sandbox API base URL",
        [Admin + "AdditionalFee"] = "Additional fee",
        [Admin + "AdditionalFeePercentage"] = "Additional fee as a percentage",
        [Admin + "showDebugInfo"] = "Write the debug log",
        [Admin + "StoreUrl"] = "Store URL",
        [Admin + "SerialNumber"] = "Serial number",
        [Admin + "LicenseStatus"] = "Licence status",
        [Admin + "TrialPeriodEnd"] = "Trial period ends",
        [Admin + "Save"] = "Save",
        [Admin + "TestConnection"] = "Test the connection",
        [Admin + "GetLogFile"] = "Download the log",
        [Admin + "ClearLogFile"] = "Clear the log",
        [Admin + "ExtendTrial"] = "Extend the trial period",
        [Settings + "ConnectionFailed"] = "The connection to NETOPIA failed:",
        [Settings + "ConnectionReachableNoPayment"] = "NETOPIA is reachable and accepts the API key (no payment to report).",
        [Settings + "ConnectionSuccess"] = "The connection to NETOPIA works.",
        [Settings + "Fields.ApiBaseUrl.AutoNormalized"] = "The API base URL '{0}' is not a valid https URL: the default is used instead.",
        [Settings + "Live"] = "Live",
        [Settings + "Sandbox"] = "Sandbox",
        [Settings + "LocalhostIpnWarning"] = "The notification URL points at this computer: NETOPIA cannot reach it from the internet.",
        [Settings + "MissingCredentials"] = "Enter the POS signature and the API key to take card payments.",
        [Settings + "Warning.CurrencyNotSupported"] = "The primary store currency {0} is not among the supported currencies.",
        [Settings + "Warning.InvalidApiBaseUrl"] = "The API base URL '{0}' is not a valid https URL: the default is used instead.",
        [Settings + "Warning.InvalidPublicKey"] = "The public key is not a valid PEM public key: payment notifications cannot be verified.",
        [Payment + "BackToCart"] = "Back to the shopping cart",
        [Payment + "BackToOrderDetails"] = "Back to the order details",
        [Payment + "BackToPaymentPage"] = "Back to the checkout",
        [Payment + "Cancelled"] = "The payment was cancelled.",
        [Payment + "Declined"] = "The payment was declined: {0}",
        [Payment + "InfoCustomerNotFound"] = "No customer was found for this payment ({0}).",
        [Payment + "InfoTransactionNotFound"] = "No payment was found for this request.",
        [Payment + "NoCredentials"] = "Card payment through NETOPIA is not configured.",
        [Payment + "NotPaid"] = "The payment has not been completed.",
        [Payment + "OrderFailure"] = "The order could not be created: {0}",
        [Payment + "OrderPaidDifferentCustomer"] = "Order {0} has been paid. Sign in as the customer who placed it to see it.",
        [Payment + "OrderStatusInfo"] = "The payment status of order {0} is {1}: there is nothing to pay.",
        [Payment + "RequestFailed"] = "NETOPIA could not start the payment: {0}",
        [Payment + "ServiceFailed"] = "NETOPIA Payments failed: {0}",
        [Payment + "TermsNotAccepted"] = "Please accept the terms of service before paying.",
        [Payment + "UnknownError"] = "An unexpected error occurred: {0}",
        [Public + "PaymentMethodDescription"] = "Pay by card through NETOPIA Payments",
        [Public + "RedirectionTip.Default"] = "You will be sent to the NETOPIA Payments page to pay by card.",
        [Public + "Warning.CredentialsMissing"] = "Card payment through NETOPIA is not configured yet.",
        [Public + "Warning.CurrencyNotSupported"] = "Card payment through NETOPIA is not available in {0}.",
        [Public + "Notifications.CartEmpty"] = "Your shopping cart is empty.",
        [Public + "Notifications.MissingCredentials"] = "Card payment through NETOPIA is not configured.",
        [Public + "Notifications.UnsupportedCurrency"] = "NETOPIA Payments does not accept the currency {0}.",
        [Public + "PayButton"] = "Pay by card",
        [Public + "AcceptTerms"] = "I accept the terms of service",
        [Public + "ReadTerms"] = "(read)",
        [Public + "Pending"] = "Your payment is being confirmed. This page checks again by itself.",
        [Public + "PendingFinished"] = "Your payment is not confirmed yet. Please check your order later.",
        [Public + "Licence.TrialExpired"] = "The trial period ended on {0}: card payments are unavailable until the plug-in is registered.",
        [Public + "Licence.Refused"] = "The licence server refused the request: {0}",
        [Checkout + "Checkout.CartEmpty"] = "Your shopping cart is empty.",
        [Checkout + "Checkout.MinOrderSubtotal"] = "The minimum order subtotal is {0}.",
        [Checkout + "Checkout.MinOrderTotal"] = "The minimum order total is {0}.",
        [Checkout + "Checkout.ZeroTotal"] = "The order total must be above zero to pay by card.",
        [Checkout + "Settlement.BuildQuote.MissingTotal"] = "The order total could not be calculated.",
        [Checkout + "Settlement.BuildQuote.NoChargeCurrency"] = "Card payment is not available in {0}.",
        [Checkout + "Settlement.MissingBillingAddress"] = "Enter a billing address before paying.",
        [Checkout + "Settlement.MissingEmail"] = "Enter an email address before paying.",
        [Checkout + "Settlement.MissingShipping"] = "Choose a shipping address and method before paying.",
        [Errors + "PaymentSessionMismatch"] = "The shopping cart of this payment is empty: the order could not be created.",
        [Errors + "OrderTotalMissing"] = "The order total could not be calculated.",
        [Errors + "PlaceOrderException"] = "The order could not be created after the payment.",
        [Errors + "PlaceOrderFailed"] = "The order could not be created after the payment: {0}",
        [PluginLocales.CustomerEmailEmpty] = "The customer has no email address: NETOPIA needs one to take the payment.",
        ["NTP.CustomValuesXML"] = "NETOPIA card payment",
        [$"Enums.{typeof(CreateOrderMode)}.{CreateOrderMode.BeforePayment}"] = "Place the order, then pay",
        [$"Enums.{typeof(CreateOrderMode)}.{CreateOrderMode.AfterPayment}"] = "Pay, then place the order",
    };

    /// <summary>
    /// Adds or updates every resource of the plug-in
    /// </summary>
    public static Task UpdateAsync(ILocalizationService localizationService = null) =>
        (localizationService ?? EngineContext.Current.Resolve<ILocalizationService>()).AddOrUpdateLocaleResourceAsync(Resources);

    /// <summary>
    /// Deletes every resource of the plug-in
    /// </summary>
    public static async Task DeleteAsync(ILocalizationService localizationService)
    {
        // Reads Resources once and deletes one key per call, awaiting each call before the next. A
        // failing call ends the loop and leaves the later keys in place.
        foreach (var key in Resources.Keys)
            await localizationService.DeleteLocaleResourcesAsync(key);
    }
}

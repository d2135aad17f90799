using System.Globalization;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// Represents NETOPIA Payments plugin constants
/// </summary>
public static class NetopiaDefaults
{
    /// <summary>
    /// Production API base URL (default)
    /// </summary>
    public static string ApiBaseUrlLiveDefault => "https://secure.mobilpay.ro";

    /// <summary>
    /// Sandbox API base URL (default)
    /// </summary>
    public static string ApiBaseUrlSandboxDefault => "https://sandboxsecure.mobilpay.ro";

    /// <summary>
    /// Alternative live API base URLs
    /// </summary>
    public static string[] AlternativeLiveBaseUrls => new[] { "https://secure.mobilpay.ro", "https://secure.netopia-payments.com" };

    /// <summary>
    /// Alternative sandbox API base URL
    /// </summary>
    public static string AlternativeSandboxBaseUrl => "https://sandboxnp-secure.netopia-payments.com";

    /// <summary>
    /// API start path
    /// </summary>
    public static string StartPath => "api/payment/card/start";

    /// <summary>
    /// API status path
    /// </summary>
    public static string StatusPath => "api/payment/card/status";

    /// <summary>
    /// API credit path
    /// </summary>
    public static string CreditPath => "api/payment/card/credit";

    /// <summary>
    /// API capture/confirm path
    /// </summary>
    public static string CapturePath => "api/payment/card/confirm";

    /// <summary>
    /// API void path
    /// </summary>
    public static string VoidPath => "api/payment/card/void";

    /// <summary>
    /// API health path
    /// </summary>
    public static string HealthPath => "api/health";

    /// <summary>
    /// User-Agent value for API requests
    /// </summary>
    public static string UserAgent => "NETOPIA-NETOPIAPayments/" + 1m.ToString("0.0", CultureInfo.InvariantCulture) + " (nopCommerce)";

    /// <summary>
    /// HTTP request timeout seconds for API requests
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// HTTP request timeout seconds for status check
    /// </summary>
    public static int StatusTimeoutSeconds => 15;

    /// <summary>
    /// Default supported currencies
    /// </summary>
    public static string DefaultSupportedCurrencies => "RON,EUR,USD,GBP";

    /// <summary>
    /// IPN header name for IPN v3 JWT
    /// </summary>
    public static string IpnHeaderName => "Verification-Token";

    /// <summary>
    /// IPN issuer for JWT validation
    /// </summary>
    public static string IpnIssuer => "NETOPIA Payments";

    /// <summary>
    /// IPN allowed algorithms
    /// </summary>
    public static string[] IpnAllowedAlgorithms => new[] { "RS512", "RS384", "RS256" };

    /// <summary>
    /// Maximum IPN body size in bytes (256 KB)
    /// </summary>
    public static int IpnBodyMaxBytes => 256 * 1024;

    /// <summary>
    /// IPN expiration leeway in seconds (5 minutes)
    /// </summary>
    public static int IpnExpLeewaySeconds => 5 * 60;

    /// <summary>
    /// Default public key (PEM)
    /// </summary>
    public static string DefaultPublicKeyPem => @"-----BEGIN PUBLIC KEY-----
MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAD2MuQ3lkWZYwAEachQoP1V5gOx1today
WSZwk53NNaduNwfJ6NZDW2RJLp4m/nT/R1ifrVbyDqTFVNkZbTi+VLypueOYno
vMU4lsUyKxVDKokFaTbIIjO6QMR+cvCtxZ5nGk=
-----END PUBLIC KEY-----";

    /// <summary>
    /// Session token key
    /// </summary>
    public static string SessionToken => "MelveVo.NetopiaPayments.Token";

    /// <summary>
    /// Relative IPN route
    /// </summary>
    public static string IpnRoute => "Plugins/MelveVoNETOPIAPayments/Ipn";

    /// <summary>
    /// Relative IPN URL
    /// </summary>
    public static string IpnUrl => $"/{IpnRoute}";

    /// <summary>
    /// Relative redirect handler route
    /// </summary>
    public static string RedirectHandlerRoute => "Plugins/MelveVoNETOPIAPayments/Redirect";

    /// <summary>
    /// Relative redirect handler URL
    /// </summary>
    public static string RedirectHandlerUrl => $"/{RedirectHandlerRoute}";

    /// <summary>
    /// Relative start payment route
    /// </summary>
    public static string StartPaymentRoute => "Plugins/NetopiaPaymentStart/StartNetopiaPayment";

    /// <summary>
    /// Relative start payment URL
    /// </summary>
    public static string StartPaymentUrl => $"/{StartPaymentRoute}";

    /// <summary>
    /// Relative customer return handler route
    /// </summary>
    public static string ReturnHandlerRoute => "Plugins/NetopiaPaymentStart/ReturnHandler";

    /// <summary>
    /// Relative customer return handler URL
    /// </summary>
    public static string ReturnHandlerUrl => $"/{ReturnHandlerRoute}";

    /// <summary>
    /// Status check attempts on customer return
    /// </summary>
    public static int ReturnStatusRetries => 3;

    /// <summary>
    /// Delay between status check attempts on customer return, in milliseconds
    /// </summary>
    public static int ReturnStatusDelayMs => 1500;

    /// <summary>
    /// Refresh interval in seconds while a payment is pending
    /// </summary>
    public static int PendingRefreshSeconds => 3;

    /// <summary>
    /// Maximum attempts for an order still reported as pending
    /// </summary>
    public static int PendingMaxAttempts => 20;

    /// <summary>
    /// Age window in minutes within which an order GUID may be reused
    /// </summary>
    public static int OrderGuidReuseMinutes => 120;

    /// <summary>
    /// Lock key used when creating NETOPIA orders
    /// </summary>
    public static string CreateOrderLockKey => "NetopiaPayments.CreateOrder";

    /// <summary>
    /// Create-order lock duration in seconds
    /// </summary>
    public static int CreateOrderLockSeconds => 60;

    /// <summary>
    /// Wait attempts for a concurrent create-order request
    /// </summary>
    public static int CreateOrderWaitRetries => 20;

    public static int CreateOrderWaitDelayMs => 500;

    /// <summary>
    /// Maximum order attempts
    /// </summary>
    public static int MaxOrderAttempts => 3;

    /// <summary>
    /// Lookup attempts for a newly created order
    /// </summary>
    public static int OrderLookupRetries => 6;

    public static int OrderLookupDelayMs => 500;

    public static int OrderLockWaitMs => 30000;

    /// <summary>
    /// Schedule Task type
    /// </summary>
    public static string TaskType => "MelveVo.Plugin.Payments.NETOPIAPayments.NetopiaReconciliationTask, MelveVoNETOPIAPayments";

    /// <summary>
    /// Schedule Task name
    /// </summary>
    public static string TaskName => "NETOPIA Payments reconcile";

    /// <summary>
    /// Periodic reconcile interval in seconds (10 minutes)
    /// </summary>
    public static int TaskSeconds => 600;

    /// <summary>
    /// Reconcile min age filter in minutes (10 minutes)
    /// </summary>
    public static int ReconcileMinAgeMinutes => 10;

    /// <summary>
    /// Reconcile max age filter in hours (48 hours)
    /// </summary>
    public static int ReconcileMaxAgeHours => 48;

    /// <summary>
    /// Reconcile batch size
    /// </summary>
    public static int ReconcileBatchSize => 50;

    /// <summary>
    /// Refund partially-refunded reconcile min age filter in minutes
    /// </summary>
    public static int RefundReconcileMinAgeMinutes => 30;

    /// <summary>
    /// Refund partially-refunded reconcile max age filter in days
    /// </summary>
    public static int RefundReconcileMaxAgeDays => 7;

    /// <summary>
    /// Refund double-click protection window in seconds
    /// </summary>
    public static int RefundDoubleClickSeconds => 60;

    /// <summary>
    /// Callback amount tolerance
    /// </summary>
    public static decimal AmountTolerance => 0.005M;

    /// <summary>
    /// orderId max length
    /// </summary>
    public static int OrderIdMaxLength => 64;

    /// <summary>
    /// Pos signature max length
    /// </summary>
    public static int PosSignatureMaxLength => 64;

    /// <summary>
    /// description max length
    /// </summary>
    public static int DescriptionMaxLength => 255;

    /// <summary>
    /// name max length
    /// </summary>
    public static int NameMaxLength => 100;

    /// <summary>
    /// city max length
    /// </summary>
    public static int CityMaxLength => 100;

    /// <summary>
    /// state max length
    /// </summary>
    public static int StateMaxLength => 100;

    /// <summary>
    /// postal code max length
    /// </summary>
    public static int PostalCodeMaxLength => 20;

    /// <summary>
    /// details max length
    /// </summary>
    public static int DetailsMaxLength => 255;

    /// <summary>
    /// phone max length
    /// </summary>
    public static int PhoneMaxLength => 20;

    /// <summary>
    /// email max length
    /// </summary>
    public static int EmailMaxLength => 100;

    /// <summary>
    /// product name max length
    /// </summary>
    public static int ProductNameMaxLength => 100;

    /// <summary>
    /// product code max length
    /// </summary>
    public static int ProductCodeMaxLength => 64;

    /// <summary>
    /// product category max length
    /// </summary>
    public static int ProductCategoryMaxLength => 64;

    /// <summary>
    /// Default country numeric code
    /// </summary>
    public static int DefaultCountryNumeric => 642; // Romania

    /// <summary>
    /// Default country name
    /// </summary>
    public static string DefaultCountryName => "Romania";

    /// <summary>
    /// Default language
    /// </summary>
    public static string DefaultLanguage => "ro";

    /// <summary>
    /// Token replaced by the order number in the payment description
    /// </summary>
    public static string OrderNumberTemplate => "{orderGuid}";

    /// <summary>
    /// Token replaced by the store name in the payment description
    /// </summary>
    public static string StoreNameTemplate => "{storeName}";

    /// <summary>
    /// Default payment description
    /// </summary>
    public static string DefaultDescriptionTemplate => "Payment " + OrderNumberTemplate;

    public static string Space => " ";

    /// <summary>
    /// Product category sent when a product has none
    /// </summary>
    public static string DefaultProductCategory => "Products";

    /// <summary>
    /// Source recorded for refunds asked from the back office
    /// </summary>
    public static string BackOfficeRefundSource => "Api";

    /// <summary>
    /// View locations
    /// </summary>
    public static class Forms
    {
        public static string ViewExtension => ".cshtml";
        public static string ThemesRoot => "/Themes/";
        public static string ViewsFolder => "/Views/";
        public static string DefaultThemeViewsPath => "/Themes/DefaultClean/Views/";
        public static string PluginViewsRoot => "/Views/";
    }

    /// <summary>
    /// Masks for secrets shown in the log
    /// </summary>
    public static class Mask
    {
        public static string StarPadding => "****";
        public static string FullMask => "******";
        public static string Ellipsis => "...";
    }
}

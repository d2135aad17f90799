/*
 * Holds the payment plugin's configuration as plain auto-properties; because the class implements
 * ISettings, the nopCommerce settings service loads and saves each property as its own stored
 * setting, keyed by class and property name.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// NetopiaPaymentSettings — configurazione del plugin.
/// Nop 4.90: ISettings senza metodo da implementare manualmente.
/// </summary>
public class NetopiaPaymentSettings : ISettings
{
    public bool UseSandbox { get; set; }
    public string PosSignature { get; set; }
    public string ApiKey { get; set; }
    public string PublicKey { get; set; }
    public Domain.CreateOrderMode CreateOrderMode { get; set; }
    public bool SkipPaymentInfo { get; set; }
    public string RedirectionTip { get; set; }
    public string Description { get; set; }
    public string PaymentPageLanguage { get; set; }
    public bool SupportMultiCurrency { get; set; }
    /// <summary>
    /// A single string, so any list of currencies is kept as one stored value and must be parsed by
    /// whatever reads it.
    /// </summary>
    public string SupportedCurrencies { get; set; }
    public bool SendOrderLines { get; set; }
    public bool AutoRefundUnusedPayments { get; set; }
    public string ApiBaseUrlLive { get; set; }
    public string ApiBaseUrlSandbox { get; set; }
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFeePercentage { get; set; }
    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
    public DateTime TrialStartUtc { get; set; }
}

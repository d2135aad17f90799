/*
 * Holds the values for the NETOPIA payment plugin's admin configuration form, as a nopCommerce
 * model with no logic of its own beyond setting up an empty locale list. Most settings come paired
 * with a bool "_OverrideForStore" flag; these flags relate to the store chosen in
 * ActiveStoreScopeConfiguration. The resource keys in the display-name attributes label each
 * field. The per-language RedirectionTip text travels in Locales as nested
 * ConfigurationLocalizedModel entries, one per LanguageId.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Models;

public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
{
    public ConfigurationModel()
    {
        // Starts Locales as an empty list so a freshly built model never exposes null; entries are
        // added per language afterwards.
        Locales = new List<ConfigurationLocalizedModel>();
    }

    /// <summary>
    /// Store scope the form is editing; the "_OverrideForStore" flags below are read against this
    /// scope.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.UseSandbox")]
    public bool UseSandbox { get; set; }
    public bool UseSandbox_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.PosSignature")]
    public string PosSignature { get; set; }
    public bool PosSignature_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.ApiKey")]
    public string ApiKey { get; set; }
    public bool ApiKey_OverrideForStore { get; set; }
    /// <summary>
    /// A separate string kept next to ApiKey; it has no display attribute and no override flag of
    /// its own.
    /// </summary>
    public string ApiKeyMasked { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.PublicKey")]
    public string PublicKey { get; set; }
    public bool PublicKey_OverrideForStore { get; set; }
    /// <summary>
    /// Stands alone without an override flag, unlike PublicKey itself.
    /// </summary>
    public bool PublicKeyIsBuiltIn { get; set; }

    /// <summary>
    /// Has neither a display-name attribute nor an override flag, so it is not a per-store setting
    /// in this model.
    /// </summary>
    public string ApiMode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.NotificationUrl")]
    public string NotificationUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.CreateOrderMode")]
    public int CreateOrderModeId { get; set; }
    public bool CreateOrderModeId_OverrideForStore { get; set; }
    /// <summary>
    /// Option list for CreateOrderModeId, built outside this model; nothing here fills it, so it
    /// stays null until set.
    /// </summary>
    public SelectList CreateOrderModeValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.SkipPaymentInfo")]
    public bool SkipPaymentInfo { get; set; }
    public bool SkipPaymentInfo_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.RedirectionTip")]
    public string RedirectionTip { get; set; }
    public bool RedirectionTip_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.Description")]
    public string Description { get; set; }
    public bool Description_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.PaymentPageLanguage")]
    public string PaymentPageLanguage { get; set; }
    public bool PaymentPageLanguage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.SupportMultiCurrency")]
    public bool SupportMultiCurrency { get; set; }
    public bool SupportMultiCurrency_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.SupportedCurrencies")]
    public string SupportedCurrencies { get; set; }
    public bool SupportedCurrencies_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.SendOrderLines")]
    public bool SendOrderLines { get; set; }
    public bool SendOrderLines_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.AutoRefundUnusedPayments")]
    public bool AutoRefundUnusedPayments { get; set; }
    public bool AutoRefundUnusedPayments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.ApiBaseUrlLive")]
    public string ApiBaseUrlLive { get; set; }
    public bool ApiBaseUrlLive_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.ApiBaseUrlSandbox")]
    public string ApiBaseUrlSandbox { get; set; }
    public bool ApiBaseUrlSandbox_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.AdditionalFee")]
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFee_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage { get; set; }
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.StoreUrl")]
    public string StoreUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.SerialNumber")]
    public string SerialNumber { get; set; }
    /// <summary>
    /// LicenseStatus and TrialPeriodEnd carry no display attribute or override flag.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }
    public string TrialPeriodEnd { get; set; }

    /// <summary>
    /// Each entry is keyed by LanguageId.
    /// </summary>
    public IList<ConfigurationLocalizedModel> Locales { get; set; }

    /// <summary>
    /// Only RedirectionTip is localized, reusing the same resource key as the top-level
    /// RedirectionTip.
    /// </summary>
    public class ConfigurationLocalizedModel : ILocalizedLocaleModel
    {
        public int LanguageId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NETOPIAPayments.RedirectionTip")]
        public string RedirectionTip { get; set; }
    }
}

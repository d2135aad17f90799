/*
 * Renders the NETOPIA payment-info panel at checkout. InvokeAsync loads the current store's
 * settings and fills a PaymentInfoModel with the order mode and redirection tip. It then runs
 * three checks in order: license, credentials and charge currency. The first check that fails adds
 * one warning and renders the view straight away. Only in AfterPayment mode does it go on to
 * gather cart warnings and, if there are none, set the start-payment URL, the terms-of-service
 * links and the external-checkout flag. Every outcome renders the same view path.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using MelveVo.Plugin.Payments.NETOPIAPayments.Models;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using System.Net;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Components;

/// <summary>
/// Checkout views invoke this component by the name registered here.
/// </summary>
[ViewComponent(Name = "NETOPIAPayments")]
public class NetopiaPaymentViewComponent : NopViewComponent
{
    #region Fields

    private readonly INetopiaPaymentManager _manager;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ILocalizationService _localizationService;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CommonSettings _commonSettings;
    private readonly OrderSettings _orderSettings;
    /// <summary>
    /// Used only to get the license status and its message; if the status lookup throws, the status
    /// stays Registered.
    /// </summary>
    private readonly TestDataPlugin _vsn;
    /// <summary>
    /// Read once from the settings injected at construction, not from the per-store settings that
    /// InvokeAsync loads.
    /// </summary>
    private readonly bool _logDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public NetopiaPaymentViewComponent(INetopiaPaymentManager netopiaPaymentManager,
        IShoppingCartService shoppingCartService,
        ILocalizationService localizationService,
        INopUrlHelper nopUrlHelper,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        CommonSettings commonSettings,
        OrderSettings orderSettings,
        NetopiaPaymentSettings netopiaPaymentSettings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _manager = netopiaPaymentManager;
        _shoppingCartService = shoppingCartService;
        _localizationService = localizationService;
        _nopUrlHelper = nopUrlHelper;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _commonSettings = commonSettings;
        _orderSettings = orderSettings;
        _vsn = vsn;
        _logDebugInfo = netopiaPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Uses the store's localized RedirectionTip unchanged when it is not blank. Otherwise it falls
    /// back to the default resource, HTML-encoded and wrapped in br tags, or to an empty string
    /// when that resource is blank too.
    /// </summary>
    private async Task<string> GetEscapedTipAsync(NetopiaPaymentSettings settings, int storeId)
    {
        var workingLanguage = await _workContext.GetWorkingLanguageAsync();

        var tip = await _localizationService.GetLocalizedSettingAsync(settings,
            s => s.RedirectionTip, workingLanguage.Id, storeId);

        if (!string.IsNullOrWhiteSpace(tip))
            return tip;

        tip = await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.RedirectionTip.Default");

        return string.IsNullOrWhiteSpace(tip) ? "" : "<br/>" + WebUtility.HtmlEncode(tip) + "<br/>";
    }

    /// <summary>
    /// Writes only when debug info was on at construction and the custom logger exists; otherwise
    /// it does nothing.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (!_logDebugInfo || _zendatraLogger == null)
            return;

        await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _manager.LoadSettingsAsync(store.Id);

        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            RedirectionTip = await GetEscapedTipAsync(settings, store.Id)
        };

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("PaymentInfo");

        // Starts as Registered, so a lookup that throws lets checkout go on without a license
        // warning.
        var licenseStatus = LicenseStatus.Registered;

        try
        {
            licenseStatus = await _vsn.GetLicenseStatusAsync();
        }
        catch (Exception exc)
        {
            // The logging call is wrapped too, so a failing logger cannot stop the panel from
            // rendering.
            try
            {
                await _logger.ErrorAsync(exc.Message, exc);
            }
            catch
            {
            }
        }

        // Only Expired and TrialExpired block here; Unregistered, BadProof and the other statuses
        // fall through to the credential check.
        if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _vsn.GetMessageAboutLicenceAsync());

            return await ViewAsync(viewPath, model);
        }

        // Each early return renders the view with a single warning, so the later checks never run
        // once one has failed.
        if (!_manager.HasCredentials(settings))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Warning.CredentialsMissing"));

            return await ViewAsync(viewPath, model);
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // Null means the working currency cannot be charged; its code, or null if there is no
        // working currency, fills the warning's format placeholder.
        var chargeCurrency = await _manager.GetChargeCurrencyAsync(settings, workingCurrency);

        if (chargeCurrency is null)
        {
            model.Warnings.Add(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Warning.CurrencyNotSupported"),
                workingCurrency?.CurrencyCode));

            return await ViewAsync(viewPath, model);
        }

        // For any mode other than AfterPayment, the panel shows only the tip; no start URL, cart
        // checks or terms are prepared.
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
            return await ViewAsync(viewPath, model);

        var customer = await _workContext.GetCurrentCustomerAsync();

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer,
            ShoppingCartType.ShoppingCart,
            store.Id);

        foreach (var warning in await _manager.GetCartWarningsAsync(cart, customer, store, settings))
            model.Warnings.Add(warning);

        // Any warning here also leaves StartPaymentUrl unset, so the view gets no link to start
        // the payment.
        if (model.Warnings.Any())
            return await ViewAsync(viewPath, model);

        // An absolute URL, built with the current request's protocol.
        model.StartPaymentUrl = Url.RouteUrl(NetopiaDefaults.StartPaymentRoute,
            null, _webHelper.GetCurrentRequestProtocol());

        model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;

        if (model.TermsOfServiceRequired)
        {
            model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
            model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync("checkout", null, null, null);
            model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = "checkout" });
        }

        var actionName = "";

        // Read defensively: a missing action key gives an empty name, and a non-string value
        // throws on the cast and is caught.
        try
        {
            actionName = (string)RouteData.Values["action"] ?? "";
        }
        catch
        {
            actionName = "";
        }

        // The comparison ignores case, so "onepagecheckout" also counts. Any other action,
        // including an empty name, sets ExternalCheckoutPlugin; for example, action "Confirm" sets
        // it to true.
        if (!actionName.Equals("OnePageCheckout", StringComparison.InvariantCultureIgnoreCase))
        {
            model.ExternalCheckoutPlugin = true;
        }

        // This check skips building the interpolated string when debug logging is off;
        // LogDebugAsync repeats it and also needs the logger.
        if (_logDebugInfo)
        {
            await LogDebugAsync(
                $"PaymentInfo | action={actionName}, createOrderMode={settings.CreateOrderMode}, startUrl={model.StartPaymentUrl}, tosRequired={model.TermsOfServiceRequired}");
        }

        return await ViewAsync(viewPath, model);
    }

    #endregion
}

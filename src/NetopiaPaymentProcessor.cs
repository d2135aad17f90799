/*
 * Plugs NETOPIA card payment into the nopCommerce payment flow and leaves most of the work to
 * INetopiaPaymentManager. Checkout creates the order with a pending payment status.
 * PostProcessPaymentAsync then redirects the browser to the plug-in's redirect handler route with
 * the order id. Capture, refund and void are passed straight to the manager. Visibility and the
 * handling fee use the current store's settings, loaded on each call. Install and uninstall manage
 * the settings, the locale resources and one scheduled task, and keep the trial start date across
 * both.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Components;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// NETOPIA Payments card payment method
/// </summary>
public class NetopiaPaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    /// <summary>
    /// Capture, refund, void, the visibility check and per-store settings loading all go through
    /// this manager.
    /// </summary>
    private readonly INetopiaPaymentManager _manager;
    private readonly ISettingService _settingService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ILocalizationService _localizationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;
    /// <summary>
    /// Settings injected by the container and read only by SkipPaymentInfo. The other methods load
    /// the current store's settings through LoadSettingsAsync instead.
    /// </summary>
    private readonly NetopiaPaymentSettings _settings;

    #endregion

    #region Ctor

    public NetopiaPaymentProcessor(INetopiaPaymentManager netopiaPaymentManager,
        ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        ILocalizationService localizationService,
        IShoppingCartService shoppingCartService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        IHttpContextAccessor httpContextAccessor,
        LinkGenerator linkGenerator,
        NetopiaPaymentSettings netopiaPaymentSettings)
    {
        _manager = netopiaPaymentManager;
        _settingService = settingService;
        _scheduleTaskService = scheduleTaskService;
        _localizationService = localizationService;
        _shoppingCartService = shoppingCartService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
        _settings = netopiaPaymentSettings;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Asks the manager for the settings of the store that serves the current request.
    /// </summary>
    private async Task<NetopiaPaymentSettings> LoadSettingsAsync() =>
        await _manager.LoadSettingsAsync((await _storeContext.GetCurrentStoreAsync()).Id);

    #endregion

    #region Methods

    /// <summary>
    /// Takes no money here: the order is created with a pending payment status, and the charge
    /// starts later from PostProcessPaymentAsync.
    /// </summary>
    public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest) =>
        Task.FromResult(new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending });

    /// <summary>
    /// Sends the customer of an order created before payment to the NETOPIA payment page (through the redirect handler)
    /// </summary>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var order = postProcessPaymentRequest.Order;
        var httpContext = _httpContextAccessor.HttpContext;
        // Builds a path from the redirect handler route with the order id and redirects the
        // current response to it. This needs an active HTTP context.
        httpContext.Response.Redirect(_linkGenerator.GetPathByRouteValues(httpContext, NetopiaDefaults.RedirectHandlerRoute, new { orderId = order.Id }));
    }

    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        var settings = await LoadSettingsAsync();
        // The method is hidden when the credentials are missing, or when no charge currency can be
        // found for the shopper's working currency.
        return !_manager.HasCredentials(settings) ||
            await _manager.GetChargeCurrencyAsync(settings, await _workContext.GetWorkingCurrencyAsync()) is null;
    }

    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        var settings = await LoadSettingsAsync();
        // With the percentage flag off, AdditionalFee is a fixed amount and is returned as is.
        if (!settings.AdditionalFeePercentage)
            return settings.AdditionalFee;

        var subTotal = decimal.Zero;
        // Sums the line subtotals one item at a time, so an empty cart gives a fee of zero.
        foreach (var item in cart)
        {
            var (itemSubTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(item, true);
            subTotal += itemSubTotal;
        }

        // Example: line subtotals totalling 199.99 with a 2.5 percent fee give 4.99975, which
        // rounds away from zero to 5.00.
        return NetopiaAmount.Round(subTotal * settings.AdditionalFee / 100M);
    }

    public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest) =>
        _manager.CaptureAsync(capturePaymentRequest);

    public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest) =>
        _manager.RefundAsync(refundPaymentRequest);

    public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest) =>
        _manager.VoidAsync(voidPaymentRequest);

    /// <summary>
    /// Only an order that is still pending may go through PostProcessPaymentAsync again.
    /// </summary>
    public Task<bool> CanRePostProcessPaymentAsync(Order order) =>
        Task.FromResult(order.PaymentStatus == PaymentStatus.Pending);

    /// <summary>
    /// The form is not read, so this never returns a warning.
    /// </summary>
    public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form) =>
        Task.FromResult<IList<string>>(new List<string>());

    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form) =>
        Task.FromResult(new ProcessPaymentRequest());

    public Type GetPublicViewComponent() => typeof(NetopiaPaymentViewComponent);

    public Task<string> GetPaymentMethodDescriptionAsync() =>
        _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.PaymentMethodDescription");

    /// <summary>
    /// Points at the admin Configure action of the NetopiaPaymentSettings controller under the
    /// store location.
    /// </summary>
    public override string GetConfigurationPageUrl() =>
        $"{_webHelper.GetStoreLocation()}Admin/NetopiaPaymentSettings/Configure";

    /// <summary>
    /// Installs the settings (and so starts the trial period), the locale resources and the reconciliation task
    /// </summary>
    public override async Task InstallAsync()
    {
        // a reinstallation keeps the trial that the first installation started
        var trialStartUtc = (await _settingService.LoadSettingAsync<NetopiaPaymentSettings>()).TrialStartUtc;
        // TrialStartUtc keeps the loaded value and falls back to now only when that value is the
        // default DateTime, as on a first installation.
        await _settingService.SaveSettingAsync(new NetopiaPaymentSettings
        {
            UseSandbox = true,
            PosSignature = "",
            ApiKey = "",
            PublicKey = "",
            CreateOrderMode = CreateOrderMode.BeforePayment,
            RedirectionTip = "",
            Description = NetopiaDefaults.DefaultDescriptionTemplate,
            PaymentPageLanguage = NetopiaDefaults.DefaultLanguage,
            SupportedCurrencies = NetopiaDefaults.DefaultSupportedCurrencies,
            SendOrderLines = true,
            ApiBaseUrlLive = NetopiaDefaults.ApiBaseUrlLiveDefault,
            ApiBaseUrlSandbox = NetopiaDefaults.ApiBaseUrlSandboxDefault,
            SerialNumber = "",
            TrialStartUtc = trialStartUtc == default ? DateTime.UtcNow : trialStartUtc
        });

        // Passes the injected service, so UpdateAsync does not resolve one from the engine.
        await InstallLocaleResources.UpdateAsync(_localizationService);

        // Adds the scheduled task only if none of that type exists, so a reinstall does not create
        // a second one. An error in one run does not stop the task.
        if (await _scheduleTaskService.GetTaskByTypeAsync(NetopiaDefaults.TaskType) is null)
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = NetopiaDefaults.TaskName,
                Type = NetopiaDefaults.TaskType,
                Seconds = NetopiaDefaults.TaskSeconds,
                Enabled = true,
                StopOnError = false
            });

        // The base installation runs last, after the settings, resources and task are in place.
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // Reads the trial start before the delete, because deleting the settings removes it too.
        var trialStartUtc = (await _settingService.LoadSettingAsync<NetopiaPaymentSettings>()).TrialStartUtc;
        await _settingService.DeleteSettingAsync<NetopiaPaymentSettings>();
        // Writes back only TrialStartUtc, for store 0 and without clearing the cache. The next
        // InstallAsync finds it, so the trial does not start over.
        await _settingService.SaveSettingAsync(new NetopiaPaymentSettings { TrialStartUtc = trialStartUtc }, x => x.TrialStartUtc, 0, false);
        await InstallLocaleResources.DeleteAsync(_localizationService);

        // Removes the scheduled task only if it exists; a missing task is not an error.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(NetopiaDefaults.TaskType);
        if (task is not null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        await base.UninstallAsync();
    }

    #endregion

    #region Properties

    public bool SupportCapture => true;

    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    /// <summary>
    /// Read from the injected settings, not from the current store's settings.
    /// </summary>
    public bool SkipPaymentInfo => _settings.SkipPaymentInfo;

    #endregion
}

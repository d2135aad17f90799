/*
 * Backs the admin settings page for the payment plugin, with every action gated by the
 * manage-payment-methods permission. The GET Configure action loads NetopiaPaymentSettings for the
 * active store scope into a ConfigurationModel, masks the API key, marks per-store overrides and
 * raises warnings about the stored values. The save POST normalizes each posted field, stores two
 * fields for all stores and the rest per store, clears the settings caches, saves the per-language
 * redirection tips and renders the page again through the GET action. The test-connection POST
 * applies the unsaved form values in memory and calls the status endpoint. The log and trial
 * actions act on ZENDATRALogger and TestDataPlugin, then redirect.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using MelveVo.Plugin.Payments.NETOPIAPayments.Models;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Extensions;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Controllers
{
    public class NetopiaPaymentSettingsController : Nop.Web.Areas.Admin.Controllers.BaseAdminController
    {
        private readonly INetopiaPaymentManager netopiaPaymentManager;
        private readonly INetopiaApiClient apiClient;
        private readonly ISettingService settingService;
        private readonly IStaticCacheManager staticCacheManager;
        private readonly ICurrencyService currencyService;
        private readonly CurrencySettings currencySettings;
        private readonly ILanguageService languageService;
        private readonly ILocalizationService localizationService;
        private readonly INotificationService notificationService;
        private readonly IStoreContext storeContext;
        private readonly ILogger logger;
        /// <summary>
        /// Copied once from the injected settings in the constructor, so it holds the flag as it
        /// was when this controller was built; a save that changes the flag does not affect
        /// DebugLog later in the same request.
        /// </summary>
        private readonly bool showDebugInfo;
        private readonly TestDataPlugin trialManager;
        private readonly ZENDATRALogger zendatraLogger;

        public NetopiaPaymentSettingsController(
            INetopiaPaymentManager netopiaPaymentManager,
            INetopiaApiClient apiClient,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ICurrencyService currencyService,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            ILogger logger,
            CurrencySettings currencySettings,
            NetopiaPaymentSettings netopiaPaymentSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
        {
            this.netopiaPaymentManager = netopiaPaymentManager;
            this.apiClient = apiClient;
            this.settingService = settingService;
            this.staticCacheManager = staticCacheManager;
            this.currencyService = currencyService;
            this.languageService = languageService;
            this.localizationService = localizationService;
            this.notificationService = notificationService;
            this.storeContext = storeContext;
            this.logger = logger;
            this.currencySettings = currencySettings;
            this.trialManager = vsn;
            showDebugInfo = netopiaPaymentSettings.showDebugInfo;
            this.zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Writes to the plugin log file only when showDebugInfo is on. Otherwise the message is
        /// dropped without any error.
        /// </summary>
        private async Task DebugLog(string message)
        {
            if (showDebugInfo)
            {
                await zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Builds a view path by joining the plugin folder, the views root, the view name and the
        /// view extension. No separator is added, so each part must already carry its own slashes.
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return PluginLog.Folder + NetopiaDefaults.Forms.PluginViewsRoot + viewName + NetopiaDefaults.Forms.ViewExtension;
        }

        /// <summary>
        /// Turns a non-empty licence message from trialManager into a durable error notification.
        /// Null or empty messages add nothing.
        /// </summary>
        private async Task ShowLicenseMessageAsync()
        {
            string message = await trialManager.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message, true);
        }

        /// <summary>
        /// The three notification helpers default to durable so that messages outlive the redirect
        /// or re-render that follows most actions here.
        /// </summary>
        private void ErrorNotification(string message, bool durable = true) =>
            notificationService.ErrorNotification(message, durable);

        private void WarningNotification(string message, bool durable = true) =>
            notificationService.WarningNotification(message, durable);

        private void SuccessNotification(string message, bool durable = true) =>
            notificationService.SuccessNotification(message, durable);

        /// <summary>
        /// Splits on commas, semicolons and spaces, upper-cases each entry and keeps only unique
        /// three-letter codes made of letters. For example, "eur; usd,, EURO eur ron" yields EUR,
        /// USD and RON joined with commas, because "EURO" fails the length test and the second
        /// "eur" is a duplicate. Null, empty or all-invalid input returns
        /// NetopiaDefaults.DefaultSupportedCurrencies, so the stored list is never empty.
        /// </summary>
        private static string NormalizeSupportedCurrencies(string? value)
        {
            var codes = (value ?? "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(code => code.Trim().ToUpperInvariant())
                .Where(code => code.Length == 3 && code.All(char.IsLetter))
                .Distinct()
                .ToList();

            return codes.Any() ? string.Join(",", codes) : NetopiaDefaults.DefaultSupportedCurrencies;
        }

        /// <summary>
        /// Converts CRLF first and then any lone CR to LF, so key text pasted from any platform has
        /// one line-ending style. Doing the single CR step first would turn each CRLF into two
        /// newlines.
        /// </summary>
        private static string NormalizeTextareaValue(string? value)
        {
            return (value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        private async Task<string> NormalizeBaseUrlWithFeedbackAsync(string? value, string defaultValue)
        {
            var trimmed = (value ?? "").Trim().TrimEnd('/');

            if (trimmed.Length == 0)
                return defaultValue;

            var normalized = NetopiaApiClient.NormalizeBaseUrl(trimmed, defaultValue);

            if (!string.Equals(normalized, trimmed, StringComparison.Ordinal))
                WarningNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.Fields.ApiBaseUrl.AutoNormalized"), trimmed), true);

            return normalized;
        }

        /// <summary>
        /// Builds the form from stored settings and checks them, and is also the re-render target
        /// of both POST actions. The raw API key never reaches the model; only its masked form
        /// does.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Refreshes the plugin's locale resources each time the page opens, so the resource
            // keys used below exist before they are looked up.
            await InstallLocaleResources.UpdateAsync();

            // Zero means the all-stores scope, and a store id means settings for that store are
            // being edited.
            var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();

            var settings = await settingService.LoadSettingAsync<NetopiaPaymentSettings>(storeScope);
            // An empty stored base URL is shown as the built-in default, and PublicKeyIsBuiltIn is
            // true when no custom public key is stored.
            var model = new ConfigurationModel
            {
                UseSandbox = settings.UseSandbox,
                PosSignature = settings.PosSignature,
                ApiKeyMasked = NetopiaTextHelper.Mask(settings.ApiKey),
                PublicKey = settings.PublicKey,
                PublicKeyIsBuiltIn = string.IsNullOrWhiteSpace(settings.PublicKey),
                NotificationUrl = netopiaPaymentManager.GetIpnUrl(),
                CreateOrderModeId = (int)settings.CreateOrderMode,
                SkipPaymentInfo = settings.SkipPaymentInfo,
                RedirectionTip = settings.RedirectionTip,
                Description = settings.Description,
                PaymentPageLanguage = settings.PaymentPageLanguage,
                SupportMultiCurrency = settings.SupportMultiCurrency,
                SupportedCurrencies = settings.SupportedCurrencies,
                SendOrderLines = settings.SendOrderLines,
                AutoRefundUnusedPayments = settings.AutoRefundUnusedPayments,
                ApiBaseUrlLive = string.IsNullOrWhiteSpace(settings.ApiBaseUrlLive) ? NetopiaDefaults.ApiBaseUrlLiveDefault : settings.ApiBaseUrlLive,
                ApiBaseUrlSandbox = string.IsNullOrWhiteSpace(settings.ApiBaseUrlSandbox) ? NetopiaDefaults.ApiBaseUrlSandboxDefault : settings.ApiBaseUrlSandbox,
                AdditionalFee = settings.AdditionalFee,
                AdditionalFeePercentage = settings.AdditionalFeePercentage,
                showDebugInfo = settings.showDebugInfo,
                SerialNumber = settings.SerialNumber,
                CreateOrderModeValues = await settings.CreateOrderMode.ToSelectListAsync(),
                ActiveStoreScopeConfiguration = storeScope,
            };

            // Loads the redirection tip for each language with store 0 and fallback to the default
            // value turned off, so a language with no translation shows an empty box.
            await AddLocalesAsync(languageService, model.Locales, async (locale, languageId) =>
            {
                locale.RedirectionTip = await localizationService.GetLocalizedSettingAsync(settings, x => x.RedirectionTip, languageId, 0, false, false);
            });

            // The Sandbox or Live label is shown only after a POS signature has been entered.
            if (!string.IsNullOrWhiteSpace(settings.PosSignature))
                model.ApiMode = await localizationService.GetResourceAsync(settings.UseSandbox ? "Plugins.ZENDATRA.NopPaymentNetopia.Sandbox" : "Plugins.ZENDATRA.NopPaymentNetopia.Live");
            model.LicenseStatus = await trialManager.GetLicenseStatusAsync();
            model.StoreUrl = await trialManager.GetStoreUrlAsync();
            model.TrialPeriodEnd = trialManager.GetTrialPeriodEnd();

            // Override flags only matter when a single store is being edited. With scope 0 they
            // stay false because every value is already the shared one.
            if (storeScope > 0)
            {
                model.UseSandbox_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.UseSandbox, storeScope);
                model.PosSignature_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.PosSignature, storeScope);
                model.ApiKey_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ApiKey, storeScope);
                model.PublicKey_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.PublicKey, storeScope);
                model.CreateOrderModeId_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.CreateOrderMode, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.SkipPaymentInfo, storeScope);
                model.RedirectionTip_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.RedirectionTip, storeScope);
                model.Description_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.Description, storeScope);
                model.PaymentPageLanguage_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.PaymentPageLanguage, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.SupportMultiCurrency, storeScope);
                model.SupportedCurrencies_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.SupportedCurrencies, storeScope);
                model.SendOrderLines_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.SendOrderLines, storeScope);
                model.AutoRefundUnusedPayments_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.AutoRefundUnusedPayments, storeScope);
                model.ApiBaseUrlLive_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ApiBaseUrlLive, storeScope);
                model.ApiBaseUrlSandbox_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.ApiBaseUrlSandbox, storeScope);
                model.AdditionalFee_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await settingService.SettingExistsAsync(settings, x => x.AdditionalFeePercentage, storeScope);
            }

            // Errors collected by trialManager are shown one notification each, before the licence
            // message.
            if (trialManager.HasErrors())
            {
                foreach (string error in trialManager.GetErrors())
                    ErrorNotification(error);
            }

            await ShowLicenseMessageAsync();

            var notificationUrl = model.NotificationUrl ?? "";
            if (notificationUrl.Contains("localhost", StringComparison.OrdinalIgnoreCase) ||
                notificationUrl.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                WarningNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.LocalhostIpnWarning"), true);
            }

            // Warns when the store's primary currency is not accepted under the current settings.
            // A primary currency id that matches no currency skips the check.
            var configuredCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            if (configuredCurrency != null && !netopiaPaymentManager.IsCurrencySupported(settings, configuredCurrency.CurrencyCode))
            {
                WarningNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.Warning.CurrencyNotSupported"), configuredCurrency.CurrencyCode));
            }

            // The check runs only for a custom key; a blank key means the built-in one is used and
            // is not validated here.
            if (!string.IsNullOrWhiteSpace(settings.PublicKey) && !NetopiaJwtHelper.TryLoadPublicKey(settings.PublicKey, out _))
            {
                WarningNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.Warning.InvalidPublicKey"), true);
            }

            // Each pair holds a stored URL and the default used when normalizing it.
            var endpointsToCheck = new[]
            {
                (settings.ApiBaseUrlLive, NetopiaDefaults.ApiBaseUrlLiveDefault),
                (settings.ApiBaseUrlSandbox, NetopiaDefaults.ApiBaseUrlSandboxDefault)
            };
            foreach (var endpoint in endpointsToCheck)
            {
                // Applies the same trim and normalize steps as NormalizeBaseUrlWithFeedbackAsync,
                // so any stored URL that a save would rewrite is flagged. Empty values are skipped
                // because they fall back to the default.
                var value = (endpoint.Item1 ?? "").Trim().TrimEnd('/');
                if (value.Length > 0 && !string.Equals(NetopiaApiClient.NormalizeBaseUrl(value, endpoint.Item2), value, StringComparison.Ordinal))
                    WarningNotification(string.Format(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.Warning.InvalidApiBaseUrl"), value), true);
            }

            return View(GetViewPath("Configure"), model);
        }

        /// <summary>
        /// Runs only when the form was posted with the "save" button. FormValueRequired picks
        /// between this action and TestConnection on the same URL.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // On validation failure, the GET action is returned without saving, and the errors
            // stay in ModelState for the view.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await settingService.LoadSettingAsync<NetopiaPaymentSettings>(storeScope);

            settings.UseSandbox = model.UseSandbox;
            // The POS signature is truncated to PosSignatureMaxLength, and a null result is stored
            // as an empty string.
            settings.PosSignature = NetopiaTextHelper.Truncate(model.PosSignature, NetopiaDefaults.PosSignatureMaxLength) ?? "";

            // The form only shows the masked key, so a blank field keeps the stored key and only a
            // typed value replaces it.
            if (!string.IsNullOrWhiteSpace(model.ApiKey))
            {
                settings.ApiKey = model.ApiKey.Trim();
            }
            settings.PublicKey = NormalizeTextareaValue(model.PublicKey);
            // An invalid custom public key is still saved; the admin gets a warning and the parse
            // error goes to the debug log.
            if (settings.PublicKey.Length > 0 && !NetopiaJwtHelper.TryLoadPublicKey(settings.PublicKey, out var publicKeyError))
            {
                WarningNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.Warning.InvalidPublicKey"), true);
                await DebugLog($"Public key validation error: {publicKeyError}");
            }
            // A posted id that is not a CreateOrderMode member leaves the current mode unchanged.
            settings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId) ? (CreateOrderMode)model.CreateOrderModeId : settings.CreateOrderMode;
            settings.SkipPaymentInfo = model.SkipPaymentInfo;
            settings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            // Angle brackets become spaces, a blank result falls back to
            // DefaultDescriptionTemplate and the text is cut to DescriptionMaxLength. For example,
            // "<b>Order</b>" becomes "b Order /b".
            settings.Description = (model.Description ?? "").Replace('<', ' ').Replace('>', ' ').Trim();
            if (string.IsNullOrWhiteSpace(settings.Description))
                settings.Description = NetopiaDefaults.DefaultDescriptionTemplate;
            if (settings.Description.Length > NetopiaDefaults.DescriptionMaxLength)
                settings.Description = settings.Description.Substring(0, NetopiaDefaults.DescriptionMaxLength);
            // A language the helper cannot normalize is stored as an empty string.
            settings.PaymentPageLanguage = NetopiaLanguageHelper.Normalize(model.PaymentPageLanguage) ?? "";
            settings.SupportMultiCurrency = model.SupportMultiCurrency;
            settings.SupportedCurrencies = NormalizeSupportedCurrencies(model.SupportedCurrencies);
            settings.SendOrderLines = model.SendOrderLines;
            settings.AutoRefundUnusedPayments = model.AutoRefundUnusedPayments;
            // Both URLs may raise an auto-normalized warning. Empty input stores the default
            // rather than an empty string.
            settings.ApiBaseUrlLive = await NormalizeBaseUrlWithFeedbackAsync(model.ApiBaseUrlLive, NetopiaDefaults.ApiBaseUrlLiveDefault);
            settings.ApiBaseUrlSandbox = await NormalizeBaseUrlWithFeedbackAsync(model.ApiBaseUrlSandbox, NetopiaDefaults.ApiBaseUrlSandboxDefault);
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // showDebugInfo and SerialNumber are always saved at store 0, so they are shared by
            // all stores whatever scope is active. Each save here passes false for cache clearing,
            // and the cache is cleared once afterwards.
            await settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
            await settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);
            // For each field, the value is saved at the active scope when its override box is
            // ticked or the scope is 0. Otherwise the store-level value is removed so the shared
            // one applies.
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PosSignature, model.PosSignature_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, model.ApiKey_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PublicKey, model.PublicKey_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Description, model.Description_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PaymentPageLanguage, model.PaymentPageLanguage_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SupportedCurrencies, model.SupportedCurrencies_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendOrderLines, model.SendOrderLines_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AutoRefundUnusedPayments, model.AutoRefundUnusedPayments_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiBaseUrlLive, model.ApiBaseUrlLive_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiBaseUrlSandbox, model.ApiBaseUrlSandbox_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            // A single cache clear after all the uncached saves, so the following existence check
            // and later loads see the new values.
            await settingService.ClearCacheAsync();

            // Creates a shared store-0 redirection tip record if none exists yet, before the
            // per-language values are saved against it below.
            if (!await settingService.SettingExistsAsync(settings, x => x.RedirectionTip))
                await settingService.SaveSettingAsync(settings, x => x.RedirectionTip, 0, true);

            // Drops the cached settings dictionary as well, so other readers do not keep using the
            // values from before the save.
            await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Saves each language's tip trimmed; a null tip is stored as an empty string.
            foreach (var locale in model.Locales)
            {
                await localizationService.SaveLocalizedSettingAsync(settings, x => x.RedirectionTip, locale.LanguageId, (locale.RedirectionTip ?? "").Trim());
            }

            // Called after the settings, including the serial number, have been saved.
            await trialManager.RefreshRegisterAsync();

            // The settings are saved even when the POS signature is blank; only a warning is
            // raised.
            if (string.IsNullOrWhiteSpace(settings.PosSignature))
            {
                WarningNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.MissingCredentials"), true);
            }

            // Logging happens if debug output was on before this save or is being turned on by it.
            // The API key is masked and a custom public key is shortened with MaskLong; the POS
            // signature and URLs are written as they are.
            if (showDebugInfo || model.showDebugInfo)
            {
                await zendatraLogger.LogMessageAsync(
                    $"Store {storeScope}. UseSandbox: {settings.UseSandbox}. PosSignature: {settings.PosSignature}. " +
                    $"ApiKey: {NetopiaTextHelper.Mask(settings.ApiKey)}. PublicKey: {(string.IsNullOrWhiteSpace(settings.PublicKey) ? "built-in" : NetopiaTextHelper.MaskLong(settings.PublicKey))}. " +
                    $"CreateOrderMode: {settings.CreateOrderMode}. Description: {settings.Description}. " +
                    $"PaymentPageLanguage: {settings.PaymentPageLanguage}. SupportMultiCurrency: {settings.SupportMultiCurrency}. " +
                    $"SupportedCurrencies: {settings.SupportedCurrencies}. SendOrderLines: {settings.SendOrderLines}. " +
                    $"AutoRefundUnusedPayments: {settings.AutoRefundUnusedPayments}. " +
                    $"ApiBaseUrlLive: {settings.ApiBaseUrlLive}. ApiBaseUrlSandbox: {settings.ApiBaseUrlSandbox}.");
            }

            SuccessNotification(await localizationService.GetResourceAsync("Admin.Plugins.Saved"));

            // Clearing ModelState makes the re-rendered form show the stored, normalized values
            // instead of the raw posted ones.
            ModelState.Clear();
            return await Configure();
        }

        /// <summary>
        /// Shares the Configure route and runs when the "testconnection" button is pressed. The
        /// form values are applied to a loaded settings object that is never saved, so a test can
        /// be run before saving.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("testconnection")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> TestConnection(ConfigurationModel model)
        {
            var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await settingService.LoadSettingAsync<NetopiaPaymentSettings>(storeScope);
            settings.UseSandbox = model.UseSandbox;
            // Unlike the save path, the signature is only trimmed here, not truncated.
            settings.PosSignature = (model.PosSignature ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(model.ApiKey))
                settings.ApiKey = model.ApiKey.Trim();
            // Invalid URLs still raise the same auto-normalized warnings as on save.
            settings.ApiBaseUrlLive = await NormalizeBaseUrlWithFeedbackAsync(model.ApiBaseUrlLive, NetopiaDefaults.ApiBaseUrlLiveDefault);
            settings.ApiBaseUrlSandbox = await NormalizeBaseUrlWithFeedbackAsync(model.ApiBaseUrlSandbox, NetopiaDefaults.ApiBaseUrlSandboxDefault);

            try
            {
                // Asks for the status of the POS id itself; any answer without an exception counts
                // as a working connection.
                var response = await apiClient.GetStatusAsync(settings, new NtpStatusRequest { PosId = settings.PosSignature });
                SuccessNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.ConnectionSuccess"));
                await zendatraLogger.LogMessageAsync(
                    $"NTP current status. pos: {settings.PosSignature}, status: {response.Payment?.Status}, ntpId: {response.Payment?.NtpId}, amount: {response.Payment?.Amount}, currency: {response.Payment?.Currency}.");
            }
            catch (NetopiaException exception) when (exception.HttpStatusCode == 404)
            {
                SuccessNotification(await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.ConnectionReachableNoPayment"));
                await DebugLog($"Connection test header HTTP 404. TraceId: {exception.TraceId}.");
            }
            catch (Exception exception)
            {
                ErrorNotification($"{await localizationService.GetResourceAsync("Plugins.ZENDATRA.NopPaymentNetopia.ConnectionFailed")} {exception.Message}");
                await DebugLog($"Connection test failed: {exception.Message}");
            }

            // ModelState is not cleared here, so the page shows the posted form values again next
            // to the result.
            return await Configure();
        }

        /// <summary>
        /// Empties the plugin log file and then sends the admin to the standard admin log list.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            zendatraLogger.ClearLogFile();
            return RedirectToAction("List", "Log", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            var content = await zendatraLogger.ReadAllBytesAsync();
            if (content != null)
                return File(content, MimeTypes.TextPlain, Path.GetFileName(zendatraLogger.GetLogFilePath()));
            return RedirectToAction("List", "Log", new { area = AreaNames.ADMIN });
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            if (await trialManager.RenewTrialPeriodAsync())
            {
                SuccessNotification("The trial period has been extended.");
            }
            else
            {
                await DebugLog(trialManager.GetDebug());
                if (trialManager.HasErrors())
                {
                    foreach (string error in trialManager.GetErrors())
                        ErrorNotification(error);
                }
            }
            // The redirect back to the GET Configure page runs on both paths, so the notifications
            // appear on the reloaded settings page.
            return RedirectToAction("Configure", "NetopiaPaymentSettings", new { area = AreaNames.ADMIN });
        }

    }
}

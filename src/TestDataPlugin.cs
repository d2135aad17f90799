using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// Licence and trial period of the plug-in
/// </summary>
public class TestDataPlugin
{
    /// <summary>
    /// Length of the trial period, counted from the plug-in's installation
    /// </summary>
    public static TimeSpan TrialPeriod => TimeSpan.FromDays(30);

    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IStoreContext _storeContext;
    private readonly NetopiaPaymentSettings _settings;
    private readonly List<string> _errors = new();
    private string _debug = "";

    public TestDataPlugin(ISettingService settingService, ILocalizationService localizationService,
        IStoreContext storeContext, NetopiaPaymentSettings netopiaPaymentSettings)
    {
        _settingService = settingService;
        _localizationService = localizationService;
        _storeContext = storeContext;
        _settings = netopiaPaymentSettings;
    }

    private DateTime TrialEnd => _settings.TrialStartUtc + TrialPeriod;

    public Task<LicenseStatus> GetLicenseStatusAsync() =>
        Task.FromResult(_settings.TrialStartUtc <= DateTime.UtcNow && DateTime.UtcNow < TrialEnd
            ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired);

    public async Task<string> GetMessageAboutLicenceAsync() =>
        await GetLicenseStatusAsync() == LicenseStatus.TrialExpired
            ? string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Licence.TrialExpired"), GetTrialPeriodEnd())
            : "";

    public async Task<string> GetStoreUrlAsync() => (await _storeContext.GetCurrentStoreAsync()).Url;

    public string GetTrialPeriodEnd() => TrialEnd.ToString("yyyy-MM-dd HH:mm 'UTC'");

    public bool HasErrors() => _errors.Count > 0;

    public IList<string> GetErrors() => _errors;

    public string GetDebug() => _debug;

    private async Task<bool> AskLicenseServerAsync(string request, string serialNumber)
    {
        var (accepted, answer) = await LicenseServer.SendAsync(request, await GetStoreUrlAsync(), serialNumber);
        _debug = $"Licence server, {request}: {(accepted ? "accepted" : "refused")}. {answer}";
        if (!accepted)
            _errors.Add(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.NetopiaPayments.Licence.Refused"), answer));
        return accepted;
    }

    /// <summary>
    /// Registers the serial number entered in the settings with the licence server
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<NetopiaPaymentSettings>()).SerialNumber;
        if (!string.IsNullOrWhiteSpace(serialNumber))
            await AskLicenseServerAsync("register", serialNumber);
    }

    /// <summary>
    /// Asks the licence server for a new trial period
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        if (!await AskLicenseServerAsync("trial", _settings.SerialNumber))
            return false;

        var settings = await _settingService.LoadSettingAsync<NetopiaPaymentSettings>();
        settings.TrialStartUtc = DateTime.UtcNow;
        await _settingService.SaveSettingAsync(settings, x => x.TrialStartUtc, 0, true);
        return true;
    }
}

/*
 * Adds an admin system warning carrying the licence message from TestDataPlugin whenever that
 * message is non-empty, and adds nothing when it is null or empty.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
    {
        _plugin = vsn;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;

        // DontEncode is set, so the text is output without HTML encoding and any markup in the
        // message renders as-is.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + PluginLog.CorruptInstallationError + message,
            DontEncode = true
        });
    }
}

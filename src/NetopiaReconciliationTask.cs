/*
 * Scheduled task that runs the payment manager's reconciliation only when the plugin is installed.
 * The first step looks up the plugin descriptor and returns early if the lookup fails or finds
 * nothing installed; the second step calls ReconcileAsync. Each step catches its own exceptions
 * and logs them under the reconciliation log prefix.
 */
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;


namespace MelveVo.Plugin.Payments.NETOPIAPayments;

public class NetopiaReconciliationTask : IScheduleTask
{
    private readonly IPluginService _pluginService;
    private readonly INetopiaPaymentManager _netopiaPaymentManager;
    private readonly ILogger _logger;

    public NetopiaReconciliationTask(IPluginService pluginService, INetopiaPaymentManager netopiaPaymentManager, ILogger logger)
    {
        _pluginService = pluginService;
        _netopiaPaymentManager = netopiaPaymentManager;
        _logger = logger;
    }

    public async Task ExecuteAsync()
    {
        // Check plugin installed
        try
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
    PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

            // InstalledOnly already filters the lookup, and these null and Installed checks turn
            // an uninstalled plugin into a silent no-op.
            if (descriptor == null || !descriptor.Installed)
                return;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.Reconcile + "Plugin descriptor check non riuscito", ex);
            return;
        }

        try
        {
            await _netopiaPaymentManager.ReconcileAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(PluginLog.Reconcile + "Esecuzione riconciliazione fallita", ex);
        }
    }
}

/*
 * Scheduled task that first confirms the plug-in is found and installed, and only then runs the
 * payment manager's reconciliation. Each phase has its own try block, so a failure in either is
 * logged and swallowed and never reaches the task scheduler.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.GoCardlessPayment;

public class GoCardlessCheckPaymentsTask : IScheduleTask
{
    private readonly IPluginService _pluginService;
    private readonly IGoCardlessPaymentManager _goCardlessPaymentManager;
    private readonly ILogger _logger;

    public GoCardlessCheckPaymentsTask(
        IPluginService pluginService,
        IGoCardlessPaymentManager goCardlessPaymentManager,
        ILogger logger)
    {
        _pluginService = pluginService;
        _goCardlessPaymentManager = goCardlessPaymentManager;
        _logger = logger;
    }

    public async Task ExecuteAsync()
    {
        try
        {
            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
            // A missing or uninstalled plug-in ends the run silently, with nothing logged.
            if (pluginDescriptor is null || !pluginDescriptor.Installed) return;
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync("GoCardless reconciliation task failed.", exception);
            return;
        }

        try
        {
            await _goCardlessPaymentManager.ReconcileAsync();
        }
        catch (Exception exception)
        {
            // This is the same message as the lookup failure, so the log text alone does not tell
            // which phase threw.
            await _logger.ErrorAsync("GoCardless reconciliation task failed.", exception);
        }
    }
}

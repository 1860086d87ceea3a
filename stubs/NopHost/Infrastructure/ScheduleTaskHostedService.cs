// The example host doing nopCommerce's part: its task thread, running each enabled schedule task every Seconds.
using Nop.Core.Infrastructure;
using Nop.Services.ScheduleTasks;

namespace NopHost.Infrastructure;

public class ScheduleTaskHostedService(ILogger<ScheduleTaskHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var startedUtc = DateTime.UtcNow;
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                using var scope = EngineContext.Current.CreateScope();
                var scheduleTaskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
                var scheduleTaskRunner = scope.ServiceProvider.GetRequiredService<IScheduleTaskRunner>();
                foreach (var task in await scheduleTaskService.GetAllTasksAsync())
                    if (DateTime.UtcNow >= (task.LastStartUtc ?? startedUtc).AddSeconds(task.Seconds))
                        await scheduleTaskRunner.ExecuteAsync(task);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(exception, "Schedule task run failed");
            }
        }
    }
}

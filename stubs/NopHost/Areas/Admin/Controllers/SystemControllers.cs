// The example host doing nopCommerce's part: admin plug-in list, schedule tasks, system warnings and stores.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Events;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;
using NopHost.Models;

namespace NopHost.Areas.Admin.Controllers;

public class PluginController(IPluginService pluginService, INotificationService notificationService) : BaseAdminController
{
    public async Task<IActionResult> List()
    {
        var model = new List<PluginRowModel>();
        foreach (var descriptor in await pluginService.GetPluginDescriptorsAsync<IPlugin>(LoadPluginsMode.All))
            model.Add(new PluginRowModel
            {
                SystemName = descriptor.SystemName, FriendlyName = descriptor.FriendlyName, Group = descriptor.Group,
                Version = descriptor.Version, Installed = descriptor.Installed,
                ConfigurationUrl = descriptor.Installed ? descriptor.Instance<IPlugin>(HttpContext.RequestServices).GetConfigurationPageUrl() : null
            });
        return View("~/Views/Admin/Plugin/List.cshtml", model);
    }

    private async Task<IActionResult> ChangePluginAsync(string systemName, Func<PluginDescriptor, Task> change, string done)
    {
        try
        {
            var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All);
            if (descriptor != null)
            {
                await change(descriptor);
                notificationService.SuccessNotification($"{descriptor.FriendlyName}: {done}");
            }
        }
        catch (Exception exception)
        {
            await notificationService.ErrorNotificationAsync(exception);
        }
        return RedirectToAction("List");
    }

    /// <summary>
    /// Install runs the plug-in's InstallAsync at once within this request and marks the
    /// descriptor, whereas nopCommerce's admin only marks a plug-in for install or uninstall and
    /// performs it after the application restarts.
    /// </summary>
    [HttpPost]
    public Task<IActionResult> Install(string systemName) => ChangePluginAsync(systemName, async descriptor =>
    {
        if (descriptor.Installed)
            return;
        await descriptor.Instance<IPlugin>(HttpContext.RequestServices).InstallAsync();
        descriptor.Installed = true;
    }, "installed");

    [HttpPost]
    public Task<IActionResult> Uninstall(string systemName)
        => ChangePluginAsync(systemName, descriptor => pluginService.UninstallPluginAsync(descriptor.SystemName), "uninstalled");

    [HttpPost]
    public Task<IActionResult> Update(string systemName)
        => ChangePluginAsync(systemName, descriptor => descriptor.Instance<IPlugin>(HttpContext.RequestServices)
            .UpdateAsync(descriptor.Version, descriptor.Version), "updated");
}

public class ScheduleTaskController(IScheduleTaskService scheduleTaskService, IScheduleTaskRunner scheduleTaskRunner,
    INotificationService notificationService) : BaseAdminController
{
    public async Task<IActionResult> List()
        => View("~/Views/Admin/ScheduleTask/List.cshtml", await scheduleTaskService.GetAllTasksAsync(true));

    [HttpPost]
    public async Task<IActionResult> RunNow(int id)
    {
        try
        {
            var task = await scheduleTaskService.GetTaskByIdAsync(id);
            if (task != null)
            {
                await scheduleTaskRunner.ExecuteAsync(task, true, true, false);
                notificationService.SuccessNotification($"{task.Name}: done");
            }
        }
        catch (Exception exception)
        {
            await notificationService.ErrorNotificationAsync(exception);
        }
        return RedirectToAction("List");
    }
}

public class CommonController(IEventPublisher eventPublisher) : BaseAdminController
{
    /// <summary>
    /// Only warnings added by handlers of SystemWarningCreatedEvent appear, whereas nopCommerce's
    /// system warnings page also runs its own checks before publishing that event.
    /// </summary>
    public async Task<IActionResult> Warnings()
    {
        var warningEvent = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warningEvent);
        return View("~/Views/Admin/Common/Warnings.cshtml", new WarningsModel { Warnings = warningEvent.SystemWarnings });
    }
}

public class HomeController : BaseAdminController
{
    public IActionResult Index() => RedirectToAction("List", "Order");
}

public class StoreController(IStoreService storeService) : BaseAdminController
{
    /// <summary>Adds a store (answers its id); the configure pages then take a store scope (?storeScope=id).</summary>
    [HttpPost]
    public async Task<IActionResult> Create(string name, string url)
    {
        var store = new Nop.Core.Domain.Stores.Store { Name = name, Url = url, Hosts = new Uri(url).Authority, DefaultLanguageId = 1, DisplayOrder = 2 };
        await storeService.InsertStoreAsync(store);
        return Content(store.Id.ToString());
    }
}

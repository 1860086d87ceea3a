/*
 * Checks through the host's own services that installing the plug-in left its default settings, an
 * active payment method and widget, an enabled scheduled task at the plug-in's interval, and a
 * localized payment method description.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace GoCardlessPayment.Tests;

[Collection(StoreCollection.Name)]
public class InstallTests(StoreFixture store)
{
    [Fact]
    public async Task HostInstallsThePluginWithDefaultsMethodWidgetTaskAndTexts()
    {
        using var scope = store.Scope();
        var services = scope.ServiceProvider;
        var settingService = services.GetRequiredService<ISettingService>();

        var settings = await settingService.LoadSettingAsync<GoCardlessPaymentSettings>();
        Assert.True(settings.UseSandbox);
        Assert.Equal(GoCardlessPaymentFlow.InstantBankPay, settings.PaymentFlow);
        Assert.Equal(GoCardlessPaidOn.Confirmed, settings.PaidOn);
        Assert.Equal("GBP", settings.Currencies);
        Assert.Equal("GBP,EUR", settings.InstantCurrencies);
        Assert.Equal("Online order {order}", settings.Description);

        // Active payment plugins are only those enabled in the payment settings, so this checks
        // activation, not just installation.
        var active = await services.GetRequiredService<IPaymentPluginManager>().LoadActivePluginsAsync();
        Assert.Contains(active, method => method is GoCardlessPaymentProcessor);
        Assert.Contains(GoCardlessDefaults.SystemName, (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);

        var task = await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(GoCardlessDefaults.TaskType);
        Assert.NotNull(task);
        Assert.True(task.Enabled);
        Assert.Equal(GoCardlessDefaults.TaskSeconds, task.Seconds);

        var localization = services.GetRequiredService<ILocalizationService>();
        var description = await localization.GetResourceAsync(GoCardlessDefaults.PaymentMethodDescription);
        // Getting the key itself back is treated as the resource being missing, so a different
        // text shows the description was added.
        Assert.NotEqual(GoCardlessDefaults.PaymentMethodDescription, description, StringComparer.OrdinalIgnoreCase);
    }
}

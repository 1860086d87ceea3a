/*
 * Runs uninstall and update through the admin plug-in list, just as the list's buttons post them,
 * then checks the database through a fresh service scope. Each test puts back what it changed in a
 * finally block. After uninstall, the plug-in is reinstalled and its token is set again. After
 * update, the added language is deleted and the default texts are restored. The other tests in the
 * collection need an installed, configured plug-in.
 */
using System.Reflection;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>Uninstall and update through the host's plug-in list.</summary>
[Collection(StoreCollection.Name)]
public class PluginLifecycleTests(StoreFixture store)
{
    private const string TitleKey = "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.Config.Title", ErrorTitleKey = "Plugins.Payments.GoCardless.ErrorTitle";

    /// <summary>
    /// The result page is left in admin.Page, which is where the callers read the outcome message.
    /// </summary>
    private static Task<Shopper> PluginActionAsync(Shopper admin, string action) =>
        admin.PostAsync("/Admin/Plugin/" + action, new() { ["systemName"] = GoCardlessDefaults.SystemName });

    [Fact]
    public async Task UninstallRemovesSettingsEveryTextMethodWidgetAndTask()
    {
        using var admin = new Shopper();
        try
        {
            await PluginActionAsync(admin, "Uninstall");
            Assert.Contains("GoCardless: uninstalled", admin.Page);

            using var scope = store.Scope();
            var services = scope.ServiceProvider;
            var settingService = services.GetRequiredService<ISettingService>();
            // Currencies acts as a probe: if that setting no longer exists, the plug-in's settings
            // have been removed.
            Assert.False(await settingService.SettingExistsAsync(new GoCardlessPaymentSettings(), s => s.Currencies));
            Assert.DoesNotContain(GoCardlessDefaults.SystemName, (await settingService.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames);
            Assert.DoesNotContain(GoCardlessDefaults.SystemName, (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
            Assert.Null(await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(GoCardlessDefaults.TaskType));

            //every text the plug-in installs is gone (the list is the plug-in's own)
            var texts = (Dictionary<string, string>)typeof(InstallLocaleResources)
                .GetProperty("Resources", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
            var localization = services.GetRequiredService<ILocalizationService>();
            var left = new List<string>();
            foreach (var key in texts!.Keys)
                if (!string.IsNullOrEmpty(await localization.GetResourceAsync(key, 1, false, "", true)))
                    left.Add(key);
            Assert.Empty(left);
        }
        finally
        {
            // Uninstall removed the settings, so after reinstalling, the sandbox token and secret
            // are saved again for the tests that follow.
            await PluginActionAsync(admin, "Install");
            await store.ConfigureTokenAsync();
        }
    }

    [Fact]
    public async Task UpdateAddsTheMissingTextToItsLanguageAndTheTaskAndKeepsChangedTexts()
    {
        // A second language lets the test show that update adds a missing text only to its own
        // language.
        var french = new Language { Name = "Français", LanguageCulture = "fr-FR", Published = true, DisplayOrder = 2 };
        using (var scope = store.Scope())
        {
            var localization = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
            await scope.ServiceProvider.GetRequiredService<IRepository<Language>>().InsertAsync(french);
            // Three cases are set up: the English error title deleted, the English title
            // customised, and a French error title added. The scheduled task is also deleted.
            await localization.DeleteLocaleResourceAsync(ErrorTitleKey);
            await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [TitleKey] = "My title" });
            await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [ErrorTitleKey] = "Problème de paiement" }, french.Id);
            var tasks = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
            await tasks.DeleteTaskAsync(await tasks.GetTaskByTypeAsync(GoCardlessDefaults.TaskType));
        }

        using var admin = new Shopper();
        try
        {
            await PluginActionAsync(admin, "Update");
            Assert.Contains("GoCardless: updated", admin.Page);

            using var scope = store.Scope();
            var localization = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
            // The missing English text comes back with its default value.
            Assert.Equal("Payment problem", await localization.GetResourceAsync(ErrorTitleKey, 1, false, "", true));
            // A text that already exists, even a changed one, is kept.
            Assert.Equal("My title", await localization.GetResourceAsync(TitleKey, 1, false, "", true));
            Assert.Equal("Problème de paiement", await localization.GetResourceAsync(ErrorTitleKey, french.Id, false, "", true));
            var task = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(GoCardlessDefaults.TaskType);
            Assert.NotNull(task);
            // The task is created again, and it is enabled.
            Assert.True(task.Enabled);
        }
        finally
        {
            using (var scope = store.Scope())
            {
                await scope.ServiceProvider.GetRequiredService<IRepository<Language>>().DeleteAsync(french);
                // Deleting the language row does not remove its texts, so the French resources are
                // deleted separately.
                await scope.ServiceProvider.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync("", french.Id);
            }
            // Restoring the defaults also puts back the customised title for the tests that
            // follow.
            await admin.PostAsync("/Admin/GoCardlessPaymentSettings/RestoreDefaultResources");
        }
    }
}

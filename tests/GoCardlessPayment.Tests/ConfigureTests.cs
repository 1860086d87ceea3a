/*
 * Drives the plug-in's admin configure page over HTTP as an admin and checks both what the page
 * shows and what ends up in the settings store. LoadAsync and SaveAsync each read or write the
 * settings through a fresh service scope, and Form builds a complete save post from a settings
 * object so a test can change only the fields it is about. All tests share the collection
 * fixture's one store, so most of them snapshot what they alter and put it back in a finally
 * block. The api alias reaches the GoCardless stub's bank to change its creditor.
 */
extern alias api;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The configure page: display, save rules, store scope, test connection, default texts and the debug log.</summary>
[Collection(StoreCollection.Name)]
public class ConfigureTests(StoreFixture store)
{
    /// <summary>
    /// Page is the path for both the GET and the POST of the configure action; Admin and Texts are
    /// resource-name prefixes that the tests append keys to.
    /// </summary>
    private const string Page = "/Admin/GoCardlessPaymentSettings/Configure", Admin = "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.",
        Texts = "Plugins.MelveVo.GoCardless.";

    /// <summary>
    /// Store id 0 gives the all-stores values; another id gives that store's values, with its
    /// overrides applied.
    /// </summary>
    private async Task<GoCardlessPaymentSettings> LoadAsync(int storeId = 0)
    {
        using var scope = store.Scope();
        return await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<GoCardlessPaymentSettings>(storeId);
    }

    /// <summary>
    /// Without a store id the values are written for all stores, which is where LoadAsync() reads
    /// them back from.
    /// </summary>
    private async Task SaveAsync(GoCardlessPaymentSettings settings)
    {
        using var scope = store.Scope();
        await scope.ServiceProvider.GetRequiredService<ISettingService>().SaveSettingAsync(settings);
    }

    /// <summary>The page's form as posted by the save button, filled with the given settings.</summary>
    private static Dictionary<string, string> Form(GoCardlessPaymentSettings s) => new()
    {
        ["UseSandbox"] = s.UseSandbox.ToString(), ["TestAccessToken"] = s.TestAccessToken, ["TestWebhookSecret"] = s.TestWebhookSecret,
        ["LiveAccessToken"] = s.LiveAccessToken, ["LiveWebhookSecret"] = s.LiveWebhookSecret, ["PaymentFlowId"] = ((int)s.PaymentFlow).ToString(),
        ["InstantCurrencies"] = s.InstantCurrencies, ["EnableFallback"] = s.EnableFallback.ToString(), ["PaidOnId"] = ((int)s.PaidOn).ToString(),
        ["Currencies"] = s.Currencies, ["SupportMultiCurrency"] = s.SupportMultiCurrency.ToString(),
        ["CancelPaymentWithOrder"] = s.CancelPaymentWithOrder.ToString(), ["TransactionPrefix"] = s.TransactionPrefix, ["Description"] = s.Description,
        ["SendCustomerData"] = s.SendCustomerData.ToString(), ["SkipSuccessScreen"] = s.SkipSuccessScreen.ToString(), ["RedirectionTip"] = s.RedirectionTip,
        ["AdditionalFee"] = s.AdditionalFee.ToString(CultureInfo.InvariantCulture), ["AdditionalFeePercentage"] = s.AdditionalFeePercentage.ToString(),
        ["showDebugInfo"] = s.showDebugInfo.ToString(), ["SerialNumber"] = s.SerialNumber, ["save"] = "save"
    };

    /// <summary>
    /// Finds the link in the plugin list instead of building it, so the test also proves the list
    /// points at the page. Blank sandbox credentials and disabled re-posting of payments are set up
    /// so that the warnings appear.
    /// </summary>
    [Fact]
    public async Task PluginListLinkOpensThePageWithItsSettingsAndWarnings()
    {
        using var admin = new Shopper();
        await admin.GetAsync("/Admin/Plugin/List");
        // The group captures any href that ends in the page path; if nothing matches, the value is
        // empty and the next assertion fails.
        var link = Regex.Match(admin.Page, "href=\"([^\"]+" + Page + ")\"").Groups[1].Value;
        Assert.NotEmpty(link);

        // Declared outside the scope so the finally block can save it back; it is replaced by the
        // loaded settings straight away.
        var paymentSettings = new PaymentSettings();
        using (var scope = store.Scope())
        {
            var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
            paymentSettings = await settingService.LoadSettingAsync<PaymentSettings>();
            paymentSettings.AllowRePostingPayments = false;
            await settingService.SaveSettingAsync(paymentSettings);
        }
        // An empty token and an empty webhook secret are what the CredentialsMissing and
        // WebhookMissing warnings report.
        await store.ConfigureAsync(settings => settings.TestAccessToken = settings.TestWebhookSecret = "");
        try
        {
            await admin.GetAsync(link);
            // Decoded so that resource texts with characters the page encodes, such as
            // apostrophes, still match as plain text.
            var page = WebUtility.HtmlDecode(admin.Page);
            Assert.Equal(HttpStatusCode.OK, admin.Status);
            // Each warning has to appear as its own list item, not just somewhere on the page.
            foreach (var warning in new[] { "CredentialsMissing", "WebhookMissing", "WebhookHttpsRequired", "AllowRePostingPaymentsDisabled" })
                Assert.Contains($"<li>{await store.TextAsync(Admin + "Config.Warnings." + warning)}</li>", page);
            // The sandbox mode text takes the API host as its argument, so this checks that
            // UseSandbox picks the sandbox host.
            Assert.Contains(string.Format(await store.TextAsync(Admin + "Config.ApiMode.Sandbox"), "api-sandbox.gocardless.com"), page);
            Assert.Contains(string.Format(await store.TextAsync(Admin + "Config.ReferenceExample"), "123"), page);
            // The webhook address shown to copy into GoCardless is built from the store's own URL.
            Assert.Contains($"value=\"{StoreFixture.HostUrl}/GoCardlessPayment/Webhook\"", page);
            Assert.Contains("value=\"GBP\"", page);
            Assert.Contains("<span>English</span>", page);
            Assert.Contains("name=\"Locales[0].RedirectionTip\"", page);
            Assert.Contains(await store.TextAsync(Admin + "Config.LicenseStatus"), page);
            // With no store scope chosen, no per-store override checkboxes are rendered.
            Assert.DoesNotContain("_OverrideForStore", page);
        }
        finally
        {
            // Puts back re-posting and, through the fixture, the working token and secret for the
            // tests that follow.
            paymentSettings.AllowRePostingPayments = true;
            using (var scope = store.Scope())
                await scope.ServiceProvider.GetRequiredService<ISettingService>().SaveSettingAsync(paymentSettings);
            await store.ConfigureTokenAsync();
        }
    }

    //saved: the value stored (null: the stored value stays); warning: the resource of the warning shown (null: none)
    [Theory]
    [InlineData("TestAccessToken", "  sandbox_other  ", "sandbox_other", null)]
    [InlineData("TestAccessToken", " other ", "other", "Config.Errors.SandboxTokenFormat")]
    [InlineData("LiveAccessToken", "sandbox_x", "sandbox_x", "Config.Errors.LiveTokenFormat")]
    [InlineData("Currencies", "eur; gbp\nusd", "EUR,GBP,USD", null)]
    [InlineData("Currencies", " ", "GBP", null)]
    [InlineData("Currencies", "GBP,XYZ", null, "Config.Errors.UnsupportedCurrency")]
    [InlineData("InstantCurrencies", "eur", "EUR", null)]
    [InlineData("InstantCurrencies", "GBP,USD", null, "Config.Errors.UnsupportedInstantCurrency")]
    [InlineData("TransactionPrefix", " WEB-1_+ ", "WEB-1_+", null)]
    [InlineData("TransactionPrefix", "A B", null, "Config.Errors.InvalidTransactionPrefix")]
    [InlineData("Description", " Order {order}{customer} ", "Order {order}", null)]
    [InlineData("Description", "{description}", "Online order {order}", null)]
    public async Task SaveCleansAndChecksTheValues(string field, string posted, string saved, string warning)
    {
        // Each row posts one field changed. Trimming example: " WEB-1_+ " is stored as "WEB-1_+".
        // Currency lists may be split by ";", spaces or newlines, are upper-cased and joined with
        // ",", and a blank list falls back to GBP. A refused value keeps the stored one and shows
        // the warning, formatted with "XYZ" as the offending code.
        var original = await LoadAsync();
        var property = typeof(GoCardlessPaymentSettings).GetProperty(field)!;
        using var admin = new Shopper();
        try
        {
            var form = Form(original);
            // Every other field is posted with its stored value, so any warning or change comes
            // from this one field alone.
            form[field] = posted;
            await admin.PostAsync(Page, form);

            var page = WebUtility.HtmlDecode(admin.Page);
            // The Updated message appears even when a warning is shown: a warning only stops that
            // one value, not the rest of the save.
            Assert.Contains(await store.TextAsync("Admin.Configuration.Updated"), page);
            if (warning == null)
                Assert.DoesNotContain("notification-warning", page);
            else
                Assert.Contains(string.Format(await store.TextAsync(Admin + warning), "XYZ"), page);
            // Compared by reflection on the named property; a null saved means the value read back
            // must still be the snapshot's value.
            Assert.Equal(saved ?? property.GetValue(original), property.GetValue(await LoadAsync()));
        }
        finally
        {
            // Restores the snapshot whether the assertions passed or not, so the next row starts
            // from the same settings.
            await SaveAsync(original);
        }
    }

    /// <summary>
    /// "abc" cannot be bound to the fee, so the whole post is refused. Even the valid Description
    /// is then not stored, and the Updated message is absent.
    /// </summary>
    [Fact]
    public async Task RefusedValueShowsTheFieldAndWhyAndSavesNothing()
    {
        var original = await LoadAsync();
        var form = Form(original);
        form["AdditionalFee"] = "abc";
        form["Description"] = "Not saved {order}";
        using var admin = new Shopper();
        await admin.PostAsync(Page, form);

        var page = WebUtility.HtmlDecode(admin.Page);
        // Model binding's own message, which uses the field's localized display name.
        Assert.Contains($"The value 'abc' is not valid for {await store.TextAsync(Admin + "AdditionalFee")}.", page);
        Assert.DoesNotContain(await store.TextAsync("Admin.Configuration.Updated"), page);
        Assert.Equal(original.Description, (await LoadAsync()).Description);
    }

    /// <summary>
    /// Creates a second store and saves under its scope. Only fields posted with a true
    /// _OverrideForStore flag are stored for that store, while showDebugInfo and SerialNumber are
    /// written for all stores whatever the scope.
    /// </summary>
    [Fact]
    public async Task StoreScopeSavesOverridesForTheStoreAndDebugFlagAndSerialForAllStores()
    {
        using var admin = new Shopper();
        // The response body of the create post is the new store's id, which is parsed below.
        await admin.PostAsync("/Admin/Store/Create", new() { ["name"] = "Second store", ["url"] = "https://shop2.example.com/" });
        var storeId = int.Parse(admin.Page);
        var original = await LoadAsync();
        try
        {
            // The storeScope query selects the scope; the page then offers override checkboxes and
            // shows the webhook address on the second store's URL.
            await admin.GetAsync($"{Page}?storeScope={storeId}");
            Assert.Contains("<input type=\"checkbox\" name=\"Currencies_OverrideForStore\" value=\"true\" title=", admin.Page);
            Assert.Contains("value=\"https://shop2.example.com/GoCardlessPayment/Webhook\"", admin.Page);

            var form = Form(original);
            form["Currencies"] = "EUR";
            form["Currencies_OverrideForStore"] = "true";
            form["Description"] = "Second store {order}";
            form["showDebugInfo"] = "true";
            form["SerialNumber"] = " SN-2 ";
            await admin.PostAsync(Page, form); //the chosen store scope stays for the post

            var scoped = await LoadAsync(storeId);
            var all = await LoadAsync();
            Assert.Equal("EUR", scoped.Currencies);
            Assert.Equal(original.Currencies, all.Currencies);
            // Description was posted without an override flag, so it is saved neither for the
            // store nor for all stores.
            Assert.Equal(original.Description, scoped.Description);
            Assert.Equal(original.Description, all.Description);
            Assert.True(all.showDebugInfo);
            // The serial number is trimmed before it is saved for all stores.
            Assert.Equal("SN-2", all.SerialNumber);
            Assert.Contains("name=\"Currencies_OverrideForStore\" value=\"true\" checked=\"checked\"", admin.Page);

            // Posting again without the flag removes the store's Currencies override, so the store
            // falls back to the all-stores value.
            form.Remove("Currencies_OverrideForStore");
            await admin.PostAsync(Page, form);
            Assert.Equal(original.Currencies, (await LoadAsync(storeId)).Currencies);
        }
        finally
        {
            // Deletes the store-level Currencies row in case the test stopped before the second
            // post removed it.
            using (var scope = store.Scope())
                await scope.ServiceProvider.GetRequiredService<ISettingService>().DeleteSettingAsync(original, s => s.Currencies, storeId);
            await SaveAsync(original);
        }
    }

    //expected and absent: resource names after the Texts prefix, separated by "|"; a text with arguments is matched up to its first one
    [Theory]
    [InlineData(StoreFixture.Token, StoreFixture.WebhookSecret, null, "Test.Reached|Test.Schemes|Test.Refunds", "Test.Verification|Test.NoRefunds|Test.NoSecret")]
    [InlineData(StoreFixture.Token, StoreFixture.WebhookSecret, "in_review", "Test.Reached|Test.Verification|Test.NoRefunds", "Test.Refunds")]
    [InlineData(StoreFixture.Token, "", null, "Test.Reached|Test.NoSecret", "Test.AccessTokenRejected")]
    [InlineData("token_rejected", StoreFixture.WebhookSecret, null, "Test.AccessTokenRejected", "Test.Reached")]
    [InlineData("", StoreFixture.WebhookSecret, null, "Test.NotEnough", "Test.Reached")]
    public async Task TestConnectionReportsTheCreditorAndTheFaults(string token, string secret, string verification, string expected, string absent)
    {
        // The stub's creditor is a shared, mutable JSON object. Setting verification "in_review"
        // and refunds off makes the connection test report Verification and NoRefunds instead of
        // Refunds.
        var creditor = store.Api.Services.GetRequiredService<api::GoCardlessStub.Bank>().Creditor;
        await store.ConfigureAsync(settings =>
        {
            settings.TestAccessToken = token;
            settings.TestWebhookSecret = secret;
        });
        if (verification != null)
        {
            creditor["verification_status"] = verification;
            creditor["can_create_refunds"] = false;
        }
        try
        {
            using var admin = new Shopper();
            // Posting only "test" runs the connection test against the settings already saved, not
            // against form values.
            await admin.PostAsync(Page, new() { ["test"] = "test" });
            var page = WebUtility.HtmlDecode(admin.Page);
            foreach (var key in expected.Split('|'))
                Assert.Contains((await store.TextAsync(Texts + key)).Split('{')[0], page);
            foreach (var key in absent.Split('|'))
                Assert.DoesNotContain((await store.TextAsync(Texts + key)).Split('{')[0], page);
            if (verification != null)
                Assert.Contains($"(status: {verification})", page);
        }
        finally
        {
            // Returns the creditor and the credentials to the state the other tests rely on.
            creditor["verification_status"] = "successful";
            creditor["can_create_refunds"] = true;
            await store.ConfigureTokenAsync();
        }
    }

    [Fact]
    public async Task RestoreDefaultTextsPutsBackChangedAndDeletedTexts()
    {
        // One admin text is changed and one text under another prefix is deleted, so the restore
        // has to both overwrite and re-add.
        const string changed = Admin + "Config.Title", deleted = "Plugins.Payments.GoCardless.ErrorTitle";
        using (var scope = store.Scope())
        {
            var localization = scope.ServiceProvider.GetRequiredService<ILocalizationService>();
            await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [changed] = "My title" });
            await localization.DeleteLocaleResourceAsync(deleted);
        }

        using var admin = new Shopper();
        await admin.PostAsync("/Admin/GoCardlessPaymentSettings/RestoreDefaultResources");
        Assert.Contains(await store.TextAsync(Admin + "Config.Restore.Success"), WebUtility.HtmlDecode(admin.Page));
        // These are the plug-in's default texts for the two resources.
        Assert.Equal("GoCardless configuration", await store.TextAsync(changed));
        Assert.Equal("Payment problem", await store.TextAsync(deleted));
    }

    /// <summary>
    /// Checks that the log stays empty while debug info is off, gets connection and webhook entries
    /// once it is on, hides sensitive data, and is empty again after clearing.
    /// </summary>
    [Fact]
    public async Task DebugLogIsWrittenOnlyWhileShowDebugInfoIsOnAndIsDownloadedAndCleared()
    {
        const string getLog = "/Admin/GoCardlessPaymentSettings/GetLogFile", clearLog = "/Admin/GoCardlessPaymentSettings/ClearLogFile";
        using var admin = new Shopper();
        try
        {
            // Starts from an empty log so the first download cannot find older entries.
            await admin.GetAsync(clearLog);
            await admin.PostAsync(Page, new() { ["test"] = "test" });
            await admin.GetAsync(getLog);
            // With debug info off the connection test writes nothing, so GetLogFile sends the
            // admin back to the configure page.
            Assert.Equal(Page, admin.Url.AbsolutePath); //no log: back to the page

            // Stops the scheduled task from writing to the log while the test reads it.
            await store.HoldTaskRunnerAsync();
            await store.ConfigureAsync(settings => settings.showDebugInfo = true);
            await admin.PostAsync(Page, new() { ["test"] = "test" });
            await admin.GetAsync(getLog);
            Assert.Equal(getLog, admin.Url.AbsolutePath);
            // The token is cut to its first three characters in the log.
            Assert.Contains("TestConnection host=api-sandbox.gocardless.com token=san...", admin.Page);
            using var shopper = new Shopper();
            // Waits until every event GoCardless made for the checkout's attempt has been handled,
            // so its webhook entries are in the log before it is read.
            Assert.True(await store.EventsHandledAsync(await store.AttemptAsync(await shopper.CheckoutAsync())));
            await admin.GetAsync(getLog);
            // Metadata values are masked and the customer guid does not appear.
            Assert.Contains("\"metadata\":\"***\"", admin.Page);
            Assert.DoesNotContain("customer_guid", admin.Page);

            await admin.GetAsync(clearLog);
            await admin.GetAsync(getLog);
            Assert.Equal(Page, admin.Url.AbsolutePath);
        }
        finally
        {
            await store.ConfigureAsync(settings => settings.showDebugInfo = false);
        }
    }
}

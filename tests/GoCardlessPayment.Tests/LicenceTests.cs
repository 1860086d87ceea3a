/*
 * Checks how the plug-in handles its licence against a local licence server whose refusals the
 * tests expect. Each test records which server paths were requested during one admin action by
 * taking the new entries of that server's request log. It then checks the admin page or the
 * plug-in's log file. Every test that changes settings restores them, because all tests in the
 * collection share one store. The last test builds the licence object directly with an in-memory
 * server URL to see what happens when there is no usable answer.
 */
extern alias licence;
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.GoCardlessPayment;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GoCardlessPayment.Tests;

/// <summary>The licence check against the stand-in licence server, which refuses every request.</summary>
[Collection(StoreCollection.Name)]
public class LicenceTests(StoreFixture store)
{
    /// <summary>
    /// Refusal is placed unescaped inside regular expressions below, so it must not contain regex
    /// metacharacters, or the patterns would stop matching the page.
    /// </summary>
    private const string Settings = "/Admin/GoCardlessPaymentSettings/", Refusal = "The licence server refused the request";

    [Fact]
    public async Task ConfigurePageShowsStatusStoreUrlAndTheMessageAsErrorAskingTheServerOnce()
    {
        using var admin = new Shopper();
        // Opening the configure page must query the server exactly once; a second /status call
        // would make the array ["/status", "/status"] and the assertion would fail.
        var asked = await AskedDuringAsync(() => admin.GetAsync(Settings + "Configure"));

        Assert.Equal(["/status"], asked);
        Assert.Matches(@"Licence status</th>\s*<td>\s*Refused\s", admin.Page);
        // The trailing slash matches the Nop:StoreUrl value that the fixture gives the host.
        Assert.Contains($"<td>{StoreFixture.HostUrl}/</td>", admin.Page);
        Assert.Matches(@"notification-error"">\s*This plug-in is not licensed\.", admin.Page);
    }

    [Fact]
    public async Task SystemWarningsCarryTheLicenceMessage()
    {
        using var admin = new Shopper();
        await admin.GetAsync("/Admin/Common/Warnings");
        Assert.Contains("Payments.GoCardless - This plug-in is not licensed.", admin.Page);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ExtendTrialAsksTheServerShowsItsErrorsAndLogsTheExchangeOnlyWhileDebugIsOn(bool debug)
    {
        var was = false;
        // The current debug flag is kept in was so the finally block can restore it for the tests
        // that run afterwards.
        await store.ConfigureAsync(settings => { was = settings.showDebugInfo; settings.showDebugInfo = debug; });
        try
        {
            using var admin = new Shopper();
            // Clearing the log first means the log assertions can only match this request's
            // exchange.
            await admin.GetAsync(Settings + "ClearLogFile");
            var asked = await AskedDuringAsync(() => admin.GetAsync(Settings + "ExtendTrial"));

            // The refusal of /extend-trial, then that of /status on the configure page it returns to.
            Assert.Equal(["/extend-trial", "/status"], asked);
            // One error notification for each refused request: one from the extend-trial call and
            // one from the configure page that follows it.
            Assert.Equal(2, Regex.Matches(admin.Page, $@"notification-error"">\s*{Refusal}").Count);

            await admin.GetAsync(Settings + "GetLogFile");
            // With debug on, the log must hold the POST line with a body containing "serial",
            // followed on the next line by the response line, HTTP 200 with the refusal text; so
            // the refusal arrives with status 200, not as an HTTP error.
            if (debug)
                Assert.Matches($@"Licence request: POST http://127\.0\.0\.1:{StoreFixture.LicencePort}/extend-trial .*""serial"".*\n.*HTTP 200 .*{Refusal}", admin.Page);
            else
                Assert.DoesNotContain("Licence request", admin.Page);
        }
        finally
        {
            await store.ConfigureAsync(settings => settings.showDebugInfo = was);
        }
    }

    [Fact]
    public async Task SavingTheSettingsRegistersTheStoreAgain() =>
        await store.WithSettingsAsync(_ => { }, async () =>
        {
            using var admin = new Shopper();
            await admin.GetAsync(Settings + "Configure");
            // The whole form is collected as a browser would send it, so saving leaves every other
            // setting as it was; only the credentials are overwritten, and "save" names the submit
            // button that was pressed.
            var form = FormOf(admin.Page);
            form["TestAccessToken"] = StoreFixture.Token;
            form["TestWebhookSecret"] = StoreFixture.WebhookSecret;
            form["save"] = "save";
            var asked = await AskedDuringAsync(() => admin.PostAsync(Settings + "Configure", form));

            // Saving queries only /register, not /status.
            Assert.Equal(["/register"], asked);
            Assert.Contains("notification-success", admin.Page);
        });

    /// <summary>No server, or one that cannot be reached, leaves the plug-in unlicensed: no trial passes locally.</summary>
    [Theory]
    [InlineData("", LicenseStatus.NotConfigured)]
    [InlineData("http://127.0.0.1:1", LicenseStatus.Unknown)]
    public async Task WithoutAnAnswerOfTheServerThePluginIsNotLicensed(string server, LicenseStatus expected)
    {
        using var scope = store.Scope();
        var services = scope.ServiceProvider;
        // An empty server URL is expected to give NotConfigured; loopback port 1 gives a
        // connection failure and so Unknown.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection([new(TestDataPlugin.ServerUrlKey, server)]).Build();
        // ActivatorUtilities uses the given IConfiguration for the matching constructor parameter
        // and takes every other dependency from the scope, so only the server URL differs from the
        // host's setup.
        var licence = ActivatorUtilities.CreateInstance<TestDataPlugin>(services, (IConfiguration)configuration);

        Assert.False(await licence.RenewTrialPeriodAsync());
        Assert.True(licence.HasErrors());
        Assert.Equal(expected, await licence.GetLicenseStatusAsync());
        Assert.False(string.IsNullOrEmpty(await licence.GetMessageAboutLicenceAsync()));
    }

    private static async Task<string[]> AskedDuringAsync(Func<Task> action)
    {
        // Requests only grows, so counting it before the action and skipping that many afterwards
        // returns just the paths requested during the action; this relies on no other test calling
        // the server at the same time.
        var before = licence::Program.Requests.Count;
        await action();
        return licence::Program.Requests.Skip(before).ToArray();
    }

    /// <summary>The values a browser would send for the page's form: named inputs (checked boxes only), selected options, textareas.</summary>
    private static Dictionary<string, string> FormOf(string page)
    {
        var form = new Dictionary<string, string>();
        // Lookaheads let name and value appear in either order inside an input tag; a select gives
        // the value of its first option marked selected, and a textarea gives its text up to the
        // first '<'.
        foreach (Match field in Regex.Matches(page, @"<input(?=[^>]*name=""(?<n>[^""]+)"")(?=[^>]*value=""(?<v>[^""]*)"")[^>]*>|<select[^>]*name=""(?<n>[^""]+)""[^>]*>(?:(?!</select>)[\s\S])*?<option selected=""selected"" value=""(?<v>[^""]*)""|<textarea[^>]*name=""(?<n>[^""]+)""[^>]*>(?<v>[^<]*)</textarea>"))
            if (!field.Value.Contains("type=\"checkbox\"") || field.Value.Contains("checked=\"checked\""))
                form.TryAdd(WebUtility.HtmlDecode(field.Groups["n"].Value), WebUtility.HtmlDecode(field.Groups["v"].Value).Trim());
        return form;
    }
}

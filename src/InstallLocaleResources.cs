/*
 * Holds the plug-in's English texts as one key-to-text map and applies them through the platform's
 * ILocalizationService. Each method resolves that service from EngineContext at call time, because
 * a static class has no constructor to inject it through. InstallAsync writes every entry and
 * overwrites what is stored. UpdateAsync writes only the keys the working language lacks, so texts
 * edited in admin survive. UnInstallAsync deletes by name prefix. Most keys are one of the five
 * prefix constants plus a suffix; a few come from GoCardlessDefaults or are written out in full.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.GoCardlessPayment;

/// <summary>
/// Installs, completes and removes the plug-in's texts (English).
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Prefix for customer-facing texts and GoCardless error texts. In Resources some of these keys
    /// also start with GoCardlessDefaults.ResourcePrefix and some do not, e.g. ResourcePrefix +
    /// Public + "GoHome" next to Public + "ErrorTitle". A lookup therefore has to build a key
    /// exactly the way its entry was built, or it misses the text.
    /// </summary>
    private const string Public = "Plugins.Payments.GoCardless.";
    /// <summary>
    /// Prefix for the configuration page, the setting labels with their hints, and the order page
    /// block. The platform looks up a label's hint under the label's key plus ".Hint", e.g. Admin +
    /// "UseSandbox" and Admin + "UseSandbox.Hint", so renaming one key of a pair separates label
    /// and hint.
    /// </summary>
    private const string Admin = "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.";
    /// <summary>
    /// Prefix for refund, cancellation, connection test and manual check texts. Several of these
    /// are not full sentences and start or end with a space, such as "GoCardless payment " and " of
    /// order #". Those spaces and the punctuation belong to the stored text and have to stay when a
    /// text is edited or translated.
    /// </summary>
    private const string Texts = "Plugins.MelveVo.GoCardless.";
    /// <summary>
    /// Prefix for order notes addressed to the customer. PaidOnChargeDate has one {0}, for the
    /// collection date the text names. Paid and PaymentFailed take no values.
    /// </summary>
    private const string Notes = "Plugins.Payments.GoCardlessPayment.Notes.";
    /// <summary>
    /// "Enums." followed by the Domain namespace, so with an enum type and member appended a key
    /// reads Enums.&lt;namespace&gt;.GoCardlessTransactionStatus.Created, the form the platform
    /// uses to find localized enum names. Renaming an enum type or one of its members leaves its
    /// text unfound unless the key is renamed with it.
    /// </summary>
    private const string Enums = "Enums.MelveVo.Plugin.Payments.GoCardlessPayment.Domain.";

    /// <summary>
    /// Adds every text, replacing the stored ones (also "restore default texts")
    /// </summary>
    public static async Task InstallAsync()
    {
        // Hands the whole map to the service without a language id, so the service's default
        // choice of languages applies, unlike UpdateAsync. Stored texts under the same keys are
        // overwritten, so admin edits to them are lost.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Adds the texts that are missing and keeps the stored ones
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Both services come from EngineContext when the method runs, so it needs a started
        // platform engine and a work context able to name the working language.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Only this one language is checked and filled; texts missing in other languages are still
        // missing after the call.
        var language = await EngineContext.Current.Resolve<IWorkContext>().GetWorkingLanguageAsync();
        // Gaps are collected first so they reach the service in a single AddOrUpdate call.
        var missing = new Dictionary<string, string>();
        // Resources builds a new dictionary on each read; it is read once here, and each entry is
        // deconstructed into its key and English text.
        foreach (var (key, text) in Resources)
        {
            // The arguments turn off logging for an absent key, give an empty default and ask for
            // an empty result when the key is not found. A missing key therefore yields "" rather
            // than the key name. IsNullOrEmpty then treats an absent text and a stored empty text
            // alike: a text saved as "" is replaced by the English default, while one saved as " "
            // is kept.
            if (string.IsNullOrEmpty(await localizationService.GetResourceAsync(key, language.Id, false, "", true)))
                missing[key] = text;
        }

        // When the working language already has every key, no write happens, so repeated runs
        // after the first change nothing.
        if (missing.Count > 0)
            await localizationService.AddOrUpdateLocaleResourceAsync(missing, language.Id);
    }

    /// <summary>
    /// Deletes the texts whose names start with one of the given prefixes
    /// </summary>
    public static async Task UnInstallAsync(IEnumerable<string> resources)
    {
        // Each prefix gets its own delete call, and an empty sequence deletes nothing. Matching is
        // by the start of the name, so passing Public's value does not reach the Notes keys: after
        // "GoCardless" the Notes prefix goes on with "Payment", not a dot. Keys outside the five
        // prefixes, such as "Payment.Refund.Failed", the NoSupportedCharge key and the
        // GoCardlessDefaults keys, stay unless a prefix matching them is passed.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Enumerating a null sequence here throws, so callers pass at least an empty one.
        foreach (var prefix in resources)
            await localizationService.DeleteLocaleResourcesAsync(prefix);
    }

    /// <summary>
    /// An expression-bodied property with a target-typed new, so each read builds a fresh
    /// dictionary. Entries use indexer assignment, so a repeated key keeps its last text instead of
    /// throwing as Add would. Texts with {0} or {1} take that many values when they are shown, e.g.
    /// NotAwaiting names the order and then its status. The Description hint's {order} and {store}
    /// are only words in that hint, not placeholders of this map. Group comments mark where each
    /// set of texts is used.
    /// </summary>
    private static Dictionary<string, string> Resources => new()
    {
        // public pages (payment controller, views, payment info step)
        [GoCardlessDefaults.ResourcePrefix + Public + "RetryExit"] = "Try paying again",
        [GoCardlessDefaults.ResourcePrefix + Public + "GoHome"] = "Go to the home page",
        [GoCardlessDefaults.ResourcePrefix + Public + "BackToOrders"] = "Back to your orders",
        [GoCardlessDefaults.ResourcePrefix + Public + "AlreadyPaid"] = "Order {0} has already been paid.",
        [GoCardlessDefaults.ResourcePrefix + Public + "NotAwaiting"] = "Order {0} is not awaiting payment (status: {1}).",
        [GoCardlessDefaults.ResourcePrefix + Public + "MandateWait"] = "Your Direct Debit is set up. The payment will be collected automatically, so there is no need to pay again.",
        [GoCardlessDefaults.ResourcePrefix + Public + "DoublePaid"] = "A payment for this order is already being processed. Please check your order before trying again.",
        [GoCardlessDefaults.ResourcePrefix + Public + "Unauthorized"] = "GoCardless payments are not available at the moment. Please choose another payment method.",
        [GoCardlessDefaults.ResourcePrefix + Public + "ChoseOther"] = "This order cannot be paid with GoCardless. Please choose another payment method.",
        [GoCardlessDefaults.ResourcePrefix + Public + "GatewayError"] = "GoCardless could not start the payment: {0}",
        [GoCardlessDefaults.ResourcePrefix + Public + "Exception"] = "The payment could not be started: {0}",
        [GoCardlessDefaults.ResourcePrefix + Public + "MissingData"] = "The payment details could not be found.",
        [GoCardlessDefaults.ResourcePrefix + Public + "OrderFailed"] = "The payment was not completed. {0}",
        [GoCardlessDefaults.ResourcePrefix + Public + "MandateAccount"] = "Your Direct Debit has been set up. Sign in to see your order.",
        [GoCardlessDefaults.ResourcePrefix + Public + "Unsettled"] = "The payment was cancelled before it was completed.",
        [GoCardlessDefaults.ResourcePrefix + Public + "LoadOrderReport"] = "We could not confirm your payment yet. Please check your order later.",
        [Public + "ErrorTitle"] = "Payment problem",
        [Public + "PendingTitle"] = "Confirming your payment",
        [Public + "PendingText"] = "Please wait while your bank confirms the payment. This page refreshes by itself.",
        [Public + "PendingFinished"] = "Your payment is not confirmed yet. Your order will be updated as soon as it is; you can leave this page.",
        [Public + "RedirectionTip"] = "You will be taken to GoCardless to pay from your bank account.",

        // GoCardless error texts (manager)
        [Public + "PaymentCreationFailed"] = "GoCardless could not create the payment (payment status: {0}).",
        [Public + "AmountValidation"] = "GoCardless rejected the amount: {0}",
        [Public + "Forbidden"] = "GoCardless does not allow this for the account: {0}",
        [Public + "ConflictCode"] = "The request conflicts with the payment's state at GoCardless: {0}",
        [Public + "LowValue"] = "The amount is below the GoCardless minimum of {0}. {1}",
        [Public + "AmountUnavailable"] = "The amount is not available at GoCardless: {0}",
        [Public + "DefaultError"] = "GoCardless returned an error: {0}",

        // refunds, cancellation, connection test (manager)
        [Texts + "Refund.OrderNotSet"] = "The refund request has no order.",
        [Texts + "Refund.OriginalTransactionNotFound"] = "No GoCardless payment was found for this order.",
        [Texts + "Cancel.AlreadyInProgress"] = "GoCardless payment ",
        [Texts + "Void.SinceNoPayment"] = " is still being processed and was not cancelled; check it again later.",
        [Texts + "Cancel.ErrorPrefix"] = " could not be cancelled: ",
        [Texts + "Log.OrderStatusMismatch"] = ". Check that the payment matches the order status.",
        [Texts + "Cancel.ErrorLog"] = "GoCardless: cancelling payment ",
        [Texts + "Log.OrderId"] = " of order #",
        [Texts + "Log.Exception"] = " failed: ",
        [Texts + "Test.NotEnough"] = "Enter the access token for the selected environment and save before testing.",
        [Texts + "Test.NoCreditor"] = "The access token works, but GoCardless returned no creditor.",
        [Texts + "Test.Reached"] = "Connected to {0}: creditor {1} ({2}).",
        [Texts + "Test.Unknown"] = "unknown",
        [Texts + "Test.Verification"] = "The GoCardless account is not fully verified (status: {0}); payouts may be held.",
        [Texts + "Test.Schemes"] = "Active schemes: {0}.",
        [Texts + "Test.Refunds"] = "Refunds can be created with this account.",
        [Texts + "Test.NoRefunds"] = "Refunds are not enabled for this account; ask GoCardless to enable them.",
        [Texts + "Test.AccessTokenRejected"] = "GoCardless rejected the access token. Check that it belongs to the selected environment.",
        [Texts + "Test.TokenForbidden"] = "The access token may not read the account details. Use a read-write token.",
        [Texts + "Test.ErrorEnvironment"] = "GoCardless returned an error (HTTP {0}): {1}",
        [Texts + "Test.NoSecret"] = "No webhook secret is set for the selected environment; payment updates will only arrive through the scheduled check.",
        [Texts + "Manual.NoTransactions"] = "This order has no GoCardless payments.",
        ["Payment.Refund.Failed"] = "GoCardless refused the refund (HTTP {0})",

        // customer order notes
        [Notes + "PaymentFailed"] = "Your payment for this order was not completed. You can try again from your order details.",
        [Notes + "PaidOnChargeDate"] = "Your Direct Debit payment has been set up and will be collected on {0}. Your order is now being processed.",
        [Notes + "Paid"] = "Your payment has been received and your order is now being processed.",

        // admin: configuration page messages
        [Admin + "Config.Title"] = "GoCardless configuration",
        [Admin + "Config.ApiMode"] = "Mode",
        [Admin + "Config.ApiMode.Sandbox"] = "Sandbox: test payments go to {0}; no money is taken.",
        [Admin + "Config.ApiMode.Live"] = "Live: real payments are taken.",
        [Admin + "Config.ReferenceExample"] = "Example payment reference: {0}GABCD (prefix, order number, \"G\" and four random characters).",
        [Admin + "Config.Warnings.CredentialsMissing"] = "Enter the access token for the selected environment.",
        [Admin + "Config.Warnings.WebhookMissing"] = "No webhook secret is set. Create a webhook endpoint in GoCardless for the webhook URL below and paste its secret here.",
        [Admin + "Config.Warnings.WebhookHttpsRequired"] = "GoCardless only sends webhooks to a public HTTPS address; the webhook URL below is not one.",
        [Admin + "Config.Warnings.AllowRePostingPaymentsDisabled"] = "Turn on \"Allow re-posting payments\" in the payment settings so customers can retry an unfinished GoCardless payment.",
        [Admin + "Config.Errors.SandboxTokenFormat"] = "The sandbox access token should start with \"sandbox_\".",
        [Admin + "Config.Errors.LiveTokenFormat"] = "The live access token should start with \"live_\".",
        [Admin + "Config.Errors.UnsupportedCurrency"] = "GoCardless does not support {0}; the currency list was not saved.",
        [Admin + "Config.Errors.UnsupportedInstantCurrency"] = "Instant bank payment supports GBP and EUR only; the instant currency list was not saved.",
        [Admin + "Config.Errors.InvalidTransactionPrefix"] = "The prefix may contain only letters, digits, \"-\", \"_\" and \"+\"; it was not saved.",
        [Admin + "Config.Errors.ConnectionTestFailed"] = "{0} connection test failed: {1}",
        [Admin + "Config.Restore"] = "Restore default texts",
        [Admin + "Config.Restore.Success"] = "The default texts have been restored.",
        [Admin + "Config.Refresh.Success"] = "GoCardless status refreshed: ",
        [Admin + "Config.Refresh.Failed"] = "The GoCardless status could not be refreshed: {0}",
        [Admin + "Config.Save"] = "Save",
        [Admin + "Config.TestConnection"] = "Test connection",
        [Admin + "Config.TestConnection.Hint"] = "Tests the saved settings: save your changes first.",
        [Admin + "Config.OverrideForStore"] = "Override for this store",
        [Admin + "Config.Log.Download"] = "Download log",
        [Admin + "Config.Log.Clear"] = "Clear log",
        [Admin + "Config.LicenseStatus"] = "Licence status",
        [Admin + "Config.TrialPeriodEnd"] = "Trial ends",
        [Admin + "Config.ExtendTrial"] = "Extend trial",

        // admin: setting labels and hints
        [Admin + "UseSandbox"] = "Use sandbox",
        [Admin + "UseSandbox.Hint"] = "Take test payments in the GoCardless sandbox. Untick for live payments.",
        [Admin + "TestAccessToken"] = "Sandbox access token",
        [Admin + "TestAccessToken.Hint"] = "Read-write token from the sandbox dashboard (starts with sandbox_).",
        [Admin + "TestWebhookSecret"] = "Sandbox webhook secret",
        [Admin + "TestWebhookSecret.Hint"] = "Secret of the sandbox webhook endpoint that points at the webhook URL.",
        [Admin + "LiveAccessToken"] = "Live access token",
        [Admin + "LiveAccessToken.Hint"] = "Read-write token from the live dashboard (starts with live_).",
        [Admin + "LiveWebhookSecret"] = "Live webhook secret",
        [Admin + "LiveWebhookSecret.Hint"] = "Secret of the live webhook endpoint that points at the webhook URL.",
        [Admin + "PaymentFlow"] = "Payment flow",
        [Admin + "PaymentFlow.Hint"] = "Instant bank payment, Direct Debit, or both.",
        [Admin + "InstantCurrencies"] = "Instant payment currencies",
        [Admin + "InstantCurrencies.Hint"] = "Currencies paid by instant bank payment (GBP, EUR), comma-separated.",
        [Admin + "EnableFallback"] = "Fall back to Direct Debit",
        [Admin + "EnableFallback.Hint"] = "Offer a Direct Debit when the instant bank payment cannot be made.",
        [Admin + "PaidOn"] = "Mark order as paid",
        [Admin + "PaidOn.Hint"] = "When the order is marked as paid.",
        [Admin + "Currencies"] = "Currencies",
        [Admin + "Currencies.Hint"] = "Currencies GoCardless may charge (GBP, EUR, AUD, CAD, DKK, NZD, SEK, USD), comma-separated.",
        [Admin + "SupportMultiCurrency"] = "Charge in the customer's currency",
        [Admin + "SupportMultiCurrency.Hint"] = "Charge the customer's currency when it is listed; otherwise the primary store currency.",
        [Admin + "CancelPaymentWithOrder"] = "Cancel payment with order",
        [Admin + "CancelPaymentWithOrder.Hint"] = "Cancel open GoCardless payments when the order is cancelled.",
        [Admin + "TransactionPrefix"] = "Reference prefix",
        [Admin + "TransactionPrefix.Hint"] = "Optional prefix of the payment reference: letters, digits, \"-\", \"_\", \"+\".",
        [Admin + "Description"] = "Payment description",
        [Admin + "Description.Hint"] = "Sent to GoCardless; {order} and {store} are replaced. At most 140 characters.",
        [Admin + "SendCustomerData"] = "Prefill customer details",
        [Admin + "SendCustomerData.Hint"] = "Send the billing name, e-mail and address to the GoCardless page.",
        [Admin + "SkipSuccessScreen"] = "Skip GoCardless success screen",
        [Admin + "SkipSuccessScreen.Hint"] = "Return the customer to the store straight after paying.",
        [Admin + "RedirectionTip"] = "Redirection message",
        [Admin + "RedirectionTip.Hint"] = "Shown on the payment information step before the customer goes to GoCardless.",
        [Admin + "AdditionalFee"] = "Additional fee",
        [Admin + "AdditionalFee.Hint"] = "Fee added to the order total for this payment method.",
        [Admin + "AdditionalFeePercentage"] = "Additional fee as percentage",
        [Admin + "AdditionalFeePercentage.Hint"] = "Apply the fee as a percentage of the order total.",
        [Admin + "WebhookUrl"] = "Webhook URL",
        [Admin + "WebhookUrl.Hint"] = "Create a webhook endpoint in GoCardless for this HTTPS address.",
        [Admin + "showDebugInfo"] = "Write debug log",
        [Admin + "showDebugInfo.Hint"] = "Write detailed diagnostics to the plug-in's log file.",
        [Admin + "StoreUrl"] = "Store URL",
        [Admin + "StoreUrl.Hint"] = "The store address the licence is registered for.",
        [Admin + "SerialNumber"] = "Serial number",
        [Admin + "SerialNumber.Hint"] = "Licence serial number.",

        // admin: order page block
        [Admin + "OrderBlock.Title"] = "GoCardless",
        [Admin + "OrderBlock.Pending"] = "A GoCardless payment is in progress.",
        [Admin + "OrderBlock.Refresh"] = "Check status at GoCardless",
        [Admin + "OrderBlock.Transactions"] = "Payments",
        [Admin + "OrderBlock.Refunds"] = "Refunds",
        [Admin + "OrderBlock.Reference"] = "Reference",
        [Admin + "OrderBlock.OrderPayment"] = "order payment",
        [Admin + "OrderBlock.Test"] = "test",
        [Admin + "OrderBlock.Created"] = "Created",
        [Admin + "OrderBlock.Amount"] = "Amount",
        [Admin + "OrderBlock.Refunded"] = "Refunded",
        [Admin + "OrderBlock.Status"] = "Status",
        [Admin + "OrderBlock.GcStatus"] = "GoCardless status",
        [Admin + "OrderBlock.Scheme"] = "Scheme",
        [Admin + "OrderBlock.DirectDebit"] = "Direct Debit",
        [Admin + "OrderBlock.Fallback"] = "(fallback)",
        [Admin + "OrderBlock.ChargeDate"] = "Charge date",
        [Admin + "OrderBlock.Ids"] = "GoCardless IDs",
        [Admin + "OrderBlock.Failure"] = "Failure",
        [Admin + "OrderBlock.Note"] = "Note",
        [Admin + "OrderBlock.RefundId"] = "Refund",
        [Admin + "OrderBlock.External"] = "made outside the store",
        [Admin + "OrderBlock.Message"] = "Message",

        // enums
        [Enums + "GoCardlessTransactionStatus.Unknown"] = "Unknown",
        [Enums + "GoCardlessTransactionStatus.Created"] = "Started",
        [Enums + "GoCardlessTransactionStatus.Fulfilled"] = "Authorised",
        [Enums + "GoCardlessTransactionStatus.PaymentPending"] = "Payment pending",
        [Enums + "GoCardlessTransactionStatus.Confirmed"] = "Confirmed",
        [Enums + "GoCardlessTransactionStatus.PaidOut"] = "Paid out",
        [Enums + "GoCardlessTransactionStatus.Failed"] = "Failed",
        [Enums + "GoCardlessTransactionStatus.Cancelled"] = "Cancelled",
        [Enums + "GoCardlessTransactionStatus.ChargedBack"] = "Charged back",
        [Enums + "GoCardlessTransactionStatus.Abandoned"] = "Abandoned",
        [Enums + "GoCardlessTransactionStatus.Expired"] = "Expired",
        [Enums + "GoCardlessRefundStatus.Requested"] = "Requested",
        [Enums + "GoCardlessRefundStatus.Accepted"] = "Accepted",
        [Enums + "GoCardlessRefundStatus.Paid"] = "Paid",
        [Enums + "GoCardlessRefundStatus.Failed"] = "Failed",
        [Enums + "GoCardlessPaymentFlow.OnClient"] = "Instant or Direct Debit, decided per order",
        [Enums + "GoCardlessPaymentFlow.InstantBankPay"] = "Instant bank payment, Direct Debit otherwise",
        [Enums + "GoCardlessPaymentFlow.InstantBankPayOnly"] = "Instant bank payment only",
        [Enums + "GoCardlessPaymentFlow.DirectDebit"] = "Direct Debit only",
        [Enums + "GoCardlessPaidOn.Instantly"] = "When the customer authorises the payment",
        [Enums + "GoCardlessPaidOn.Confirmed"] = "When GoCardless confirms the payment",
        [Enums + "GoCardlessPaidOn.PaidOut"] = "When the payment is paid out",

        // payment method texts
        [GoCardlessDefaults.PaymentMethodDescription] = "Pay from your bank account with GoCardless (instant bank payment or Direct Debit).",
        [GoCardlessDefaults.MerchantReferenceTokenResource] = "GoCardless reference",
        [GoCardlessDefaults.DisplayNamePaymentPrefix + ".Pisp"] = "Instant bank payment ({0})",
        [GoCardlessDefaults.DisplayNamePaymentPrefix + ".DirectDebit"] = "Direct Debit ({0})",
        ["MelveVo.Plugin.Payments.GoCardlessPayment.NoSupportedCharge"] = "The order's currency cannot be charged with GoCardless."
    };
}

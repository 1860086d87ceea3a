/*
 * Holds the plug-in's fixed settings: API hosts and headers, relative endpoint paths, timeouts,
 * length limits, routes, scheduled-task and retry values, currency and scheme tables, and text
 * tokens compared with API responses. Most members are expression-bodied properties that return
 * literals. The collection properties are built once by their initializers and exposed only
 * through read-only interfaces. The resources property builds a new array on each read, so a
 * caller that changes it affects no other caller.
 */
namespace MelveVo.Plugin.Payments.GoCardlessPayment;

public static class GoCardlessDefaults
{
    public static string SandboxBaseUrl => "https://api-sandbox.gocardless.com";
    public static string LiveBaseUrl => "https://api.gocardless.com";
    public static string ApiVersion => "2015-07-06";
    public static string ApiVersionHeader => "GoCardless-Version";
    public static string IdempotencyKeyHeader => "Idempotency-Key";
    public static string RequestIdHeader => "X-Request-Id";
    public static string UserAgent => "nopCommerce-MelveVo.GoCardless/1.0";

    public static string BillingRequestsPath => "/billing_requests";
    /// <summary>
    /// Paths holding {0} are composite format strings, so string.Format(BillingRequestPath,
    /// "BR123") yields "/billing_requests/BR123".
    /// </summary>
    public static string BillingRequestPath => "/billing_requests/{0}";
    public static string BillingRequestCancelPath => "/billing_requests/{0}/actions/cancel";
    public static string BillingRequestFlowsPath => "/billing_request_flows";
    public static string PaymentsPath => "/payments";
    public static string PaymentPath => "/payments/{0}";
    public static string PaymentCancelPath => "/payments/{0}/actions/cancel";
    public static string MandatePath => "/mandates/{0}";
    public static string MandateCancelPath => "/mandates/{0}/actions/cancel";
    public static string RefundsPath => "/refunds";
    public static string RefundPath => "/refunds/{0}";
    /// <summary>
    /// These two paths already carry a query string, so any further parameter must be appended with
    /// an ampersand, not a question mark.
    /// </summary>
    public static string RefundsByPaymentPath => "/refunds?payment={0}";
    public static string EventsByPaymentPath => "/events?parent_resource_type=payments&parent_resource_id={0}";
    public static string CreditorsPath => "/creditors?limit=1";

    /// <summary>
    /// Timeouts are whole seconds, and a create call gets twice the 15 seconds allowed for queries
    /// and actions.
    /// </summary>
    public static int CreateTimeoutSeconds => 30;
    public static int QueryTimeoutSeconds => 15;
    public static int ActionTimeoutSeconds => 15;

    public static int WebhookQueryTimeoutSeconds => 6;
    public static int NoRetryTimeoutSeconds => 6;
    public static int RateLimitMaxDelaySeconds => 5;
    public static int TaskEventTimeoutSeconds => 15;
    public static int ReferenceMaxLength => 64;
    public static int DescriptionMaxLength => 140;
    public static int PrefixMaxLength => 12;
    public static int OrderNumberMaxLength => 40;
    /// <summary>
    /// The alphabet has 32 characters and leaves out I, O, 0 and 1, so a string of
    /// ReferenceSuffixLength characters over it has 32^4 = 1,048,576 possible values.
    /// </summary>
    public static string ReferenceAlphabet => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public static int ReferenceSuffixLength => 4;
    public static int IdempotencyKeyMaxLength => 128;
    public static int LogBodyMaxLength => 4_000;
    public static int EventBodyMaxLength => 4_000;
    /// <summary>
    /// 1,048,576 bytes is exactly 1 MiB.
    /// </summary>
    public static int WebhookMaxBodyBytes => 1_048_576;
    public static int WebhookInlineBudgetSeconds => 5;
    public static string WebhookSignatureHeader => "Webhook-Signature";
    public static int InvalidSignatureStatusCode => 498;

    public static string DefaultCurrencies => "GBP";
    public static string DefaultInstantCurrencies => "GBP,EUR";
    /// <summary>
    /// Uses a named {order} token rather than a numbered one, so passing this text to string.Format
    /// would throw a FormatException; the token has to be replaced by plain text substitution.
    /// </summary>
    public static string DefaultDescription => "Online order {order}";
    /// <summary>
    /// Each Route and Url pair currently holds identical text, with {orderGuid} as the route
    /// parameter, and changing one without the other makes the pair differ.
    /// </summary>
    public static string RedirectHandlerRoute => "GoCardlessPayment/Redirect/{orderGuid}";
    public static string RedirectHandlerUrl => "GoCardlessPayment/Redirect/{orderGuid}";
    public static string ReturnHandlerRoute => "GoCardlessPayment/Return/{orderGuid}";
    public static string ReturnHandlerUrl => "GoCardlessPayment/Return/{orderGuid}";
    public static string WebhookRoute => "GoCardlessPayment/Webhook";
    public static string WebhookUrl => "GoCardlessPayment/Webhook";
    public static string ResultSuccess => "success";
    public static string ResultExit => "exit";

    /// <summary>
    /// If each attempt waits PendingRefreshSeconds, the 20 attempts of PendingMaxAttempts span 4 ×
    /// 20 = 80 seconds.
    /// </summary>
    public static int PendingRefreshSeconds => 4;
    public static int PendingMaxAttempts => 20;
    public static int ReuseAttemptHours => 24;
    public static int ReuseFlowMinMinutes => 10;
    public static int FlowLifetimeDays => 7;
    public static int ExpiredGraceHours => 1;
    public static int MissingPaymentMinutes => 60;
    public static int TransactionMaxAgeDays => 45;

    public static string TaskName => "GoCardless reconciliation";
    /// <summary>
    /// Must equal the namespace plus the class name of GoCardlessCheckPaymentsTask, so renaming
    /// either without updating this string breaks the match.
    /// </summary>
    public static string TaskType => "MelveVo.Plugin.Payments.GoCardlessPayment.GoCardlessCheckPaymentsTask";
    public static int TaskSeconds => 60;
    public static int TaskEventBatch => 50;
    public static int TaskTransactionBatch => 30;
    public static int TaskRefundBatch => 20;
    public static int TaskEventDeleteBatch => 500;
    public static int EventRetentionDays => 90;
    public static int ReceivedEventDelaySeconds => 30;
    public static int EventMaxAttempts => 20;
    public static int FirstCheckMinutes => 3;
    public static int RefundRequestedMinMinutes => 5;
    public static int RefundRequestedMaxDays => 8;
    public static int RefundAcceptedMaxDays => 21;
    public static int RefundAcceptedCheckHours => 24;
    public static int RefundUnknownHours => 1;
    /// <summary>
    /// The {0} placeholder makes one key per formatted value, held for ProcessLockSeconds, which
    /// equals the 60 seconds of TaskSeconds.
    /// </summary>
    public static string ProcessLockKey => "github_com/MelveVo/nopCommerce/GoCardless/Process/{0}";
    public static int ProcessLockSeconds => 60;
    public static string RefundInProgressCacheKey => "github_com/MelveVo/nopCommerce/GoCardless/RefundInProgress";
    /// <summary>
    /// The eight codes match the eight keys of DirectDebitSchemes one for one, but this list
    /// compares case-sensitively, unlike the dictionary.
    /// </summary>
    public static IReadOnlyList<string> Currencies { get; } = new List<string> { "GBP", "EUR", "AUD", "CAD", "DKK", "NZD", "SEK", "USD" };
    /// <summary>
    /// These are the same two codes as the comma-separated DefaultInstantCurrencies text, kept as
    /// separate literals.
    /// </summary>
    public static IReadOnlyList<string> InstantCurrencies { get; } = new List<string> { "GBP", "EUR" };
    /// <summary>
    /// Maps each currency code to its direct-debit scheme name; the comparer ignores case, so
    /// looking up "gbp" finds "bacs".
    /// </summary>
    public static IReadOnlyDictionary<string, string> DirectDebitSchemes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["GBP"] = "bacs",
        ["EUR"] = "sepa_core",
        ["AUD"] = "becs",
        ["CAD"] = "pad",
        ["DKK"] = "betalingsservice",
        ["NZD"] = "becs_nz",
        ["SEK"] = "autogiro",
        ["USD"] = "ach"
    };
    /// <summary>
    /// Holds the same two values as SepaInstantScheme and FasterPaymentsScheme at the end of the
    /// class, written out again, so a change to one needs the other.
    /// </summary>
    public static IReadOnlySet<string> InstantSchemes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "sepa_credit_transfer",
        "faster_payments"
    };
    /// <summary>
    /// Eleven two-letter language codes, compared without regard to case.
    /// </summary>
    public static IReadOnlySet<string> FlowLanguages { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "da", "de", "en", "es", "fi", "fr", "it", "nb", "nl", "pt", "sv"
    };
    /// <summary>
    /// Built from the ResourceType constants and compared ordinally, so case matters here, unlike
    /// in the other sets.
    /// </summary>
    public static IReadOnlySet<string> WebhookResourceTypes { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        ResourceTypeBillingRequests,
        ResourceTypePayments,
        ResourceTypeRefunds,
        ResourceTypeMandates
    };
    /// <summary>
    /// Five ascending steps from 1 to 60 minutes, while EventMaxAttempts allows 20 attempts.
    /// </summary>
    public static IReadOnlyList<int> EventRetryMinutes { get; } = new List<int> { 1, 2, 5, 15, 60 };

    public static string SystemName => "Payments.GoCardless";
    public static string ResourcePrefix => "";
    public static string PaymentMethodDescription => "Plugins.Payments.GoCardless.PaymentMethodDescription";
    public static string MerchantReferenceTokenResource => "Plugins.Payments.GoCardless.PaymentType";
    public static string MerchantReferenceTokenFallback => "GoCardless payment type";
    public static string DisplayNamePaymentPrefix => "Plugins.Payments.GoCardless.PaymentMethod";

    /// <summary>
    /// Prefixes of every resource key the plug-in installs, deleted on uninstall
    /// </summary>
    public static string[] resources =>
    [
        "Plugins.Payments.GoCardless.",
        "Plugins.Payments.GoCardlessPayment.",
        "Plugins.MelveVo.GoCardless.",
        "MelveVo.Plugin.Payments.GoCardlessPayment.",
        "Admin.MelveVo.Plugin.Payments.GoCardlessPayment.",
        "Enums.MelveVo.Plugin.Payments.GoCardlessPayment.",
        "Payment.Refund.Failed"
    ];

    public static string OrderDetailsRoute => "OrderDetails";
    public static string HomepageRoute => "Homepage";
    public static string OrderHistoryRoute => "CustomerOrders";
    public static string CheckoutCompletedRoute => "CheckoutCompleted";
    public static string PublicArea => "/";
    public static string RefreshOrderActionName => "RefreshOrder";
    public static string SettingsControllerName => "GoCardlessPaymentSettings";

    /// <summary>
    /// These four are const, so their values are compiled into any code that reads them, and a
    /// change needs that code rebuilt.
    /// </summary>
    public const string ResourceTypeBillingRequests = "billing_requests";
    public const string ResourceTypePayments = "payments";
    public const string ResourceTypeRefunds = "refunds";
    public const string ResourceTypeMandates = "mandates";
    public static string WebhookEventsKey => "events";
    public static string WebhookSource => "webhook";
    public static string ActionFulfilled => "fulfilled";
    public static string ActionRevoked => "revoked";
    public static string ActionFailed => "failed";
    public static string ActionCancelled => "cancelled";
    public static string ActionExpired => "expired";
    public static string MetadataReferenceKey => "kind";

    public static string ErrorTypeInvalidState => "invalid_state";
    public static string BillingRequestPendingCustomerApproval => "pending";
    public static string CreditorVerificationSuccessful => "successful";
    public static string SchemeIdentifierActive => "active";

    //error reasons of POST /refunds, and the error field names the plug-in looks for
    public static string ReasonRefundPaymentInvalidState => "refund_payment_invalid_state";
    public static string ReasonTotalAmountConfirmationInvalid => "total_amount_confirmation_invalid";
    public static string ReasonAvailableRefundAmountInsufficient => "available_refund_amount_insufficient";
    public static string ReasonNumberOfRefundsExceeded => "number_of_refunds_exceeded";
    public static string FieldAmount => "amount";
    public static string MetadataAvailableRefundAmount => "available_refund_amount";

    /// <summary>
    /// A fixed four-digit-year, month and day pattern that does not depend on culture, whereas "D"
    /// is the .NET standard long-date pattern, whose output follows the current culture.
    /// </summary>
    public static string InvariantDateFormat => "yyyy-MM-dd";
    public static string LocalizedDateFormat => "D";
    public static string EuroCurrency => "EUR";
    /// <summary>
    /// Each of these two scheme values also appears in InstantSchemes.
    /// </summary>
    public static string SepaInstantScheme => "sepa_credit_transfer";
    public static string FasterPaymentsScheme => "faster_payments";
}

using System;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
///     GoCardless merchant reference utilities. The string returned by <see cref="New" />
///     must be stored verbatim and reused for every request on the same order. All checkout
///     links for an order must use the same reference suffix so GoCardless idempotency can
///     safely collapse duplicate creates onto the existing Billing Request or Flow.
/// </summary>
public static class GoCardlessReference
{
    //Billing Requests and Flows share the same prefix+order body, so each endpoint uses
    //its own fixed suffix to keep their idempotency keys apart.
    /// <summary>Local reference key for the Billing Request first leg.</summary>
    public const string BillingRequestFirst = "-brq";

    /// <summary>Local reference key for the alternative Billing Request without fallback.</summary>
    public const string BillingRequestNoFallback = "-brq-nf";

    /// <summary>Local reference key for the direct-debit-only Billing Request.</summary>
    public const string BillingRequestDirectDebit = "-brq-dd";

    /// <summary>Local reference key for the Flow first leg.</summary>
    public const string FlowFirst = "-brf";

    /// <summary>Local reference key for the Flow no-prefill leg.</summary>
    public const string FlowNoPrefill = "-brf-np";

    /// <summary>Local reference key for payment creation.</summary>
    public const string PaymentSuffix = "-pay";

    private static readonly Regex ValidReference = new Regex(@"^[A-Za-z0-9_+\-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string RandomChars(int length)
    {
        var alphabet = GoCardlessDefaults.ReferenceAlphabet;
        var sb = new StringBuilder(length);
        for (var i = 0; i < length; i++)
            sb.Append(alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)]);
        return sb.ToString();
    }

    /// <summary>
    ///     Builds a new reference for an order. This is the only place that should generate
    ///     a new random suffix - do NOT call this on every GoCardless action. For each order,
    ///     call this once, persist the result, and pass it on any later request that needs to
    ///     reference the same GoCardless object.
    /// </summary>
    public static string New(string prefix, string orderNumber)
    {
        prefix = GoCardlessTextHelper.GetPrefix(prefix);
        var reference = prefix
                        + GoCardlessTextHelper.SanitizeOrderNumber(orderNumber)
                        + "G"
                        + RandomChars(GoCardlessDefaults.ReferenceSuffixLength);

        if (reference.Length > GoCardlessDefaults.ReferenceMaxLength)
            reference = reference.Substring(reference.Length - GoCardlessDefaults.ReferenceMaxLength);

        return reference;
    }

    public static bool IsValid(string reference)
    {
        return ValidReference.IsMatch(reference ?? "");
    }

    /// <summary>Richiesta di autorizzazione per riferimento.</summary>
    public static string BillingRequestKey(string reference, string variant = BillingRequestFirst)
    {
        return reference + variant;
    }

    /// <summary>Flusso di autorizzazione per riferimento.</summary>
    public static string FlowKey(string reference, string variant = FlowFirst)
    {
        return reference + variant;
    }

    /// <summary>Pagamento one-shot su riferimento.</summary>
    public static string PaymentKey(string reference)
    {
        return reference + PaymentSuffix;
    }

    /// <summary>Chiave di rimborso GC (riferimento + id interno della riga rimborso, univoco per tentativo).</summary>
    public static string RefundKey(string reference, int refundRowId)
    {
        return reference + "-r" + refundRowId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

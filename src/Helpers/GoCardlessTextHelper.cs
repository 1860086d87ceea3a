/*
 * Normalises text before it goes into GoCardless requests: it validates reference prefixes,
 * reduces order numbers to reference-safe characters and fills description templates.
 * GoCardlessReference.New joins GetPrefix and SanitizeOrderNumber into a merchant reference.
 * CleanDescriptionTemplate tidies a stored template, and BuildDescription later fills it per
 * order. Mask and Cut shorten identifiers and free-form values for display and storage.
 */
using System;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
///     Text helpers for GoCardless reference prefixes, order numbers, payment descriptions
///     and masked identifiers.
/// </summary>
public static class GoCardlessTextHelper
{
    private static readonly Regex ValidPrefix = new Regex(@"^[A-Za-z0-9_+\-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Removes every character from 0x00 to 0x1F.
    /// </summary>
    private static readonly Regex ControlChars = new Regex(@"(?!\{order\}|\{store\})[\x00-\x1f]", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NonReference = new Regex(@"[^A-Za-z0-9\-]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsValidPrefix(string prefix)
    {
        return ValidPrefix.IsMatch(prefix ?? "");
    }

    public static string GetPrefix(string prefix)
    {
        // Validation runs on the untrimmed value, so any disallowed character, including a space,
        // drops the whole prefix: "AB C" gives "".
        if (!IsValidPrefix(prefix))
            return "";
        return (prefix ?? "").Trim();
    }

    public static string CleanDescriptionTemplate(string value)
    {
        // {order} and {store} are left in place so BuildDescription can fill them per order.
        var description = (value ?? "").Replace("{customer}", "").Replace("{description}", "").Trim();
        if (description.Length > GoCardlessDefaults.DescriptionMaxLength)
            description = description.Substring(0, GoCardlessDefaults.DescriptionMaxLength).Trim();

        return description.Length != 0
            ? description
            : GoCardlessDefaults.DefaultDescription;
    }

    public static string BuildDescription(string template, string orderNumber, string storeName)
    {
        var description = string.IsNullOrWhiteSpace(template)
            ? GoCardlessDefaults.DefaultDescription
            : template;
        description = description
            .Replace("{order}", orderNumber ?? "")
            .Replace("{store}", storeName ?? "")
            .Replace("{customer}", "")
            .Replace("{description}", "");
        // Runs after substitution, so control characters inside the order number or store name are
        // removed too.
        description = ControlChars.Replace(description, "").Trim();
        if (description.Length > GoCardlessDefaults.DescriptionMaxLength)
            description = description.Substring(0, GoCardlessDefaults.DescriptionMaxLength).Trim();

        // Reached when nothing survives, e.g. template "{customer}" with order "1001" gives
        // "#1001".
        return description.Length != 0
            ? description
            : "#" + orderNumber;
    }

    /// <summary>Keeps only GoCardless-reference-safe characters, taking the suffix if too long.</summary>
    public static string SanitizeOrderNumber(string orderNumber)
    {
        // Unlike prefixes, underscore and plus are removed here: "A_12+3" gives "A123". Overlong
        // values keep their last characters.
        var safe = NonReference.Replace((orderNumber ?? "").Trim(), "");
        if (safe.Length > GoCardlessDefaults.OrderNumberMaxLength)
            safe = safe.Substring(safe.Length - GoCardlessDefaults.OrderNumberMaxLength);

        return safe.Length != 0 ? safe : "ORDER";
    }

    /// <summary>Masks a mandate/payment identifier for display (keeps a short prefix for triage).</summary>
    public static string Mask(string value)
    {
        // "MD123456" gives "MD1..." and "AB" gives "A...".
        if (string.IsNullOrEmpty(value))
            return "";
        // Prefix only, never a length: short values keep one character, longer ones three.
        return (value.Length <= 3 ? value.Substring(0, 1) : value.Substring(0, 3)) + "...";
    }

    /// <summary>Safety-cut by trimmed length for the free-form variable fields.</summary>
    public static string Cut(string value, int maxLength)
    {
        // Returns null rather than an empty string. Trimming after the cut can leave a result
        // shorter than maxLength.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        return value.Length > maxLength ? value.Substring(0, maxLength).Trim() : value;
    }
}

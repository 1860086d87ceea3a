/*
 * Decides which currencies and direct-debit schemes GoCardless accepts, and converts amounts
 * between decimals and minor units. Every currency lookup first goes through Normalize, so the
 * sets and the scheme map in GoCardlessDefaults are always queried with a trimmed, uppercased
 * code. Scheme codes get their display names from the local table. Amounts always use a fixed
 * factor of 100, whatever the currency.
 */
using System.Globalization;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
/// Currency and direct-debit scheme rules for GoCardless.
/// </summary>
public static class GoCardlessCurrencyHelper
{
    /// <summary>
    /// Keys match regardless of case, so "BACS" and "bacs" give the same name. Scheme codes missing
    /// from this table are shown as their trimmed code.
    /// </summary>
    private static readonly Dictionary<string, string> s_schemeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["bacs"] = "BACS Direct Debit",
        ["sepa_core"] = "SEPA Core Direct Debit",
        ["pad"] = "EFT – PAD Direct Debit",
        ["autogiro"] = "Autogiro Direct Debit",
        ["becs"] = "BECS Direct Debit",
        ["becs_nz"] = "BECS NZ Direct Debit",
        ["betalingsservice"] = "Betalingsservice Direct Debit",
        ["faster_payments"] = "Faster Payments",
        ["sepa_credit_transfer"] = "SEPA Instant Credit Transfer",
        ["au_borrower_endorsed_credit_transfer"] = "Australia Instant Bank Payment"
    };

    public static string Normalize(string currencyCode)
    {
        // Null becomes an empty string, so callers can test Length without a null check; for
        // example " gbp " gives "GBP".
        return (currencyCode ?? string.Empty).Trim().ToUpperInvariant();
    }

    public static bool IsSupported(string currencyCode)
    {
        return GoCardlessDefaults.Currencies.Contains(Normalize(currencyCode));
    }

    public static bool IsInstantSupported(string currencyCode)
    {
        return GoCardlessDefaults.InstantCurrencies.Contains(Normalize(currencyCode));
    }

    public static string GetDirectDebitScheme(string currencyCode)
    {
        return GoCardlessDefaults.DirectDebitSchemes.TryGetValue(Normalize(currencyCode), out var scheme)
            ? scheme
            : null;
    }

    public static bool IsInstantScheme(string scheme)
    {
        return !string.IsNullOrWhiteSpace(scheme) && GoCardlessDefaults.InstantSchemes.Contains(scheme.Trim());
    }

    public static string GetSchemeName(string scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme))
            return string.Empty;

        // Unknown codes fall back to the trimmed input, for example " foo " gives "foo".
        return s_schemeNames.TryGetValue(scheme.Trim(), out var name) ? name : scheme.Trim();
    }

    /// <summary>
    /// Parses "GBP, EUR; AUD" into a normalized, uppercased, de-duplicated list.
    /// </summary>
    public static IList<string> ParseList(string value)
    {
        // Commas, semicolons and whitespace all separate entries, and repeats are dropped. For
        // example "gbp, EUR;;GBP\nEUR" gives GBP and EUR.
        return (value ?? string.Empty)
            .Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Normalize)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static bool IsInList(string currencyCode, string list)
    {
        var code = Normalize(currencyCode);
        // A code must be exactly three characters long after normalizing. Null, empty or "EURO"
        // return false before the list is parsed.
        return code.Length == 3 && ParseList(list).Contains(code);
    }

    public static long ToMinor(decimal amount)
    {
        // Rounds half away from zero at two places, so 10.005 gives 1000.5, which becomes 1001,
        // and -0.005 becomes -1.
        return (long)Math.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
    }

    public static decimal FromMinor(long amountMinor)
    {
        // Decimal division keeps the cents exactly, so 1001 gives 10.01.
        return amountMinor / 100m;
    }

    public static string Format(long amountMinor, string currencyCode)
    {
        // "N2" with the invariant culture adds group separators, so 123456 with "gbp" gives
        // "1,234.56 GBP". Trim drops the trailing space when the currency code is empty.
        return $"{FromMinor(amountMinor).ToString("N2", CultureInfo.InvariantCulture)} {Normalize(currencyCode)}".Trim();
    }
}

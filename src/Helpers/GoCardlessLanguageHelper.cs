namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
/// Maps the storefront culture (e.g. fr-FR) to a GoCardless Flows language code.
/// GoCardless uses the legacy "nb" for Norwegian Bokmål (our cultures may use "no").
/// </summary>
public static class GoCardlessLanguageHelper
{
    /// <summary>
    /// Returns the GoCardless language code, or null when the culture's language is
    /// not a portal language.
    /// </summary>
    public static string Map(string culture)
    {
        if (string.IsNullOrWhiteSpace(culture))
            return null;

        culture = culture.Trim().Replace('_', '-');
        var two = culture.Length >= 2 ? culture[..2].ToLowerInvariant() : culture.ToLowerInvariant();

        if (two == "no")
            two = "nb";

        return GoCardlessDefaults.FlowLanguages.Contains(two) ? two : null;
    }
}

/*
 * Carries the admin configuration form for a GoCardless payment plugin between the settings page
 * and whatever code loads and saves it. Most settings come paired with a bool named after them
 * with an _OverrideForStore suffix, which records per setting whether a value is set for the store
 * chosen in ActiveStoreScopeConfiguration. Labels are resolved from resource keys through
 * NopResourceDisplayName. Secrets carry DataType.Password so views render them as password fields.
 * Per-language text lives in Locales as nested ConfigurationLocalizedModel entries.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Models;

/// <summary>
/// Represents a plugins configuration model
/// </summary>
public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
{
    #region Ctor

    /// <summary>
    /// Creates both lists empty so that views and model binding can enumerate or add to them
    /// without null checks.
    /// </summary>
    public ConfigurationModel()
    {
        // Starts with no languages; whoever builds the model must add one entry per language for
        // localized editing to show anything.
        Locales = new List<ConfigurationLocalizedModel>();
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Holds the store scope being edited; the _OverrideForStore flags below are read against this
    /// scope.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    public IList<string> Warnings { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.UseSandbox")]
    public bool UseSandbox { get; set; }
    public bool UseSandbox_OverrideForStore { get; set; }

    /// <summary>
    /// Has no display name and no override flag, so it is not one of the per-store settings edited
    /// on the form.
    /// </summary>
    public string ApiMode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.TestAccessToken")]
    [DataType(DataType.Password)]
    public string TestAccessToken { get; set; }
    public bool TestAccessToken_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.TestWebhookSecret")]
    [DataType(DataType.Password)]
    public string TestWebhookSecret { get; set; }
    public bool TestWebhookSecret_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.LiveAccessToken")]
    [DataType(DataType.Password)]
    public string LiveAccessToken { get; set; }
    public bool LiveAccessToken_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.LiveWebhookSecret")]
    [DataType(DataType.Password)]
    public string LiveWebhookSecret { get; set; }
    public bool LiveWebhookSecret_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.PaymentFlow")]
    public int PaymentFlowId { get; set; }
    public bool PaymentFlowId_OverrideForStore { get; set; }
    public SelectList PaymentFlowValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.InstantCurrencies")]
    public string InstantCurrencies { get; set; }
    public bool InstantCurrencies_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.EnableFallback")]
    public bool EnableFallback { get; set; }
    public bool EnableFallback_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.PaidOn")]
    public int PaidOnId { get; set; }
    public bool PaidOnId_OverrideForStore { get; set; }
    public SelectList PaidOnValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.Currencies")]
    public string Currencies { get; set; }
    public bool Currencies_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.SupportMultiCurrency")]
    public bool SupportMultiCurrency { get; set; }
    public bool SupportMultiCurrency_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.CancelPaymentWithOrder")]
    public bool CancelPaymentWithOrder { get; set; }
    public bool CancelPaymentWithOrder_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.TransactionPrefix")]
    public string TransactionPrefix { get; set; }
    public bool TransactionPrefix_OverrideForStore { get; set; }
    /// <summary>
    /// Has no display name or override flag, unlike TransactionPrefix above it, so it is not itself
    /// a stored per-store setting.
    /// </summary>
    public string ReferenceExample { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.Description")]
    public string Description { get; set; }
    public bool Description_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.SendCustomerData")]
    public bool SendCustomerData { get; set; }
    public bool SendCustomerData_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.SkipSuccessScreen")]
    public bool SkipSuccessScreen { get; set; }
    public bool SkipSuccessScreen_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.RedirectionTip")]
    public string RedirectionTip { get; set; }
    public bool RedirectionTip_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.AdditionalFee")]
    public decimal AdditionalFee { get; set; }
    public bool AdditionalFee_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.AdditionalFeePercentage")]
    public bool AdditionalFeePercentage { get; set; }
    public bool AdditionalFeePercentage_OverrideForStore { get; set; }

    /// <summary>
    /// From here to TrialPeriodEnd, no property has an _OverrideForStore companion, so none can be
    /// overridden per store through this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.WebhookUrl")]
    public string WebhookUrl { get; set; }

    /// <summary>
    /// Keeps a lower-case name; its resource key matches that spelling, so renaming one means
    /// renaming the other.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.StoreUrl")]
    public string StoreUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.SerialNumber")]
    public string SerialNumber { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Held as a string rather than a date, so any formatting is done by whoever fills it.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    /// <summary>
    /// Holds one entry per language; see the constructor for its initial empty state.
    /// </summary>
    public IList<ConfigurationLocalizedModel> Locales { get; set; }

    #endregion

    #region Nested class

    /// <summary>
    /// Holds the localized values for one language; RedirectionTip is the only localized field and
    /// shares its resource key with the top-level RedirectionTip.
    /// </summary>
    public class ConfigurationLocalizedModel : ILocalizedLocaleModel
    {
        public int LanguageId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.GoCardlessPayment.RedirectionTip")]
        public string RedirectionTip { get; set; }
    }

    #endregion
}

using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.GoCardlessPayment
{
    /// <summary>
    /// GoCardless payment settings.
    /// </summary>
    public class GoCardlessPaymentSettings : ISettings
    {
        /// <summary>
        /// Whether to use the sandbox environment.
        /// </summary>
        public bool UseSandbox { get; set; }
        /// <summary>
        /// The test access token.
        /// </summary>
        public string? TestAccessToken { get; set; }
        /// <summary>
        /// The test webhook secret.
        /// </summary>
        public string? TestWebhookSecret { get; set; }
        /// <summary>
        /// The live access token.
        /// </summary>
        public string? LiveAccessToken { get; set; }
        /// <summary>
        /// The live webhook secret.
        /// </summary>
        public string? LiveWebhookSecret { get; set; }
        /// <summary>
        /// The payment flow.
        /// </summary>
        public GoCardlessPaymentFlow PaymentFlow { get; set; }
        /// <summary>
        /// Supported instant currencies.
        /// </summary>
        public string? InstantCurrencies { get; set; }
        /// <summary>
        /// Whether to enable fallback.
        /// </summary>
        public bool EnableFallback { get; set; }
        /// <summary>
        /// When the payment is marked as paid.
        /// </summary>
        public GoCardlessPaidOn PaidOn { get; set; }
        /// <summary>
        /// Supported currencies.
        /// </summary>
        public string? Currencies { get; set; }
        /// <summary>
        /// Whether multi-currency is supported.
        /// </summary>
        public bool SupportMultiCurrency { get; set; }
        /// <summary>
        /// Whether to cancel the payment when the order is cancelled.
        /// </summary>
        public bool CancelPaymentWithOrder { get; set; }
        /// <summary>
        /// The transaction prefix.
        /// </summary>
        public string? TransactionPrefix { get; set; }
        /// <summary>
        /// The payment description.
        /// </summary>
        public string? Description { get; set; }
        /// <summary>
        /// Whether to send customer data.
        /// </summary>
        public bool SendCustomerData { get; set; }
        /// <summary>
        /// Whether to skip the success screen.
        /// </summary>
        public bool SkipSuccessScreen { get; set; }
        /// <summary>
        /// The redirection tip.
        /// </summary>
        public string? RedirectionTip { get; set; }
        /// <summary>
        /// The additional fee.
        /// </summary>
        public decimal AdditionalFee { get; set; }
        /// <summary>
        /// Whether the additional fee is a percentage.
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }
        /// <summary>
        /// Whether to show debug info.
        /// </summary>
        public bool showDebugInfo { get; set; }
        /// <summary>
        /// The serial number.
        /// </summary>
        public string? SerialNumber { get; set; }
    }
}

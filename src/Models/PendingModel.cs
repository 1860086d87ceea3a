using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Models;

/// <summary>
/// Model for the GoCardless pending / completion page.
/// </summary>
public record PendingModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// URL the page refreshes to.
    /// </summary>
    public string RefreshUrl { get; set; }

    /// <summary>
    /// Seconds between automatic refreshes.
    /// </summary>
    public int RefreshSeconds { get; set; }

    /// <summary>
    /// True once the payment is confirmed.
    /// </summary>
    public bool Finished { get; set; }

    /// <summary>
    /// Back link once finished.
    /// </summary>
    public string BackUrl { get; set; }

    /// <summary>
    /// Label for the back link.
    /// </summary>
    public string BackText { get; set; }

    #endregion
}

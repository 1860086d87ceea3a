using Microsoft.AspNetCore.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Models;

/// <summary>
/// Model for error message page
/// </summary>
public record ErrorMessageModel : BaseNopModel
{
    #region Ctor

    public ErrorMessageModel()
    {
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets list of warnings
    /// </summary>
    public IList<string> Warnings { get; set; }

    /// <summary>
    /// Gets or sets URL of return page
    /// </summary>
    public string ReturnUrl { get; set; }

    /// <summary>
    /// Gets or sets text label by Return button
    /// </summary>
    public string ReturnText { get; set; }

    /// <summary>
    /// Gets or sets URL of retry page
    /// </summary>
    public string RetryUrl { get; set; }

    /// <summary>
    /// Gets or sets text label by Retry button
    /// </summary>
    public string RetryText { get; set; }

    #endregion
}

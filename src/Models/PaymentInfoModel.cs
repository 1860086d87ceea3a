using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Core.Domain.Orders;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Models;

/// <summary>
/// Model for the payment info page
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    #region Ctor

    public PaymentInfoModel()
    {
        Warnings = new List<string>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the textual explanation shown while the browser is sent to the
    /// GoCardless hosted page.
    /// </summary>
    public string RedirectionTip { get; set; }

    /// <summary>
    /// Gets or sets a list of warnings
    /// </summary>
    public IList<string> Warnings { get; set; }

    #endregion
}

using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Models;

/// <summary>
/// Represents an order model shown inside the nopCommerce admin order page,
/// displayed as a section on the order details screen.
/// </summary>
public record AdminOrderModel : BaseNopModel
{
    #region Ctor

    public AdminOrderModel()
    {
        Transactions = new List<AdminOrderTransactionModel>();
        Refunds = new List<AdminOrderRefundModel>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the order identifier
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets which attribute to set to hide section with GC data
    /// </summary>
    public string HideBlockAttributeName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to hide the GC admin order info section
    /// </summary>
    public bool HideBlock { get; set; }

    /// <summary>
    /// Gets or sets a list of order GoCardless transactions
    /// </summary>
    public IList<AdminOrderTransactionModel> Transactions { get; set; }

    /// <summary>
    /// Gets or sets a list of order GoCardless refunds
    /// </summary>
    public IList<AdminOrderRefundModel> Refunds { get; set; }

    /// <summary>
    /// Indicates that there is a pending payment in GoCardless
    /// </summary>
    public bool ShowPendingInfo { get; set; }

    /// <summary>
    /// Indicates whether the admin can attempt to refresh the order status
    /// </summary>
    public bool CanRefresh { get; set; }

    /// <summary>
    /// URL to refresh the order status
    /// </summary>
    public string RefreshUrl { get; set; }

    #endregion
}

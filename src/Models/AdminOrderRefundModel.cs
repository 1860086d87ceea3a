/*
 * Carries one refund's fields as a settable record deriving from BaseNopModel, with no logic of
 * its own.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Models;

/// <summary>
/// Represents an admin order refund record
/// </summary>
public record AdminOrderRefundModel : BaseNopModel
{
    /// <summary>
    /// Starts null despite the non-nullable type, as do the other strings, until a caller assigns
    /// it.
    /// </summary>
    public string RefundId { get; set; } = null!;

    public string TransactionReference { get; set; } = null!;

    public DateTime CreatedOn { get; set; }

    public string Amount { get; set; } = null!;

    public string Status { get; set; } = null!;
    public string GcStatus { get; set; } = null!;

    public bool IsExternal { get; set; }

    public string Message { get; set; } = null!;
}

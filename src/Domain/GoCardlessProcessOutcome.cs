/*
 * Plain result holder with settable flags and the platform Order. Messages has no setter, so each
 * instance keeps its own list, empty until something is added.
 */
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Result of reconciling a transaction with GoCardless
/// </summary>
public class GoCardlessProcessOutcome
{
    public GoCardlessTransaction? Transaction { get; set; }

    public Order? Order { get; set; }

    public GoCardlessState State { get; set; }

    public bool QueryFailed { get; set; }

    public bool Busy { get; set; }

    public bool RateLimited { get; set; }

    public bool Mismatch { get; set; }

    public IList<string> Messages { get; } = new List<string>();
}

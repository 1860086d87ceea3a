using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Models;

/// <summary>
/// Represents a GoCardless transaction model shown inside the nopCommerce admin order page
/// </summary>
public record AdminOrderTransactionModel : BaseNopModel
{
    #region Ctor

    public AdminOrderTransactionModel()
    {
        
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets a reference to the GoCardless payment or billing request
    /// </summary>
    public string Reference { get; set; }

    /// <summary>
    /// Gets or sets a GoCardless billing request ID
    /// </summary>
    public string BillingRequestId { get; set; }

    /// <summary>
    /// Gets or sets a GoCardless mandate ID
    /// </summary>
    public string MandateId { get; set; }

    /// <summary>
    /// Gets or sets a GoCardless mandate status
    /// </summary>
    public string MandateStatus { get; set; }

    /// <summary>
    /// Gets or sets a GoCardless payment ID
    /// </summary>
    public string PaymentId { get; set; }

    /// <summary>
    /// Gets or sets a transaction creation date
    /// </summary>
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Gets or sets the transaction amount (include currency sign)
    /// </summary>
    public string Amount { get; set; }

    /// <summary>
    /// Gets or sets the transaction refunded amount (include currency sign)
    /// </summary>
    public string Refunded { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this is a test payment
    /// </summary>
    public bool IsTest { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this is a direct debit payment
    /// </summary>
    public bool IsDirectDebit { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether a fallback occurred
    /// </summary>
    public bool FallbackOccurred { get; set; }

    /// <summary>
    /// Gets or sets the GoCardless scheme name
    /// </summary>
    public string Scheme { get; set; }

    /// <summary>
    /// Gets or sets the internal status
    /// </summary>
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets the GoCardless payment status
    /// </summary>
    public string GcStatus { get; set; }

    /// <summary>
    /// Gets or sets the GoCardless payment charge date
    /// </summary>
    public string ChargeDate { get; set; }

    /// <summary>
    /// Gets or sets a description of the transaction failure, if any
    /// </summary>
    public string Failure { get; set; }

    /// <summary>
    /// Gets or sets a note to describe the transaction status or reason
    /// </summary>
    public string Note { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this is an order payment
    /// </summary>
    public bool IsOrderPayment { get; set; }

    #endregion
}

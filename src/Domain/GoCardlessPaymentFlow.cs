namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// Which GoCardless payment types checkout offers
/// </summary>
public enum GoCardlessPaymentFlow
{
    OnClient = 0,
    InstantBankPay = 10,
    InstantBankPayOnly = 20,
    DirectDebit = 30
}

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Domain;

/// <summary>
/// A webhook endpoint secret and the stores that use it
/// </summary>
public class GoCardlessWebhookSecret
{
    public string Secret { get; set; }

    public bool IsTest { get; set; }

    public IList<int> StoreIds { get; } = new List<int>();
}

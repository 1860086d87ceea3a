namespace MelveVo.Plugin.Payments.GoCardlessPayment;

/// <summary>
/// Permission system names the plug-in checks.
/// </summary>
public static class GoCardlessPermissions
{
    /// <summary>
    /// Needed to refresh an order's GoCardless status (the permission GoCardlessPaymentSettingsController.RefreshOrder requires)
    /// </summary>
    public const string ACCESS_ADMIN_AREA = "Orders.OrdersCreateEditDelete";
}

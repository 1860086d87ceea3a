namespace MelveVo.Plugin.Payments.GoCardlessPayment;

/// <summary>
/// The plug-in's system name and the app-root prefix of its view paths.
/// </summary>
public static class PluginLog
{
    public static string SystemName => GoCardlessDefaults.SystemName;
    public static string Folder => "~/";
}

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
/// The plug-in's views folder, relative to the app root (see PluginLog.Folder).
/// </summary>
public static class Folders
{
    public const string Views = "Plugins/MelveVo.Plugin.Payments.GoCardlessPayment/Views/";
}

/// <summary>
/// View file names.
/// </summary>
public static class Files
{
    public const string AdminOrder = "AdminOrder.cshtml";
}

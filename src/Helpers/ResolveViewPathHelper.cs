namespace MelveVo.Plugin.Payments.GoCardlessPayment.Helpers;

/// <summary>
/// Resolves the path of one of the plug-in's views.
/// </summary>
public static class ResolveViewPathHelper
{
    public static Task<string> GetViewPathAsync(string viewName)
        => Task.FromResult(PluginLog.Folder + Folders.Views + viewName + ".cshtml");
}

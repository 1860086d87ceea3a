using Nop.Core.Caching;
using Nop.Services.Events;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Infrastructure.Cache;

/// <summary>
/// Model cache event consumer
/// </summary>
public class ModelCacheEventConsumer
{
    #region Constants

    /// <summary>
    /// Key for the path to the folder with active theme
    /// </summary>
    /// <remarks>
    /// {0} : theme system name
    /// {1}: current store ID
    /// </remarks>
    public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

    /// <summary>
    /// Key for the path to the folder with active theme
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new(THEMES_PATH);
}
#endregion

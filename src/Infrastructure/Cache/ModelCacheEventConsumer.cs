using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Infrastructure.Cache;

/// <summary>
/// Cache keys of the plug-in's models
/// </summary>
public class ModelCacheEventConsumer
{
    /// <summary>
    /// Key of the view path resolved for a theme: {0} theme name, {1} file name
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new("MelveVo.NetopiaPayments.themes.path-{0}-{1}");
}

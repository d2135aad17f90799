/*
 * Resolves the path of a plugin view for the working theme. It tries the site theme folder, the
 * default theme views, the plugin's copy for the theme and finally the plugin's own views. The
 * chosen path is cached per theme and file name, so files added or removed later are not noticed
 * until that cache entry is cleared.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
public class ResolveViewPathHelper
{
    /// <summary>
    /// Возвращает путь к файлу представления в текущей теме
    /// </summary>
    /// <returns>Путь к файлу в текущей теме</returns>
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The extension check ignores case, so "Info.CSHTML" is left as it is and "Info" becomes
        // "Info" plus ViewExtension. A null viewname throws a NullReferenceException here.
        if (!viewname.EndsWith(NetopiaDefaults.Forms.ViewExtension, System.StringComparison.InvariantCultureIgnoreCase))
            viewname += NetopiaDefaults.Forms.ViewExtension;

        return await GetThemesPathAsync(viewname);
    }
    /// <summary>
    /// Возвращает путь к файлу представления в текущей теме
    /// </summary>
    /// <param name="file">Имя файла</param>
    /// <returns>Путь к файлу в текущей теме</returns>
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();
        var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        // The key includes the theme name, so switching themes never reuses another theme's cached
        // path.
        var cacheKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        // The factory runs only on a cache miss. Its file-system checks happen once per key, not
        // on every call.
        return await cacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            
            var currentPath = NetopiaDefaults.Forms.ThemesRoot + currentThemeName + NetopiaDefaults.Forms.ViewsFolder + file;
            if (!fileProvider.FileExists(fileProvider.MapPath(currentPath)))
            {
                currentPath = NetopiaDefaults.Forms.DefaultThemeViewsPath + file;
                if (!fileProvider.FileExists(fileProvider.MapPath(currentPath)))
                {
                    // Third choice, under PluginLog.Folder: the plugin's copy of the file for the
                    // current theme.
                    currentPath = PluginLog.Folder + NetopiaDefaults.Forms.ThemesRoot + currentThemeName + NetopiaDefaults.Forms.ViewsFolder + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(currentPath)))
                        currentPath = PluginLog.Folder + NetopiaDefaults.Forms.PluginViewsRoot + file;
                }
            }
            return currentPath;
        });
    }
}

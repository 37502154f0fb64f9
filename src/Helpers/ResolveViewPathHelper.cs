/*
 * Resolves the path of a view or CSS file, letting theme-specific copies override the defaults,
 * and caches each result in the static cache by theme name and file name. Views are looked up in
 * the site's theme folder, then the site's Views folder, then the plugin's theme folder and then
 * the plugin's Views folder. CSS files are looked up in the plugin's theme asset folder, then the
 * plugin's root folder. Both lookups build their keys from the same cache key template.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
            viewname += ".cshtml";

        return await GetThemesPathAsync(viewname);
    }

    public static async Task<string> GetThemesPathAsync(string file)
    {
        if (!file.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
            file += ".cshtml";

        // The working theme name is part of the cache key, so each theme gets its own cached path
        // for the same file.
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        var cacheKeyParameters = new object[] { currentThemeName, file };
        var cacheKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, cacheKeyParameters);

        // The lookup runs only on a cache miss; a later file change is not seen until this cache
        // entry is gone.
        return await cacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var filePath = $@"Themes/{currentThemeName}/Views/{file}";

            if (!fileProvider.FileExists(fileProvider.MapPath(filePath)))
            {
                filePath = $@"Views/{file}";

                if (!fileProvider.FileExists(fileProvider.MapPath(filePath)))
                {
                    filePath = $@"{PluginLog.Folder}/Themes/{currentThemeName}/Views/{file}";

                    // The last fallback is returned without an existence check, so a path is
                    // always produced.
                    if (!fileProvider.FileExists(fileProvider.MapPath(filePath)))
                        filePath = $@"{PluginLog.Folder}/Views/{file}";
                }
            }

            return filePath;
        });
    }

    public static async Task<string> GetThemesCSSPathAsync(string file)
    {
        if (!file.EndsWith(".css", StringComparison.InvariantCultureIgnoreCase))
            file += ".css";

        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        var cacheKeyParameters = new object[] { currentThemeName, file };
        var cacheKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, cacheKeyParameters);

        return await cacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            // The file name keeps its .css extension here, so these keys do not match view keys
            // built from .cshtml names.
            var filePath = $@"{PluginLog.Folder}/Assets/Themes/{currentThemeName}/Css/{file}";

            if (!fileProvider.FileExists(fileProvider.MapPath(filePath)))
                filePath = $@"{PluginLog.Folder}/{file}";

            return filePath;
        });
    }
}

/*
 * Holds cache key templates whose numbered placeholders are filled per lookup, plus a prefix
 * string for shipping option entries.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Services;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Infrastructure.Cache;

/// <summary>
/// Represents the cache event consumer  
/// </summary>
public class ModelCacheEventConsumer
{
    #region Fields

    /// <summary>
    /// The client token key takes four placeholder values and the access token key three, so
    /// callers must supply matching argument counts.
    /// </summary>
    public const string CLIENT_TOKEN = "MelveVo.PayPalFastlaneCheckout.ClientToken-{0}-{1}-{2}-{3}";
    public const string ACCESS_TOKEN = "MelveVo.PayPalFastlaneCheckout.AccessToken-{0}-{1}-{2}";
    /// <summary>
    /// Each expression-bodied property builds a new CacheKey on every read.
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new("fox.paypalfastlane.themespath.{0}-{1}");
    public static CacheKey CLIENT_TOKEN_CacheKey => new(CLIENT_TOKEN);
    public static CacheKey ACCESS_TOKEN_CacheKey => new(ACCESS_TOKEN);
    /// <summary>
    /// This is a plain string, not a CacheKey.
    /// </summary>
    public const string SHIPPING_OPTIONS_PREFIX = "MelveVo.PayPalFastlaneCheckout.ShippingOptions";

    #endregion
}

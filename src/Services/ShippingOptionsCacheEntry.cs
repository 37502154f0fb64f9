/*
 * Holds one cached result of shipping options worked out for a cart, with a multiple-locations
 * flag and creation time.
 */
using System;
using System.Collections.Generic;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

public class ShippingOptionsCacheEntry
{
    /// <summary>
    /// Starts as an empty list rather than null until a caller assigns it.
    /// </summary>
    public List<ShippingOption> ShippingOptions { get; set; } = [];
    public bool ShippingFromMultipleLocations { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

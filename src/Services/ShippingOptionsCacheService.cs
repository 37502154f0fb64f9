/*
 * Returns shipping options for a cart and address, reusing results from the static cache under a
 * key built from a SHA-256 hash of the inputs that can change those options.
 * GetShippingOptionsAsync decides whether caching applies, builds the hash with
 * GetCartSignatureAsync and, on a miss, asks the shipping service. Only successful, non-empty
 * results are stored. Options are cloned both when stored and when read, so callers never hold
 * instances that live in the cache. The second tuple value is a status message for logging, or
 * empty when caching was bypassed.
 */
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Shipping;
using Newtonsoft.Json;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services;

/// <summary>
/// Caches shipping option results.
/// </summary>
public class ShippingOptionsCacheService : IShippingOptionsCacheService
{
    /// <summary>
    /// Part of the hashed signature, so changing it changes every key and entries written under the
    /// old value are no longer found.
    /// </summary>
    private const string CacheVersion = "v1";
    /// <summary>
    /// SHA-256 gives 64 hex characters, so status messages show only the first 12 as a short key.
    /// </summary>
    private const int KeyPrefixLength = 12;
    private readonly IShippingService _shippingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICustomerService _customerService;
    private readonly IWorkContext _workContext;
    private readonly ShippingSettings _shippingSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    private readonly PayPalFastlaneCheckoutSettings _settings;

    public ShippingOptionsCacheService(
        IShippingService shippingService,
        IStaticCacheManager staticCacheManager,
        IGenericAttributeService genericAttributeService,
        ICustomerService customerService,
        IWorkContext workContext,
        ShippingSettings shippingSettings,
        ShoppingCartSettings shoppingCartSettings,
        PayPalFastlaneCheckoutSettings settings)
    {
        _shippingService = shippingService;
        _staticCacheManager = staticCacheManager;
        _genericAttributeService = genericAttributeService;
        _customerService = customerService;
        _workContext = workContext;
        _shippingSettings = shippingSettings;
        _shoppingCartSettings = shoppingCartSettings;
        _settings = settings;
    }

    public async Task<(GetShippingOptionResponse ShippingOptions, string CacheKey)> GetShippingOptionsAsync(
        IList<ShoppingCartItem> cart,
        Address shippingAddress,
        Customer customer,
        Store store)
    {
        // shippingAddress is not required, because a null address is handled below by skipping the
        // cache.
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(customer);
        ArgumentNullException.ThrowIfNull(store);

        var cacheTime = _settings.ShippingOptionsCacheTime;
        // A cache time of zero or less turns caching off, so options are computed on every call.
        if (cacheTime <= 0)
        {
            return (
                await GetShippingOptionsInternalAsync(cart, shippingAddress, customer, store),
                string.Empty);
        }

        // The signature reads address fields, so without an address the shipping service is called
        // directly.
        if (shippingAddress == null)
            return (
                await GetShippingOptionsInternalAsync(cart, shippingAddress, customer, store),
                string.Empty);

        var cartSignature = await GetCartSignatureAsync(cart, shippingAddress, customer, store);
        var key = cartSignature[..KeyPrefixLength];
        // The full hash forms the key. The status message shows only its short prefix and reports
        // CacheTime with an "m" (minutes) suffix.
        var cacheKey = new CacheKey($"Nop.PayPal.Fastlane.ShippingOptions.{cartSignature}")
        {
            CacheTime = cacheTime
        };

        ShippingOptionsCacheEntry cached = null;
        try
        {
            // Any exception from the cache read is swallowed and handled like a miss, so a failing
            // cache falls back to computing options.
            cached = await _staticCacheManager.GetAsync<ShippingOptionsCacheEntry>(cacheKey, null);
        }
        catch
        {
        }

        // An entry with no options counts as a miss.
        if (cached?.ShippingOptions != null && cached.ShippingOptions.Count > 0)
        {
            var response = new GetShippingOptionResponse
            {
                ShippingFromMultipleLocations = cached.ShippingFromMultipleLocations
            };

            // Each option is cloned so a caller changing Rate or Name cannot alter the stored
            // entry.
            foreach (var option in cached.ShippingOptions)
                response.ShippingOptions.Add(CloneShippingOption(option));

            return (
                response,
                $"Fastlane shipping options: cache hit ({key}, count={response.ShippingOptions.Count})");
        }

        var result = await GetShippingOptionsInternalAsync(cart, shippingAddress, customer, store);
        // Failed responses are not stored, so a passing error is not served again for the whole
        // cache time.
        if (!result.Success)
            return (result, $"Fastlane shipping options: cache skipped on shipping failure ({key})");

        if (!result.ShippingOptions.Any())
            return (result, $"Fastlane shipping options: cache skipped because no options returned ({key})");

        // Clones are stored so that later changes the caller makes to result do not reach the
        // cache. CreatedOnUtc is recorded but not read in this class.
        await _staticCacheManager.SetAsync(cacheKey, new ShippingOptionsCacheEntry
        {
            ShippingOptions = result.ShippingOptions.Select(CloneShippingOption).ToList(),
            ShippingFromMultipleLocations = result.ShippingFromMultipleLocations,
            CreatedOnUtc = DateTime.UtcNow
        });

        return (result, $"Fastlane shipping options: cache set ({key}, count={result.ShippingOptions.Count}, ttl={cacheTime}m)");
    }


    private Task<GetShippingOptionResponse> GetShippingOptionsInternalAsync(
        IList<ShoppingCartItem> cart,
        Address address,
        Customer customer,
        Store store)
    {
        // Passes an empty string for the provider-name argument and uses the store's Id.
        return _shippingService.GetShippingOptionsAsync(cart, address, customer, string.Empty, store.Id);
    }

    /// <summary>
    /// Copies only these seven properties, so any other ShippingOption data is not carried through
    /// the cache.
    /// </summary>
    private static ShippingOption CloneShippingOption(ShippingOption option)
    {
        return new ShippingOption
        {
            ShippingRateComputationMethodSystemName = option.ShippingRateComputationMethodSystemName,
            Rate = option.Rate,
            Name = option.Name,
            Description = option.Description,
            TransitDays = option.TransitDays,
            IsPickupInStore = option.IsPickupInStore,
            DisplayOrder = option.DisplayOrder
        };
    }

    /// <summary>
    /// Collects every input into one anonymous object, serializes it to compact JSON and hashes the
    /// UTF-8 bytes. The result is a 64-character uppercase hex string.
    /// </summary>
    private async Task<string> GetCartSignatureAsync(
        IList<ShoppingCartItem> cart,
        Address address,
        Customer customer,
        Store store)
    {
        var customerRoleIds = await _customerService.GetCustomerRoleIdsAsync(customer, false);
        // Sorting makes the same role set give the same hash in any order.
        var sortedRoleIds = customerRoleIds.OrderBy(id => id).ToArray();

        // The language comes from the work context, not from the customer argument.
        var languageId = (await _workContext.GetWorkingLanguageAsync()).Id;
        // Including the UTC day changes every key at UTC midnight, so no entry is reused on a
        // later day, however long the cache time is.
        var currentDate = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Sorting makes the hash independent of cart order. OrderBy is stable, so items tied on
        // all four keys keep their list order. A null AttributesXml is hashed the same as an empty
        // one.
        var productSignature = cart
            .Select(item => new
            {
                item.ProductId,
                item.Quantity,
                AttributesXml = item.AttributesXml ?? string.Empty,
                item.CustomerEnteredPrice,
                item.RentalStartDateUtc,
                item.RentalEndDateUtc
            })
            .OrderBy(item => item.ProductId)
            .ThenBy(item => item.AttributesXml, StringComparer.Ordinal)
            .ThenBy(item => item.Quantity)
            .ThenBy(item => item.CustomerEnteredPrice)
            .ToList();
        // Text fields are trimmed and uppercased, so " Main St" and "MAIN ST" give the same key.
        // Country and state ids are used as they are.
        var addressSignature = new
        {
            address.CountryId,
            address.StateProvinceId,
            City = NormalizeAddressValue(address.City),
            County = NormalizeAddressValue(address.County),
            Address1 = NormalizeAddressValue(address.Address1),
            Address2 = NormalizeAddressValue(address.Address2),
            ZipPostalCode = NormalizeAddressValue(address.ZipPostalCode),
            Company = NormalizeAddressValue(address.Company),
            CustomAttributes = address.CustomAttributes ?? string.Empty
        };

        // Checkout attributes are read for this store, and null is stored as empty.
        var serializedCheckoutAttributes = await _genericAttributeService
            .GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);
        serializedCheckoutAttributes ??= string.Empty;

        // Coupon codes are read without a store id.
        var appliedDiscountCodes = await _genericAttributeService
            .GetAttributeAsync<string>(customer, NopCustomerDefaults.DiscountCouponCodeAttribute);

        // Shipping and rounding settings are part of the hash, so changing them yields new keys
        // instead of serving options computed under the old settings. Provider names are sorted
        // ordinally.
        var cartSignature = new
        {
            Version = CacheVersion,
            StoreId = store.Id,
            CustomerId = customer.Id,
            RoleIds = sortedRoleIds,
            LanguageId = languageId,
            Date = currentDate,
            Items = productSignature,
            Address = addressSignature,
            CheckoutAttributesXml = serializedCheckoutAttributes,
            DiscountCouponCodes = appliedDiscountCodes ?? string.Empty,
            Shipping = new
            {
                _shippingSettings.UseWarehouseLocation,
                _shippingSettings.ShippingOriginAddressId,
                _shippingSettings.ShipSeparatelyOneItemEach,
                _shippingSettings.ReturnValidOptionsIfThereAreAny,
                _shoppingCartSettings.RoundPricesDuringCalculation,
                ActiveProviders = (_shippingSettings.ActiveShippingRateComputationMethodSystemNames ?? new List<string>())
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToList()
            }
        };

        // Null properties such as an unset rental date are left out. Properties follow their
        // declaration order, so equal inputs give identical JSON.
        var json = JsonConvert.SerializeObject(cartSignature, Formatting.None, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        });

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    private static string NormalizeAddressValue(string value)
    {
        // For example, "  main st " becomes "MAIN ST" and null becomes "".
        return (value ?? string.Empty).Trim().ToUpperInvariant();
    }

}

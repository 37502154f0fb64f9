// Stand-in for the host's installation data: one store and language, an admin who is also the shopper, two currencies,
// a few countries and states, products and a cart, a flat-rate shipping table and a tax rate.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace NopHost;

/// <summary>
/// Fills the store's database through its repositories and services. It adds one store and English
/// language with the host's resource texts, USD as primary currency plus EUR, three countries with
/// some states, and one customer in both roles whose New York address serves for billing and
/// shipping. It then adds three products, three shipping methods, tax and shipping settings, a
/// saved Ground shipping choice and a cart. FillCartAsync picks the lowest-id customer and store
/// and products 1 and 2, so its cart holds the T-shirts and mug only on a store seeded by RunAsync.
/// </summary>
static class Seed
{
    public static async Task RunAsync(IServiceProvider services, string storeUrl)
    {
        async Task<T> Add<T>(T entity) where T : BaseEntity
        {
            await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
            return entity;
        }

        var store = await Add(new Store { Name = "Stand-in store", Url = storeUrl });
        var english = await Add(new Language { Name = "English", LanguageCulture = "en-US" });
        // the host's own texts that plug-ins read
        foreach (var (name, value) in HostResources)
            await Add(new LocaleStringResource { LanguageId = english.Id, ResourceName = name, ResourceValue = value });
        var usd = await Add(new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", DisplayOrder = 1 });
        await Add(new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.9m, DisplayLocale = "de-DE", DisplayOrder = 2 });

        var us = await Add(new Country { Name = "United States", TwoLetterIsoCode = "US", DisplayOrder = 1 });
        var ny = await Add(new StateProvince { CountryId = us.Id, Name = "New York", Abbreviation = "NY" });
        foreach (var (name, code) in new[] { ("California", "CA"), ("Texas", "TX"), ("Washington", "WA") })
            await Add(new StateProvince { CountryId = us.Id, Name = name, Abbreviation = code });
        await Add(new Country { Name = "Germany", TwoLetterIsoCode = "DE", DisplayOrder = 2 });
        var canada = await Add(new Country { Name = "Canada", TwoLetterIsoCode = "CA", DisplayOrder = 3 });
        foreach (var (name, code) in new[] { ("Ontario", "ON"), ("Quebec", "QC"), ("British Columbia", "BC") })
            await Add(new StateProvince { CountryId = canada.Id, Name = name, Abbreviation = code });

        var customer = await Add(new Customer
        {
            Email = "admin@example.com", FirstName = "Ada", LastName = "Admin", Active = true, CreatedOnUtc = DateTime.UtcNow
        });
        foreach (var role in new[] { "Administrators", "Registered" })
        {
            var added = await Add(new CustomerRole { Name = role, SystemName = role, Active = true });
            await Add(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = added.Id });
        }
        var address = new Address
        {
            FirstName = "Ada", LastName = "Admin", Email = customer.Email, CountryId = us.Id, StateProvinceId = ny.Id,
            City = "New York", Address1 = "1 Main Street", ZipPostalCode = "10001", PhoneNumber = "212-555-0100"
        };
        var customerService = services.GetRequiredService<ICustomerService>();
        await customerService.InsertCustomerAddressAsync(customer, address);
        customer.BillingAddressId = customer.ShippingAddressId = address.Id;
        await customerService.UpdateCustomerAsync(customer);

        await Add(new Product { Name = "Stand-in T-shirt", Sku = "TS-1", Price = 25.00m, ShortDescription = "Cotton T-shirt" });
        await Add(new Product { Name = "Stand-in mug", Sku = "MUG-1", Price = 12.50m, ShortDescription = "Stoneware mug" });
        await Add(new Product { Name = "Stand-in e-book", Sku = "EB-1", Price = 9.99m, IsShipEnabled = false, IsDownload = true });

        var ground = await Add(new ShippingMethod { Name = "Ground", Description = "3-5 business days", Rate = 7.50m, TransitDays = 5, DisplayOrder = 1 });
        await Add(new ShippingMethod { Name = "Next Day Air", Description = "next business day", Rate = 15.00m, TransitDays = 1, DisplayOrder = 2 });
        await Add(new ShippingMethod { Name = "In-store pickup", Description = "pick up at the store", Rate = 0m, DisplayOrder = 3 });

        var settings = services.GetRequiredService<ISettingService>();
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = usd.Id });
        await settings.SaveSettingAsync(new TaxSettings { DefaultTaxRate = 8m, TaxDisplayType = TaxDisplayType.ExcludingTax });
        await settings.SaveSettingAsync(new ShippingSettings { ActiveShippingRateComputationMethodSystemNames = [ShippingService.FlatRateSystemName] });

        // the shopper has been through the host's shipping step: Ground is selected
        await services.GetRequiredService<IGenericAttributeService>().SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute,
            new ShippingOption
            {
                Name = ground.Name, Description = ground.Description, Rate = ground.Rate, TransitDays = ground.TransitDays,
                ShippingRateComputationMethodSystemName = ShippingService.FlatRateSystemName
            }, store.Id);
        await FillCartAsync(services);
    }

    static readonly (string, string)[] HostResources =
    [
        ("Admin.Plugins.Saved", "The plugin settings have been saved."),
        ("Checkout.Cart.RequiresProducts", "Your shopping cart is empty."),
        ("Payment.CouldNotLoadOrderTotal", "The order total could not be loaded."),
        ("Payment.CouldNotLoadOrderTotalIsZero", "The order total is zero: there is nothing to pay."),
        ("Address.Fields.FirstName", "First name"), ("Address.Fields.LastName", "Last name"), ("Address.Fields.Email", "Email"),
        ("Address.Fields.Company", "Company"), ("Address.Fields.Country", "Country"), ("Address.Fields.StateProvince", "State / province"),
        ("Address.Fields.County", "County / region"), ("Address.Fields.City", "City"), ("Address.Fields.Address1", "Address 1"),
        ("Address.Fields.Address2", "Address 2"), ("Address.Fields.ZipPostalCode", "Zip / postal code"),
        ("Address.Fields.PhoneNumber", "Phone number"), ("Address.Fields.FaxNumber", "Fax number")
    ];

    // The shopper's cart: two T-shirts and a mug (whatever it held before is removed).
    public static async Task<int> FillCartAsync(IServiceProvider services)
    {
        var customer = services.GetRequiredService<IRepository<Customer>>().Table.OrderBy(c => c.Id).First();
        var store = services.GetRequiredService<IRepository<Store>>().Table.OrderBy(s => s.Id).First();
        var products = services.GetRequiredService<IProductService>();
        var carts = services.GetRequiredService<IShoppingCartService>();
        await carts.ClearShoppingCartAsync(customer, store.Id);
        await carts.AddToCartAsync(customer, await products.GetProductByIdAsync(1), ShoppingCartType.ShoppingCart, store.Id, quantity: 2);
        await carts.AddToCartAsync(customer, await products.GetProductByIdAsync(2), ShoppingCartType.ShoppingCart, store.Id, quantity: 1);
        return (await carts.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id)).Count;
    }
}

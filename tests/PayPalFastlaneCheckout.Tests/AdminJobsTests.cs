using System.Net;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace PayPalFastlaneCheckout.Tests;

// Jobs 1-8: the host's admin pages and the plug-in's settings page, as the admin uses them (a host of its own:
// these tests uninstall the plug-in and change the store scope).
public class AdminJobsTests(HostFixture host) : IClassFixture<HostFixture>
{
    const string SystemName = "Misc.PayPalFastlaneCheckout", Configure = "Admin/PayPalFastlaneCheckoutSettings/Configure";

    T Get<T>() where T : notnull => host.Services.GetRequiredService<T>();
    IQueryable<Setting> Settings => Get<IRepository<Setting>>().Table;
    string Setting(string name, int storeId = 0) => Settings.FirstOrDefault(s => s.Name == name && s.StoreId == storeId)?.Value;
    bool Resource(string name) => Get<IRepository<LocaleStringResource>>().Table.Any(r => r.ResourceName == name);

    async Task<string> PageAfterAsync(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return await host.Client.GetStringAsync(response.Headers.Location);
    }

    Task SaveSettingsAsync(Action<PayPalFastlaneCheckoutSettings> change) => host.InScopeAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ISettingService>();
        var loaded = await settings.LoadSettingAsync<PayPalFastlaneCheckoutSettings>();
        change(loaded);
        await settings.SaveSettingAsync(loaded);
    });

    // a second store, and the admin's store scope (0 = all stores)
    async Task UseStoreScopeAsync(int storeId)
    {
        var stores = Get<IRepository<Store>>();
        if (stores.Table.Count() < 2)
            await stores.InsertAsync(new Store { Name = "Second store", Url = "http://127.0.0.2:5000/", DisplayOrder = 2 });
        Assert.Equal(HttpStatusCode.Redirect, (await host.Client.GetAsync($"Admin/Setting/ChangeStoreScopeConfiguration?storeid={storeId}")).StatusCode);
    }

    // the admin changes fields of the settings form and presses Save
    async Task<string> SaveFormAsync(params (string Name, string Value)[] changes)
    {
        var form = await host.GetFormAsync(Configure);
        foreach (var (name, value) in changes)
            HostFixture.Set(form, name, value);
        form.Add(new("save", "save"));
        var response = await host.PostFormAsync(Configure, form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    [Fact] // job 1: installed on first start: settings, active payment method, resources, friendly name
    public async Task Install_SavesSettingsActivatesMethodAndWritesResources()
    {
        Assert.Matches("<td>Misc.PayPalFastlaneCheckout</td><td>[0-9.]+</td><td>Payment methods</td><td>Installed</td>", await host.Client.GetStringAsync("Admin/Plugin/List"));
        Assert.Equal("black", Setting("PayPalFastlaneCheckoutSettings.BrandColor"));
        Assert.Equal("AuthorizeAndCapture", Setting("PayPalFastlaneCheckoutSettings.TransactMode"));
        Assert.Contains(SystemName, Setting("PaymentSettings.ActivePaymentMethodSystemNames"));
        Assert.True(Resource("Plugins.MelveVo.PayPalFastlaneCheckout.PaymentMethodDescription"));
        Assert.Equal(PayPalFastlaneCheckoutDefaults.DefaultPaymentMethodName,
            Get<IRepository<LocaleStringResource>>().Table.Single(r => r.ResourceName == "Plugins.FriendlyName." + SystemName).ResourceValue);
    }

    [Fact] // job 2: uninstall removes resources, settings, the active-method entry, the cache prefix and the friendly name
    public async Task Uninstall_RemovesEverythingInstallWrote()
    {
        var cache = Get<IStaticCacheManager>();
        await cache.SetAsync(new CacheKey("PayPalFastlane.test.key"), "cached");
        try
        {
            var page = await PageAfterAsync(await host.PostAdminAsync("Admin/Plugin/Uninstall", ("systemName", SystemName)));
            Assert.Contains("has been uninstalled", page);
            Assert.Contains("<td>Not installed</td>", page);
            Assert.DoesNotContain(Settings, s => s.Name.StartsWith("PayPalFastlaneCheckoutSettings."));
            Assert.DoesNotContain(SystemName, Setting("PaymentSettings.ActivePaymentMethodSystemNames") ?? "");
            Assert.False(Resource("Plugins.MelveVo.PayPalFastlaneCheckout.PaymentMethodDescription"));
            Assert.False(Resource("Plugins.FriendlyName." + SystemName));
            Assert.Null(await cache.GetAsync<string>(new CacheKey("PayPalFastlane.test.key"), (Func<string>)null));
        }
        finally
        {
            await host.PostAdminAsync("Admin/Plugin/Install", ("systemName", SystemName));
        }
        Assert.Equal("black", Setting("PayPalFastlaneCheckoutSettings.BrandColor"));
    }

    [Fact] // job 3: update gives settings added since earlier versions their defaults and deletes removed settings/resources
    public async Task Update_AddsNewSettingsAndDeletesRemovedOnes()
    {
        var settings = Get<IRepository<Setting>>();
        foreach (var name in new[] { "PayPalFastlaneCheckoutSettings.EnablePayPalButton", "PayPalFastlaneCheckoutSettings.ShippingOptionsCacheTime" })
            await settings.DeleteAsync(Settings.Single(s => s.Name == name && s.StoreId == 0));
        await settings.InsertAsync(new Setting { Name = "PayPalFastlaneCheckoutSettings.EnableReferrerHeader", Value = "True" });
        await Get<IRepository<LocaleStringResource>>().InsertAsync(new LocaleStringResource
        { LanguageId = 1, ResourceName = "Plugins.Misc.PayPalCheckoutSdk.Fields.EnableSepa", ResourceValue = "old" });
        await Get<ISettingService>().ClearCacheAsync();

        var page = await PageAfterAsync(await host.PostAdminAsync("Admin/Plugin/Update", ("systemName", SystemName), ("version", "1.1.0")));

        Assert.Contains("<td>1.1.0</td>", page);
        Assert.Equal("True", Setting("PayPalFastlaneCheckoutSettings.EnablePayPalButton"));
        Assert.Equal("15", Setting("PayPalFastlaneCheckoutSettings.ShippingOptionsCacheTime"));
        Assert.Null(Setting("PayPalFastlaneCheckoutSettings.EnableReferrerHeader"));
        Assert.False(Resource("Plugins.Misc.PayPalCheckoutSdk.Fields.EnableSepa"));
    }

    [Fact] // job 4: the settings page of the chosen store scope with override boxes, lists and licence status
    public async Task ConfigurePage_ShowsScopeOverridesListsAndLicence()
    {
        await UseStoreScopeAsync(1);
        var page = await host.Client.GetStringAsync(Configure);

        Assert.Contains("name=\"LogoText_OverrideForStore\"", page);
        Assert.Contains("name=\"DefaultCountry_OverrideForStore\"", page);
        foreach (var option in new[] { ">United States<", ">Germany<", ">Canada<", "value=\"plugin\"", "value=\"none\"", "value=\"pill\"" })
            Assert.Contains(option, page);
        Assert.Matches("<select[^>]*name=\"TransactModeId\"[^>]*><option[^>]*value=\"\\d+\">", page);
        Assert.Contains("Licence status: Unregistered", page);
        Assert.Contains("<p class=\"notification error\">The plug-in is not registered.", page);
    }

    [Fact] // job 5 (licence refusal): save normalises, keeps the old secret, saves per store scope and the cart boxes, refreshes the licence
    public async Task ConfigureSave_NormalisesAndSavesPerStoreScope()
    {
        await SaveSettingsAsync(s => s.ClientSecret = "old-secret");
        await UseStoreScopeAsync(0);
        var page = await SaveFormAsync(("Domain", " https://www.Shop.Example.com:443/checkout "), ("BrandColor", "not a colour!"),
            ("ShippingOptionsCacheTime", "100000"), ("ButtonColor", " SILVER "), ("PaymentMethodLogo", " PLUGIN "), ("ClientSecret", ""),
            ("SerialNumber", " SN-123 "), ("ShowDiscountBox", "false"), ("Enable", "true"));

        Assert.Contains("<p class=\"notification success\">The plugin settings have been saved.</p>", page);
        Assert.Equal("shop.example.com", Setting("PayPalFastlaneCheckoutSettings.Domain"));
        Assert.Equal("black", Setting("PayPalFastlaneCheckoutSettings.BrandColor"));
        Assert.Equal("1440", Setting("PayPalFastlaneCheckoutSettings.ShippingOptionsCacheTime"));
        Assert.Equal("silver", Setting("PayPalFastlaneCheckoutSettings.ButtonColor"));
        Assert.Equal("plugin", Setting("PayPalFastlaneCheckoutSettings.PaymentMethodLogo"));
        Assert.Equal("old-secret", Setting("PayPalFastlaneCheckoutSettings.ClientSecret"));
        Assert.Equal("True", Setting("PayPalFastlaneCheckoutSettings.Enable"));
        Assert.Equal("SN-123", Setting("PayPalFastlaneCheckoutSettings.SerialNumber"));
        Assert.Equal("False", Setting(nameof(ShoppingCartSettings) + ".ShowDiscountBox"));
        // the licence is asked again with the new serial number: the licence server refuses it
        Assert.Contains("Licence status: BadSerialNumber", page);
        Assert.Contains("was not confirmed by the licence server", page);
        // enabled, the page looks the payment method up by PluginLog.SystemName (""): it finds none and says it is not installed
        Assert.Contains("<p class=\"notification warning\">The payment method is not installed or not active. Activate it in <a href=\"/Admin/Plugin/List\">", page);

        // a value the model refuses: nothing is saved, and the page says why
        page = await SaveFormAsync(("ShippingOptionsCacheTime", "abc"), ("LogoText", "not saved"));
        Assert.Contains("<li>The value &#x27;abc&#x27; is not valid for Shipping options cache time (minutes).</li>", page);
        Assert.Equal("1440", Setting("PayPalFastlaneCheckoutSettings.ShippingOptionsCacheTime"));
        Assert.NotEqual("not saved", Setting("PayPalFastlaneCheckoutSettings.LogoText"));

        await UseStoreScopeAsync(1);
        await SaveFormAsync(("LogoText", "  Scoped logo  "), ("LogoText_OverrideForStore", "true"));
        Assert.Equal("Scoped logo", Setting("PayPalFastlaneCheckoutSettings.LogoText", 1));
        Assert.Equal("", Setting("PayPalFastlaneCheckoutSettings.LogoText"));
    }

    [Fact] // job 6: with debug on the plug-in writes its log; GetLogFile downloads it, clearlogfile empties it
    public async Task DebugLog_IsWrittenDownloadedAndCleared()
    {
        await SaveSettingsAsync(s => s.showDebugInfo = true);
        await host.Client.GetAsync("Admin/PayPalFastlaneCheckoutSettings/ExtendTrial"); // logs the licence request

        var download = await host.Client.GetAsync("Admin/PayPalFastlaneCheckoutSettings/GetLogFile");
        Assert.Equal("text/csv", download.Content.Headers.ContentType?.MediaType);
        Assert.Contains("api/licence/trial", await download.Content.ReadAsStringAsync());

        var form = await host.GetFormAsync(Configure);
        form.Add(new("clearlogfile", "clearlogfile"));
        Assert.Equal(HttpStatusCode.Redirect, (await host.PostFormAsync(Configure, form)).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await host.Client.GetAsync("Admin/PayPalFastlaneCheckoutSettings/GetLogFile")).StatusCode);
        await SaveSettingsAsync(s => s.showDebugInfo = false);
    }

    [Fact] // job 7 (licence refusal): extending the trial asks the licence server; its refusal is shown as errors
    public async Task ExtendTrial_ShowsTheLicenceServersRefusal()
    {
        var page = await PageAfterAsync(await host.Client.GetAsync("Admin/PayPalFastlaneCheckoutSettings/ExtendTrial"));
        Assert.Matches("<p class=\"notification error\">Licence request &#x27;trial&#x27; refused: (no serial number|serial number &#x27;SN-123&#x27; is not confirmed)\\.</p>", page);
        Assert.Contains("Trial period ends: \n", page.Replace("\r", ""));
    }

    [Fact] // job 8: the licence message joins the host's system warnings (its "name: " prefix is PluginLog.SystemName, "")
    public async Task SystemWarnings_ListTheLicenceMessage()
    {
        var page = await host.Client.GetStringAsync("Admin/Common/Warnings");
        Assert.Matches("<li class=\"CopyrightRemovalKey\">CopyrightRemovalKey: : The (plug-in is not registered|serial number of the plug-in was not confirmed)", page);
    }
}

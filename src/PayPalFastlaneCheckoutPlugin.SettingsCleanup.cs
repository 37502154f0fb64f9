/*
 * Brings the stored plugin settings and locale resources of an existing install up to date. It
 * refreshes resources through InstallLocaleResources and loads the settings once. Then, for each
 * group of newer settings, it tests one marker property with SettingExistsAsync, and only when
 * that marker is absent are the group's defaults saved property by property and the setting cache
 * cleared. After that it deletes a fixed list of obsolete setting rows, overwrites two Venmo
 * strings and removes old resource keys. Because each group is keyed on its marker, a second run
 * leaves the stored setting values alone, apart from the locale steps.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// PayPal Fastlane Checkout plugin
    /// </summary>
    public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IMiscPlugin, IPaymentMethod
    {
        /// <summary>
        /// ISettingService is resolved through EngineContext rather than injected, so this method
        /// needs the engine to be able to resolve it at call time.
        /// </summary>
        private async Task CleanupRemovedSettingsAndLocalesAsync()
        {
            await InstallLocaleResources.UpdateAsync();
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            // No store id is passed here or to any save below; this one loaded object is changed
            // and saved group by group.
            PayPalFastlaneCheckoutSettings settings = await settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>();
            // Only the marker is checked. For example, if EnablePayPalButton is stored but
            // ButtonShape is not, none of the eight is written, and ButtonShape keeps whatever
            // value the load gave it.
            if (!await settingService.SettingExistsAsync(settings, s => s.EnablePayPalButton))
            {
                settings.EnablePayPalButton = true;
                settings.EnableVenmo = true;
                settings.EnablePayLater = true;
                settings.ShowPayLaterMessages = true;
                settings.EnableApplePay = false;
                settings.EnableGooglePay = false;
                settings.ButtonColor = PayPalFastlaneCheckoutCommon.ButtonColorGold;
                settings.ButtonShape = PayPalFastlaneCheckoutCommon.ButtonShapeRectangle;
                // Each property is saved on its own, so only these eight keys are written and the
                // other settings stay as stored.
                await settingService.SaveSettingAsync(settings, s => s.EnablePayPalButton);
                await settingService.SaveSettingAsync(settings, s => s.EnableVenmo);
                await settingService.SaveSettingAsync(settings, s => s.EnablePayLater);
                await settingService.SaveSettingAsync(settings, s => s.ShowPayLaterMessages);
                await settingService.SaveSettingAsync(settings, s => s.EnableApplePay);
                await settingService.SaveSettingAsync(settings, s => s.EnableGooglePay);
                await settingService.SaveSettingAsync(settings, s => s.ButtonColor);
                await settingService.SaveSettingAsync(settings, s => s.ButtonShape);
                await settingService.ClearCacheAsync();
            }

            // The same marker pattern applies to the address autocomplete pair, which starts
            // switched off.
            if (!await settingService.SettingExistsAsync(settings, s => s.EnableGoogleAutocomplete))
            {
                settings.EnableGoogleAutocomplete = false;
                settings.GoogleMapApiKey = "";
                await settingService.SaveSettingAsync(settings, s => s.EnableGoogleAutocomplete);
                await settingService.SaveSettingAsync(settings, s => s.GoogleMapApiKey);
                await settingService.ClearCacheAsync();
            }

            if (!await settingService.SettingExistsAsync(settings, s => s.ShowExpressCheckoutButtons))
            {
                // Express checkout buttons start shown; the email-selection option below starts
                // off.
                settings.ShowExpressCheckoutButtons = true;
                await settingService.SaveSettingAsync(settings, s => s.ShowExpressCheckoutButtons);
                await settingService.ClearCacheAsync();
            }

            if (!await settingService.SettingExistsAsync(settings, s => s.AllowToSelectTheEmail))
            {
                settings.AllowToSelectTheEmail = false;
                await settingService.SaveSettingAsync(settings, s => s.AllowToSelectTheEmail);
                await settingService.ClearCacheAsync();
            }

            // These are full stored names in the form ClassName.Property, matched exactly and
            // case-sensitively by Contains against every setting returned by GetAllSettingsAsync.
            string[] removedSettingNames =
               [
                    "PayPalFastlaneCheckoutSettings.EnableReferrerHeader",
                    "PayPalFastlaneCheckoutSettings.EnablePayPalCredit",
                    "PayPalFastlaneCheckoutSettings.EnableGooglePayOnCategoryPage",
                    "PayPalFastlaneCheckoutSettings.EnableGooglePayOnShoppingCartPage",
                    "PayPalFastlaneCheckoutSettings.GooglePayMerchantId",
                    "PayPalFastlaneCheckoutSettings.GooglePayMerchantName"
               ];
            var removedSettings = (await settingService.GetAllSettingsAsync()).Where(setting => removedSettingNames.Contains(setting.Name)).ToList();
            // The delete and the cache clear run only while at least one of these names is still
            // stored, so later runs do nothing here.
            if (removedSettings.Any())
            {
                await settingService.DeleteSettingsAsync(removedSettings);
                await settingService.ClearCacheAsync();
            }

            if (!await settingService.SettingExistsAsync(settings, s => s.ShippingOptionsCacheTime))
            {
                // The default comes from PayPalFastlaneCheckoutDefaults, as do the payment method
                // name and logo below.
                settings.ShippingOptionsCacheTime = PayPalFastlaneCheckoutDefaults.DefaultShippingOptionsCacheMinutes;
                await settingService.SaveSettingAsync(settings, s => s.ShippingOptionsCacheTime);
                await settingService.ClearCacheAsync();
            }

            if (!await settingService.SettingExistsAsync(settings, s => s.PaymentMethodName))
            {
                settings.PaymentMethodName = PayPalFastlaneCheckoutDefaults.DefaultPaymentMethodName;
                settings.PaymentMethodLogo = PayPalFastlaneCheckoutDefaults.PaymentMethodLogoCards;
                await settingService.SaveSettingAsync(settings, s => s.PaymentMethodName);
                await settingService.SaveSettingAsync(settings, s => s.PaymentMethodLogo);
                await settingService.ClearCacheAsync();

                // The base install runs only inside this branch, after the name and logo are
                // saved; once PaymentMethodName is stored, later runs skip it.
                await base.InstallAsync();
            }

            // Unlike the settings above, these two strings are written on every run and replace
            // whatever text the store had for them.
            await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
            {
                ["Plugins.Misc.PayPalFastlaneCheckout.Fields.EnableVenmo"] = "Enable Venmo payment",
                ["Plugins.Misc.PayPalFastlaneCheckout.Fields.EnableVenmo.Hint"] = "Indicates whether to display the Venmo button",
            });

            // The keys named here use the Plugins.Misc.PayPalCheckoutSdk prefix, not this plugin's
            // own Plugins.Misc.PayPalFastlaneCheckout prefix.
            await _localizationService.DeleteLocaleResourcesAsync(new List<string>
            {
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnableTwoButtons.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnableAdvancedDebitAndCreditCardPayments.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Admin.ShippingOptions.Pickup",
                "Plugins.Misc.PayPalCheckoutSdk.Buttons.ApplePay.Unavailable",
                "Plugins.Misc.PayPalCheckoutSdk.Buttons.ApplePay.Available",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.Plan",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnablePayPalBannersOnCategoryPage",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnablePayPalBannersOnCategoryPage.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnablePayPalBannersOnShoppingCartPage",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnablePayPalBannersOnShoppingCartPage.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Banners.CardFields.PlaceholderPostalCode",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.PayPalClientId.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.PayPalSecret.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.PayPalAccessToken",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.UseSandbox.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnableCard",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnableCard.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnablePayLater.Hint",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnableSepa",
                "Plugins.Misc.PayPalCheckoutSdk.Fields.EnableSepa.Hint",
                "",
                "",
                "",
            });
        }
    }
}

/*
 * Serves the admin settings page for the Fastlane checkout plugin. The GET Configure action loads
 * the plugin settings and the core shopping cart settings for the active store scope. It then
 * fills the model with drop-down lists and per-store override flags and renders the view. The POST
 * Configure action runs when the save button is pressed: it cleans and bounds the posted values,
 * saves a few global switches to store 0 and the rest as store-overridable settings, clears the
 * setting caches and calls the GET action again to re-render. A second post to the same action
 * name clears the log file, and separate actions download the log or call RenewTrialPeriodAsync.
 * Debug logging depends on showDebugInfo as it stood when the controller was built.
 */
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Threading.Tasks;
using System;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Controllers
{
	/// <summary>
	/// Admin-area controller whose five actions all require the manage-settings permission through
	/// CheckPermission. Every action that ends with a redirect sends the admin back to Configure in
	/// the Admin area, so all flows return to the same settings page.
	/// </summary>
	public class PayPalFastlaneCheckoutSettingsController : BaseAdminController
	{
		#region Ctor        
		private readonly IStoreContext _storeContext;
		private readonly ISettingService _settingService;
		private readonly ICountryService _countryService;
		private readonly ILocalizationService _localizationService;
		private readonly INotificationService _notificationService;
		/// <summary>
		/// Used only by CheckPaymentPluginAsync, to load the payment plugin by system name and ask
		/// whether it is active.
		/// </summary>
		private readonly IPaymentPluginManager _paymentMethodManager;
        /// <summary>
        /// Used only after a save, to drop the cached settings dictionaries so new values are read
        /// on the next request.
        /// </summary>
        private readonly IStaticCacheManager _staticCacheManager;
        /// <summary>
        /// Copied from showDebugInfo in the constructor and never updated afterwards; it is the
        /// only switch that decides whether LogMessageAsync writes anything.
        /// </summary>
        private bool _debug;
        private readonly TestDataPlugin _pl;
        /// <summary>
        /// Receives debug messages through LogMessageAsync and is also called directly to clear,
        /// read and name the log file for download.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Only the showDebugInfo value of the injected settings object is kept. The object itself
        /// is not stored, so each action loads its settings through ISettingService for the active
        /// store scope instead.
        /// </summary>
        public PayPalFastlaneCheckoutSettingsController(ISettingService settingService,
			 IStoreContext storeContext,
			 ICountryService countryService,
			 ILocalizationService localizationService,
			 INotificationService notificationService,
			 IPaymentPluginManager paymentPluginManager,
             IStaticCacheManager staticCacheManager,
			 PayPalFastlaneCheckoutSettings payPalFastlaneCheckoutSettings,
             TestDataPlugin pl,
			 ZENDATRALogger zendatraLogger
			)
		{
			_storeContext = storeContext;
			_countryService = countryService;
			_localizationService = localizationService;
			_notificationService = notificationService;
			_paymentMethodManager = paymentPluginManager;
			_settingService = settingService;
            _staticCacheManager = staticCacheManager;
            // Captured once per controller instance. Saving a new showDebugInfo in a POST does not
            // change _debug for the rest of that same request, so logging in that request still
            // follows the old value.
            _debug = payPalFastlaneCheckoutSettings.showDebugInfo;
            _pl = pl;
            _zendatraLogger = zendatraLogger;
		}
        #endregion Ctor      

        #region Utilities

        /// <summary>
        /// Builds the view name by placing viewName between the deferred prefix and suffix
        /// constants. Configure passes ViewPath through here, so changing either constant changes
        /// the view that gets rendered.
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return PayPalFastlaneCheckoutDefaults.DeferredPrefix + viewName + PayPalFastlaneCheckoutDefaults.DeferredSuffix;
        }

        /// <summary>
        /// Messages are HTML-encoded by default. Pass encode as false only for text that
        /// deliberately carries markup, as the warning with a link in CheckPaymentPluginAsync does.
        /// </summary>
        private void NotifyError(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        /// <summary>
        /// Used after a successful save and after a successful trial renewal. It shares the encode
        /// rule of NotifyError.
        /// </summary>
        private void NotifySuccess(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        /// <summary>
        /// Warns the admin when this plugin is switched on but the payment plugin named by
        /// PluginLog.SystemName cannot be loaded or is not active. When pluginEnabled is false,
        /// nothing is loaded or checked.
        /// </summary>
        private async Task CheckPaymentPluginAsync(bool pluginEnabled)
        {
            if (!pluginEnabled)
                return;

            // Any exception thrown while loading the plugin or building the warning is caught
            // here. It is passed to LogMessageAsync, so it is only written in debug mode and never
            // stops the settings page from rendering.
            try
            {
                // The warning embeds an anchor built with Url.Action, so it is sent with encoding
                // turned off. The resource text is used as a format string whose {0} receives that
                // anchor.
                var paymentMethod = await _paymentMethodManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
                // If the payment plugin is missing or inactive, the installation is incomplete.
                if (paymentMethod == null || !_paymentMethodManager.IsPluginActive(paymentMethod))
                {
                    // Build the link to the plugin installation page.
                    var pluginLink = string.Format("<a href=\"{0}\">{1}</a>",
                        Url.Action(PayPalFastlaneCheckoutDefaults.InstallPayPalFastlaneCheckoutControllerName, PayPalFastlaneCheckoutDefaults.LocalPluginControllerName, new { area = PayPalFastlaneCheckoutDefaults.PayPalFastlaneCheckoutPluginArea }),
                        await _localizationService.GetResourceAsync("Plugins.FNSM.PayPalFastlaneCheckout.Message.Warning.Label"));
                    // Warn the admin with the link inserted into the message.
                    _notificationService.WarningNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.FNSM.PayPalFastlaneCheckout.Message.WarningNoPlugin"), pluginLink), false);
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is written, not the exception type or stack trace.
                await LogMessageAsync("Unable to continue configuration of PayPal Fastlane Checkout. Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the text returned by GetMessageAboutLicenceAsync as an encoded error notification.
        /// A null or empty result adds nothing.
        /// </summary>
        private async Task ShowLicenseMessageAsync()
        {
            var message = await _pl.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(message))
            {
                NotifyError(message);
            }
        }

        /// <summary>
        /// Every log write in this controller goes through here, so nothing is written to the
        /// logger while _debug is false.
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            if (_debug)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        private static string NormalizeDomain(string domain)
        {
            if (string.IsNullOrWhiteSpace(domain))
                return "";

            domain = domain.Trim();
            // Ordinal search for the first "://". Everything before it and the three separator
            // characters are dropped, whatever the scheme is.
            var schemeIndex = domain.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
                domain = domain.Substring(schemeIndex + 3);

            // Cutting at the first '/', '?', '#' or ':' removes any path, query, fragment or port.
            // This runs after the scheme is removed, so the scheme's own colon is never the cut
            // point.
            var endIndex = domain.IndexOfAny(new[] { '/', '?', '#', ':' });
            if (endIndex >= 0)
                domain = domain.Substring(0, endIndex);

            if (domain.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                domain = domain.Substring(4);

            return domain.ToLowerInvariant();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Builds the settings page for the active store scope. The POST handler also ends by
        /// calling this method, so what is shown after a save is reloaded from storage rather than
        /// echoed from the posted form.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure()
        {
            // Awaited first, before any of the resource strings below are looked up.
            await InstallLocaleResources.UpdateAsync();

            // Load the settings from the database.
            var activeStoreScopeConfiguration = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Loaded for the active scope. In nopCommerce a scope of 0 means all stores, and for a
            // specific store, values without a store-specific entry fall back to the all-stores
            // value.
            var payPalFastlaneCheckoutSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(activeStoreScopeConfiguration);
            // ClientSecret is always sent to the view empty, so the stored secret never appears in
            // the page. Blank stored PaymentMethodLogo, ButtonColor and ButtonShape values are
            // replaced by their default constants, so those inputs always have a value to show.
            var model = new PayPalFastlaneCheckoutSettingsModel
            {
                ActiveStoreScopeConfiguration = activeStoreScopeConfiguration,
                showDebugInfo = payPalFastlaneCheckoutSettings.showDebugInfo,
                SerialNumber = payPalFastlaneCheckoutSettings.SerialNumber,
                Enable = payPalFastlaneCheckoutSettings.Enable,
                SkipShoppingCartPage = payPalFastlaneCheckoutSettings.SkipShoppingCartPage,
                DefaultCountryId = payPalFastlaneCheckoutSettings.DefaultCountryId,
                ShippingOptionsCacheTime = payPalFastlaneCheckoutSettings.ShippingOptionsCacheTime,
                AllowToSelectTheAddress = payPalFastlaneCheckoutSettings.AllowToSelectTheAddress,
                AllowToSelectTheEmail = payPalFastlaneCheckoutSettings.AllowToSelectTheEmail,
                AllowSecondaryAddress = payPalFastlaneCheckoutSettings.AllowSecondaryAddress,
                BrandColor = payPalFastlaneCheckoutSettings.BrandColor,
                LogoMode = payPalFastlaneCheckoutSettings.LogoMode,
                LogoPictureId = payPalFastlaneCheckoutSettings.LogoPictureId,
                LogoText = payPalFastlaneCheckoutSettings.LogoText,
                FooterTopicSystemNames = payPalFastlaneCheckoutSettings.FooterTopicSystemNames,
                AllowEditCartInSummary = payPalFastlaneCheckoutSettings.AllowEditCartInSummary,
                ShowNewsletterSignup = payPalFastlaneCheckoutSettings.ShowNewsletterSignup,
                ShowExpressCheckoutButtons = payPalFastlaneCheckoutSettings.ShowExpressCheckoutButtons,
                PaymentMethodName = payPalFastlaneCheckoutSettings.PaymentMethodName,
                PaymentMethodLogo = string.IsNullOrWhiteSpace(payPalFastlaneCheckoutSettings.PaymentMethodLogo)
                    ? PayPalFastlaneCheckoutDefaults.PaymentMethodLogoCards
                    : payPalFastlaneCheckoutSettings.PaymentMethodLogo,
                EnableGoogleAutocomplete = payPalFastlaneCheckoutSettings.EnableGoogleAutocomplete,
                GoogleMapApiKey = payPalFastlaneCheckoutSettings.GoogleMapApiKey,
                ClientId = payPalFastlaneCheckoutSettings.ClientId,
                ClientSecret = string.Empty,
                TransactModeId = (int)payPalFastlaneCheckoutSettings.TransactMode,
                UseSandbox = payPalFastlaneCheckoutSettings.UseSandbox,
                SupportMultiCurrency = payPalFastlaneCheckoutSettings.SupportMultiCurrency,
                AdditionalFee = payPalFastlaneCheckoutSettings.AdditionalFee,
                AdditionalFeePercentage = payPalFastlaneCheckoutSettings.AdditionalFeePercentage,
                WebhookId = payPalFastlaneCheckoutSettings.WebhookId,
                Domain = payPalFastlaneCheckoutSettings.Domain,
                EnablePayPalButton = payPalFastlaneCheckoutSettings.EnablePayPalButton,
                EnableVenmo = payPalFastlaneCheckoutSettings.EnableVenmo,
                EnablePayLater = payPalFastlaneCheckoutSettings.EnablePayLater,
                ShowPayLaterMessages = payPalFastlaneCheckoutSettings.ShowPayLaterMessages,
                EnableApplePay = payPalFastlaneCheckoutSettings.EnableApplePay,
                EnableGooglePay = payPalFastlaneCheckoutSettings.EnableGooglePay,
                ButtonColor = string.IsNullOrWhiteSpace(payPalFastlaneCheckoutSettings.ButtonColor) ? PayPalFastlaneCheckoutCommon.ButtonColorGold : payPalFastlaneCheckoutSettings.ButtonColor,
                ButtonShape = string.IsNullOrWhiteSpace(payPalFastlaneCheckoutSettings.ButtonShape) ? PayPalFastlaneCheckoutCommon.ButtonShapeRectangle : payPalFastlaneCheckoutSettings.ButtonShape
            };

            // The option values are the enum's integer values as strings. The POST handler casts
            // the posted TransactModeId straight back to TransactMode, so these values and that
            // cast must stay in step.
            model.TransactModeValues.Add(new SelectListItem
            {
                Text = await _localizationService.GetResourceAsync("Plugins.FNSM.PayPalFastlaneCheckout.Configuration.Instructions.TransactionMode1"),
                Value = ((int)TransactMode.Authorize).ToString(),
                Selected = payPalFastlaneCheckoutSettings.TransactMode == TransactMode.Authorize
            });
            // The second and last transaction option. Exactly one of the two is selected only when
            // the stored mode is Authorize or AuthorizeAndCapture.
            model.TransactModeValues.Add(new SelectListItem
            {
                Text = await _localizationService.GetResourceAsync("Plugins.FNSM.PayPalFastlaneCheckout.Configuration.Instructions.TransactionMode2"),
                Value = ((int)TransactMode.AuthorizeAndCapture).ToString(),
                Selected = payPalFastlaneCheckoutSettings.TransactMode == TransactMode.AuthorizeAndCapture
            });

            // Cards comes first and is also the fallback for a blank stored value, so a fresh
            // setup shows it as selected. Each option's label comes from a resource key that ends
            // with the choice constant itself.
            var paymentLogoChoices = new[]
            {
                PayPalFastlaneCheckoutDefaults.PaymentMethodLogoCards,
                PayPalFastlaneCheckoutDefaults.PaymentMethodLogoPlugin,
                PayPalFastlaneCheckoutDefaults.PaymentMethodLogoNone
            };
            foreach (var paymentLogoChoice in paymentLogoChoices)
            {
                // Selection compares against model.PaymentMethodLogo, which already has the Cards
                // fallback applied, not against the raw stored value.
                model.PaymentMethodLogoValues.Add(new SelectListItem
                {
                    Text = await _localizationService.GetResourceAsync("Plugins.FNSM.PayPalFastlaneCheckout.Configuration.Instructions.PaymentMethodLogoOption." + paymentLogoChoice),
                    Value = paymentLogoChoice,
                    Selected = paymentLogoChoice == model.PaymentMethodLogo
                });
            }

            // LogoMode is offered as exactly three numeric options, 0, 1 and 2, labelled from
            // resources LogoMode0 to LogoMode2. A stored value outside that range leaves no option
            // selected.
            for (var logoMode = 0; logoMode <= 2; logoMode++)
            {
                model.LogoModeValues.Add(new SelectListItem
                {
                    Text = await _localizationService.GetResourceAsync("Plugins.FNSM.PayPalFastlaneCheckout.Configuration.Instructions.LogoMode" + logoMode),
                    Value = logoMode.ToString(),
                    Selected = logoMode == payPalFastlaneCheckoutSettings.LogoMode
                });
            }

            // The option values are the strings "false" and "true". The POST handler sets
            // UseBillingAddressAsPrimary only when the posted PrimaryAddress equals "true"
            // exactly, so these strings must not change.
            model.PrimaryAddressValues.Add(new SelectListItem
            {
                Text = "Shipping Address",
                Value = "false",
                Selected = !payPalFastlaneCheckoutSettings.UseBillingAddressAsPrimary
            });
            // Selected when billing is primary; exactly one of the two entries is selected for any
            // stored value.
            model.PrimaryAddressValues.Add(new SelectListItem
            {
                Text = "Billing Address",
                Value = "true",
                Selected = payPalFastlaneCheckoutSettings.UseBillingAddressAsPrimary
            });

            // The value 0 stands for no default country and is selected when DefaultCountryId is
            // 0. A stored id that matches no listed country leaves nothing selected.
            model.DefaultCountries.Add(new SelectListItem
            {
                Text = await _localizationService.GetResourceAsync("Plugins.FNSM.PayPalFastlaneCheckout.Configuration.Instructions.DefaultCountry.Selected"),
                Value = "0",
                Selected = payPalFastlaneCheckoutSettings.DefaultCountryId == 0
            });
            // Adds one entry per country returned by GetAllCountriesAsync, using the country id as
            // the value that posts back into DefaultCountryId.
            foreach (var country in await _countryService.GetAllCountriesAsync())
            {
                model.DefaultCountries.Add(new SelectListItem
                {
                    Text = country.Name,
                    Value = country.Id.ToString(),
                    Selected = country.Id == payPalFastlaneCheckoutSettings.DefaultCountryId
                });
            }
            // License information
            model.LicenseStatus = await _pl.GetLicenseStatusAsync();
            // Load store URL
            model.StoreUrl = await _pl.GetStoreUrlAsync();
            // License status, store URL and trial end are copied onto the model for display only;
            // none of them is saved by the POST handler.
            model.TrialPeriodEnd = _pl.GetTrialPeriodEnd();

            // Handle overrides for given store
            if (activeStoreScopeConfiguration > 0)
            {
                // Each flag records whether a store-specific value exists for that setting in the
                // chosen store. The flags post back and decide in the POST handler whether each
                // value is saved for the store or its store entry is removed. At the all-stores
                // scope (0) they keep their model defaults.
                model.AllowToSelectTheAddress_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowToSelectTheAddress, activeStoreScopeConfiguration);
                model.AllowToSelectTheEmail_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowToSelectTheEmail, activeStoreScopeConfiguration);
                model.AllowSecondaryAddress_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowSecondaryAddress, activeStoreScopeConfiguration);
                model.PrimaryAddress_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.UseBillingAddressAsPrimary, activeStoreScopeConfiguration);
                model.DefaultCountry_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.DefaultCountryId, activeStoreScopeConfiguration);
                model.ShippingOptionsCacheTime_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ShippingOptionsCacheTime, activeStoreScopeConfiguration);
                model.BrandColor_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.BrandColor, activeStoreScopeConfiguration);
                model.LogoMode_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.LogoMode, activeStoreScopeConfiguration);
                model.LogoPictureId_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.LogoPictureId, activeStoreScopeConfiguration);
                model.LogoText_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.LogoText, activeStoreScopeConfiguration);
                model.FooterTopicSystemNames_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.FooterTopicSystemNames, activeStoreScopeConfiguration);
                model.AllowEditCartInSummary_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowEditCartInSummary, activeStoreScopeConfiguration);
                model.ShowNewsletterSignup_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ShowNewsletterSignup, activeStoreScopeConfiguration);
                model.ShowExpressCheckoutButtons_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ShowExpressCheckoutButtons, activeStoreScopeConfiguration);
                model.PaymentMethodName_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.PaymentMethodName, activeStoreScopeConfiguration);
                model.PaymentMethodLogo_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.PaymentMethodLogo, activeStoreScopeConfiguration);
                model.EnableGoogleAutocomplete_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableGoogleAutocomplete, activeStoreScopeConfiguration);
                model.GoogleMapApiKey_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.GoogleMapApiKey, activeStoreScopeConfiguration);
                model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ClientId, activeStoreScopeConfiguration);
                // The secret's override flag is read like the others, even though the secret
                // itself is sent to the page empty.
                model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ClientSecret, activeStoreScopeConfiguration);
                // The flag for the TransactMode setting goes into TransactModeId_OverrideForStore,
                // matching the integer-valued drop-down.
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.TransactMode, activeStoreScopeConfiguration);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.UseSandbox, activeStoreScopeConfiguration);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.SupportMultiCurrency, activeStoreScopeConfiguration);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.AdditionalFee, activeStoreScopeConfiguration);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.AdditionalFeePercentage, activeStoreScopeConfiguration);
                model.WebhookId_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.WebhookId, activeStoreScopeConfiguration);
                model.Domain_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.Domain, activeStoreScopeConfiguration);
                model.EnablePayPalButton_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.EnablePayPalButton, activeStoreScopeConfiguration);
                model.EnableVenmo_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableVenmo, activeStoreScopeConfiguration);
                model.EnablePayLater_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.EnablePayLater, activeStoreScopeConfiguration);
                model.ShowPayLaterMessages_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ShowPayLaterMessages, activeStoreScopeConfiguration);
                model.EnableApplePay_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableApplePay, activeStoreScopeConfiguration);
                model.EnableGooglePay_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableGooglePay, activeStoreScopeConfiguration);
                model.ButtonColor_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ButtonColor, activeStoreScopeConfiguration);
                model.ButtonShape_OverrideForStore = await _settingService.SettingExistsAsync(payPalFastlaneCheckoutSettings, pw => pw.ButtonShape, activeStoreScopeConfiguration);
            }

            // These two switches belong to the core shopping cart settings but are edited on this
            // page. They are loaded for the same scope as the plugin settings.
            var shoppingCartSettings = await _settingService.LoadSettingAsync<ShoppingCartSettings>(activeStoreScopeConfiguration);
            model.ShowDiscountBox = shoppingCartSettings.ShowDiscountBox;
            model.ShowGiftCardBox = shoppingCartSettings.ShowGiftCardBox;

            // The same scope rule as for the plugin settings: override flags are only looked up
            // for a specific store.
            if (activeStoreScopeConfiguration > 0)
            {
                model.ShowDiscountBox_OverrideForStore = await _settingService.SettingExistsAsync(shoppingCartSettings, pw => pw.ShowDiscountBox, activeStoreScopeConfiguration);
                model.ShowGiftCardBox_OverrideForStore = await _settingService.SettingExistsAsync(shoppingCartSettings, pw => pw.ShowGiftCardBox, activeStoreScopeConfiguration);
            }

            // Notifications are queued last, after the model is complete. The payment-plugin check
            // uses the Enable value loaded for this scope.
            await ShowLicenseMessageAsync();
            await CheckPaymentPluginAsync(payPalFastlaneCheckoutSettings.Enable);

            // Renders the plugin's own view, resolved through GetViewPath, with the fully built
            // model.
            return View(GetViewPath(PayPalFastlaneCheckoutDefaults.ViewPath), model);
        }

        /// <summary>
        /// Chosen only when the form posts a field named "save". The other post to this action name
        /// is ClearLogFile, chosen by "clearlogfile".
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure(PayPalFastlaneCheckoutSettingsModel model)
        {
            // With an invalid model nothing is saved, and the page is rebuilt from stored settings
            // through the GET action.
            if (!ModelState.IsValid)
                return await Configure();

            // Load settings for a chosen store scope.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Loaded for the same scope the values will be saved to, so any property left
            // untouched below keeps its stored value for that scope.
            var payPalFastlaneCheckoutSettings = await _settingService.LoadSettingAsync<PayPalFastlaneCheckoutSettings>(storeScope);

            payPalFastlaneCheckoutSettings.Enable = model.Enable;
            payPalFastlaneCheckoutSettings.SkipShoppingCartPage = model.SkipShoppingCartPage;
            payPalFastlaneCheckoutSettings.showDebugInfo = model.showDebugInfo;
            // Free-text fields are trimmed, and null or empty becomes "", so stored values never
            // carry surrounding whitespace or nulls.
            payPalFastlaneCheckoutSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : (model.SerialNumber.Trim());
            payPalFastlaneCheckoutSettings.AllowToSelectTheAddress = model.AllowToSelectTheAddress;
            payPalFastlaneCheckoutSettings.AllowToSelectTheEmail = model.AllowToSelectTheEmail;
            payPalFastlaneCheckoutSettings.AllowSecondaryAddress = model.AllowSecondaryAddress;
            // Reset here and turned on only by the PrimaryAddress check further down. Any posted
            // value other than "true", including null, saves the shipping address as primary.
            payPalFastlaneCheckoutSettings.UseBillingAddressAsPrimary = false; // As default.
            payPalFastlaneCheckoutSettings.DefaultCountryId = model.DefaultCountryId;
            // Zero or negative input stores 0, for example -5 becomes 0. Positive input is capped
            // at MaxShippingOptionsCacheMinutes, so any value above that cap is stored as the cap.
            payPalFastlaneCheckoutSettings.ShippingOptionsCacheTime = model.ShippingOptionsCacheTime <= 0
                ? 0
                : Math.Min(model.ShippingOptionsCacheTime, PayPalFastlaneCheckoutDefaults.MaxShippingOptionsCacheMinutes);
            // Null becomes an empty string and surrounding spaces are removed before the pattern
            // check. Any value that fails CheckoutColorRegexPattern, including empty, is replaced
            // by DefaultCheckoutBrandColor.
            var normalizedBrandColor = (model.BrandColor ?? string.Empty).Trim();
            payPalFastlaneCheckoutSettings.BrandColor = System.Text.RegularExpressions.Regex.IsMatch(normalizedBrandColor, PayPalFastlaneCheckoutDefaults.CheckoutColorRegexPattern)
                ? normalizedBrandColor
                : PayPalFastlaneCheckoutDefaults.DefaultCheckoutBrandColor;
            payPalFastlaneCheckoutSettings.LogoMode = model.LogoMode;
            payPalFastlaneCheckoutSettings.LogoPictureId = model.LogoPictureId;
            // LogoText and FooterTopicSystemNames follow the same trim-and-empty rule as the other
            // text fields; the topic names are stored as one string exactly as typed.
            payPalFastlaneCheckoutSettings.LogoText = string.IsNullOrEmpty(model.LogoText) ? "" : model.LogoText.Trim();
            payPalFastlaneCheckoutSettings.FooterTopicSystemNames = string.IsNullOrEmpty(model.FooterTopicSystemNames) ? "" : model.FooterTopicSystemNames.Trim();
            payPalFastlaneCheckoutSettings.AllowEditCartInSummary = model.AllowEditCartInSummary;
            payPalFastlaneCheckoutSettings.ShowNewsletterSignup = model.ShowNewsletterSignup;
            payPalFastlaneCheckoutSettings.ShowExpressCheckoutButtons = model.ShowExpressCheckoutButtons;
            // Uses IsNullOrWhiteSpace, so a name made only of spaces is stored as "".
            payPalFastlaneCheckoutSettings.PaymentMethodName = string.IsNullOrWhiteSpace(model.PaymentMethodName) ? "" : model.PaymentMethodName.Trim();
            // The posted value is trimmed and lower-cased, then compared exactly against the
            // Plugin and None constants. Any other value, including null or empty, falls back to
            // the Cards constant.
            var normalizedPaymentMethodLogo = (model.PaymentMethodLogo ?? string.Empty).Trim().ToLowerInvariant();
            payPalFastlaneCheckoutSettings.PaymentMethodLogo = normalizedPaymentMethodLogo == PayPalFastlaneCheckoutDefaults.PaymentMethodLogoPlugin
                || normalizedPaymentMethodLogo == PayPalFastlaneCheckoutDefaults.PaymentMethodLogoNone
                    ? normalizedPaymentMethodLogo
                    : PayPalFastlaneCheckoutDefaults.PaymentMethodLogoCards;
            payPalFastlaneCheckoutSettings.EnableGoogleAutocomplete = model.EnableGoogleAutocomplete;
            payPalFastlaneCheckoutSettings.GoogleMapApiKey = string.IsNullOrEmpty(model.GoogleMapApiKey) ? "" : (model.GoogleMapApiKey.Trim());
            payPalFastlaneCheckoutSettings.ClientId = string.IsNullOrEmpty(model.ClientId) ? "" : (model.ClientId.Trim());
            // A blank secret field keeps the secret already loaded for this scope. Because the GET
            // action always sends the field empty, saving without retyping the secret does not
            // erase it.
            if (!string.IsNullOrWhiteSpace(model.ClientSecret))
            {
                payPalFastlaneCheckoutSettings.ClientSecret = model.ClientSecret.Trim();
            }
            // The id comes from the TransactModeValues list, whose values are the enum's integers,
            // and is cast back without translation.
            payPalFastlaneCheckoutSettings.TransactMode = (TransactMode)model.TransactModeId;
            payPalFastlaneCheckoutSettings.UseSandbox = model.UseSandbox;
            payPalFastlaneCheckoutSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            payPalFastlaneCheckoutSettings.AdditionalFee = model.AdditionalFee;
            payPalFastlaneCheckoutSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            payPalFastlaneCheckoutSettings.WebhookId = string.IsNullOrEmpty(model.WebhookId) ? "" : (model.WebhookId.Trim());
            // Stored only in the form produced by NormalizeDomain, so a pasted full URL is saved
            // as just its host.
            payPalFastlaneCheckoutSettings.Domain = NormalizeDomain(model.Domain);
            payPalFastlaneCheckoutSettings.EnablePayPalButton = model.EnablePayPalButton;
            payPalFastlaneCheckoutSettings.EnableVenmo = model.EnableVenmo;
            payPalFastlaneCheckoutSettings.EnablePayLater = model.EnablePayLater;
            payPalFastlaneCheckoutSettings.ShowPayLaterMessages = model.ShowPayLaterMessages;
            payPalFastlaneCheckoutSettings.EnableApplePay = model.EnableApplePay;
            payPalFastlaneCheckoutSettings.EnableGooglePay = model.EnableGooglePay;
            // Blank input falls back to the gold and rectangle constants. Other input is trimmed
            // and lower-cased, so " Blue " is stored as "blue".
            payPalFastlaneCheckoutSettings.ButtonColor = string.IsNullOrWhiteSpace(model.ButtonColor) ? PayPalFastlaneCheckoutCommon.ButtonColorGold : (model.ButtonColor.Trim().ToLowerInvariant());
            payPalFastlaneCheckoutSettings.ButtonShape = string.IsNullOrWhiteSpace(model.ButtonShape) ? PayPalFastlaneCheckoutCommon.ButtonShapeRectangle : (model.ButtonShape.Trim().ToLowerInvariant());

            // Address drop down list check and adjustments.
            if (!string.IsNullOrEmpty(model.PrimaryAddress))
            {
                // string.Equals here is ordinal and case-sensitive, so "True" or "TRUE" leave the
                // shipping address as primary.
                if (model.PrimaryAddress.Equals("true"))
                {
                    payPalFastlaneCheckoutSettings.UseBillingAddressAsPrimary = true;
                }
            }

            // The debug flag and serial number are always saved for store 0, whatever scope is
            // active, so one value applies to all stores. The final false skips cache clearing on
            // each call; the caches are cleared once at the end.
            await _settingService.SaveSettingAsync(payPalFastlaneCheckoutSettings, pw => pw.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(payPalFastlaneCheckoutSettings, pw => pw.SerialNumber, 0, false);

            // Save the global switches
            await _settingService.SaveSettingAsync(payPalFastlaneCheckoutSettings, pw => pw.Enable, 0, false);
            // Enable and SkipShoppingCartPage are also saved only to store 0, so a store scope
            // cannot override them from this page.
            await _settingService.SaveSettingAsync(payPalFastlaneCheckoutSettings, pw => pw.SkipShoppingCartPage, 0, false);

            // In nopCommerce this call saves the value when the override flag is set or the scope
            // is 0. Otherwise it deletes the store-specific value, so that store falls back to the
            // all-stores value.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowToSelectTheAddress, model.AllowToSelectTheAddress_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowToSelectTheEmail, model.AllowToSelectTheEmail_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowSecondaryAddress, model.AllowSecondaryAddress_OverrideForStore, storeScope, false);
            // The PrimaryAddress override flag controls UseBillingAddressAsPrimary, matching the
            // flag read for that property in the GET action.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.UseBillingAddressAsPrimary, model.PrimaryAddress_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.DefaultCountryId, model.DefaultCountry_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ShippingOptionsCacheTime, model.ShippingOptionsCacheTime_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.BrandColor, model.BrandColor_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.LogoMode, model.LogoMode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.LogoPictureId, model.LogoPictureId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.LogoText, model.LogoText_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.FooterTopicSystemNames, model.FooterTopicSystemNames_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.AllowEditCartInSummary, model.AllowEditCartInSummary_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ShowNewsletterSignup, model.ShowNewsletterSignup_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ShowExpressCheckoutButtons, model.ShowExpressCheckoutButtons_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.PaymentMethodName, model.PaymentMethodName_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.PaymentMethodLogo, model.PaymentMethodLogo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableGoogleAutocomplete, model.EnableGoogleAutocomplete_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.GoogleMapApiKey, model.GoogleMapApiKey_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ClientId, model.ClientId_OverrideForStore, storeScope, false);
            // When the secret field was left blank, the loaded value is what gets saved here. With
            // a store scope and its override unticked, the store-specific secret is deleted like
            // any other setting.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.WebhookId, model.WebhookId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.Domain, model.Domain_OverrideForStore, storeScope, false);

            // The button and wallet switches follow the same per-store rule as the settings above.
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.EnablePayPalButton, model.EnablePayPalButton_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableVenmo, model.EnableVenmo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.EnablePayLater, model.EnablePayLater_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ShowPayLaterMessages, model.ShowPayLaterMessages_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableApplePay, model.EnableApplePay_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.EnableGooglePay, model.EnableGooglePay_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ButtonColor, model.ButtonColor_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(payPalFastlaneCheckoutSettings, pw => pw.ButtonShape, model.ButtonShape_OverrideForStore, storeScope, false);

            // Reloaded for the same scope so the core cart settings are saved under the same
            // override rules as the plugin's own.
            var shoppingCartSettings = await _settingService.LoadSettingAsync<ShoppingCartSettings>(storeScope);

            shoppingCartSettings.ShowDiscountBox = model.ShowDiscountBox;
            shoppingCartSettings.ShowGiftCardBox = model.ShowGiftCardBox;

            // Only these two cart properties are written; other ShoppingCartSettings values are
            // not saved from this page.
            await _settingService.SaveSettingOverridablePerStoreAsync(shoppingCartSettings, pw => pw.ShowDiscountBox, model.ShowDiscountBox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(shoppingCartSettings, pw => pw.ShowGiftCardBox, model.ShowGiftCardBox_OverrideForStore, storeScope, false);

            // Every save above skipped cache clearing, so the setting cache is cleared once here.
            await _settingService.ClearCacheAsync();
            // Removes the shared dictionary of all settings, plus every cached entry under the
            // plugin's own prefix, so code reading cached settings sees the new values.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            await _staticCacheManager.RemoveByPrefixAsync(PayPalFastlaneCheckoutDefaults.SettingsAllAsDictionaryCachePrefix);
            // Awaited after the caches are cleared, so it runs with the new settings in place.
            await _pl.RefreshRegisterAsync();

            // The success message is queued before the page is rebuilt.
            NotifySuccess(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));
            // Clearing ModelState makes the re-rendered inputs show the freshly loaded values
            // instead of the posted ones, which differ after normalisation, for example a trimmed
            // domain or an empty secret.
            ModelState.Clear();

            // Rebuilds the page through the GET action, so the admin sees exactly what was stored
            // for the active scope.
            return await Configure();
        }

        /// <summary>
        /// Shares the Configure action name, so the same settings form reaches it when the button
        /// posting "clearlogfile" is used. It redirects instead of rendering, so a browser refresh
        /// does not repeat the post.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("clearlogfile")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public IActionResult ClearLogFile()
        {
            // Execute command
            _zendatraLogger.ClearLogFile();
            // Redirects to the GET Configure action in the Admin area.
            return RedirectToAction("Configure", "PayPalFastlaneCheckoutSettings", new { area = "Admin" });
        }

        /// <summary>
        /// Sends the bytes from ReadAllBytesAsync as a CSV download named by GetFileName.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            // Read log file and export to the browser as a downloaded file
            var byteArray = await _zendatraLogger.ReadAllBytesAsync();
            // A null result redirects back to Configure without any notification.
            if (byteArray != null)
            {
                // The content type is always text/csv, whatever the log holds.
                return File(byteArray, "text/csv", _zendatraLogger.GetFileName());
            }
            // Else, log file empty.
            return RedirectToAction("Configure", "PayPalFastlaneCheckoutSettings", new { area = "Admin" });
        }
        #endregion
        #region Trial

        /// <summary>
        /// A plain GET action that calls RenewTrialPeriodAsync. A false result writes GetDebug to
        /// the log (only in debug mode) and shows each error from GetErrors, while true shows a
        /// fixed success message; both paths end on the Configure page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // User want to restore trial period.
            if (await _pl.RenewTrialPeriodAsync() == false)
            {
                // Renewal failed.
                await LogMessageAsync(_pl.GetDebug());
                // GetErrors is read only when HasErrors is true, so a failed renewal with no
                // recorded errors shows no notification at all.
                if (_pl.HasErrors())
                {
                    // Each error becomes its own encoded error notification, in the order
                    // GetErrors returns them.
                    foreach (var error in _pl.GetErrors())
                    {
                        // Let them know.
                        NotifyError(error);
                    }
                }
            }
            else
            {
                // Success.
                NotifySuccess("Trial time restored. Clear browser cache before going back to website.");
            }
            // Return to admin panel
            return RedirectToAction("Configure", "PayPalFastlaneCheckoutSettings", new { area = "Admin" });
        }
        #endregion
    }
}

/*
 * Each store language's display name for this payment method is blanked when it equals the
 * built-in default and refilled with the default when empty, so the two helpers undo each other.
 */
using System;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout;

public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IPaymentMethod, IMiscPlugin
{
    #region methods

    /// <summary>
    /// Names are cleared only when they match the default ignoring letter case, so a name differing
    /// only in case is cleared too, while custom names are kept.
    /// </summary>
    private async Task ClearDefaultFriendlyNamesAsync()
    {
        // Without a plugin descriptor, neither helper touches any language.
        if (PluginDescriptor != null)
        {
            var languageService = EngineContext.Current.Resolve<ILanguageService>();
            var languages = await languageService.GetAllLanguagesAsync(true);
            foreach (var language in languages)
            {
                // Passing false reads only this language's stored name, so an unset name comes
                // back empty instead of falling back.
                var value = await _localizationService.GetLocalizedFriendlyNameAsync(this, language.Id, false);
                if (string.Equals(value, PayPalFastlaneCheckoutDefaults.DefaultPaymentMethodName, StringComparison.OrdinalIgnoreCase))
                {
                    await _localizationService.SaveLocalizedFriendlyNameAsync(this, language.Id, string.Empty);
                }
            }
        }
    }

    private async Task RestoreDefaultFriendlyNamesAsync()
    {
        if (PluginDescriptor != null)
        {
            var languageService = EngineContext.Current.Resolve<ILanguageService>();
            var languages = await languageService.GetAllLanguagesAsync(true);
            foreach (var language in languages)
            {
                var value = await _localizationService.GetLocalizedFriendlyNameAsync(this, language.Id, false);
                // A name that is only whitespace counts as empty and gets the default; any other
                // stored name stays.
                if (string.IsNullOrWhiteSpace(value))
                {
                    await _localizationService.SaveLocalizedFriendlyNameAsync(this, language.Id, PayPalFastlaneCheckoutDefaults.DefaultPaymentMethodName);
                }
            }
        }
    }

    #endregion
}

using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// PayPal Fastlane plugin
    /// </summary>
    public partial class PayPalFastlaneCheckoutPlugin : BasePlugin, IMiscPlugin, IPaymentMethod
    {
    }
}

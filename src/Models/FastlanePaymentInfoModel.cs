using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models
{
    /// <summary>
    /// Payment info of the PayPal Fastlane payment method
    /// </summary>
    public record FastlanePaymentInfoModel : BaseNopModel
    {
        public string FundingSource { get; set; }
    }
}

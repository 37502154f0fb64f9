using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models
{
    /// <summary>
    /// A payment method offered on the checkout page
    /// </summary>
    public record FastlanePaymentMethodModel : BaseNopModel
    {
        public string PaymentMethodSystemName { get; set; }

        // PayPal funding source of a PayPal button entry, else empty
        public string FundingSource { get; set; }

        // {systemName}|{fundingSource} (PaymentMethodValueHelper.Join)
        public string Value { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public IList<string> LogoUrls { get; set; } = new List<string>();

        public string Fee { get; set; }

        public bool Selected { get; set; }
    }
}

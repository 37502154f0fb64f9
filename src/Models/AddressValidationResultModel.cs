using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Models
{
    /// <summary>
    /// Result of an address check
    /// </summary>
    public record AddressValidationResultModel : BaseNopModel
    {
        // "primary" or "secondary"
        public string AddressType { get; set; }

        public int AddressId { get; set; }

        public bool IsValid { get; set; }

        public IList<string> Errors { get; set; } = new List<string>();
    }
}

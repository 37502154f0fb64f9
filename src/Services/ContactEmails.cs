using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services
{
    /// <summary>
    /// Contact emails
    /// </summary>
    public record ContactEmails
    {
        /// <summary>
        /// Gets the preferred.
        /// </summary>
        /// <value>
        /// The preferred.
        /// </value>        
        public string Preferred { get; init; }

        /// <summary>
        /// Gets all.
        /// </summary>
        /// <value>
        /// All.
        /// </value>
        public IList<string> All { get; init; } = new List<string>();
    }
}

/*
 * Adds a warning to the admin system-warning list whenever the plugin returns a licence message,
 * and adds nothing when the message is null or empty.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout
{
    /// <summary>
    /// Represents a system warning created event consumer
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        #region Fields

        private readonly TestDataPlugin _plugin;

        #endregion

        #region Ctor

        public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
        {
            _plugin = plugin;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Handle event
        /// </summary>
        /// <param name="eventMessage">Event message</param>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            // The licence message decides whether any warning is added.
            var messageAboutLicence = await _plugin.GetMessageAboutLicenceAsync();
            if (string.IsNullOrEmpty(messageAboutLicence))
                return;

            // The text starts with the plugin's system name so admins can tell where it comes
            // from. DontEncode is set, so markup in the message is shown as is.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName + ": " + messageAboutLicence,
                DontEncode = true
            });
        }

        #endregion
    }
}

using System.Threading.Tasks;
using Nop.Core.Domain.Customers;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services
{
    public interface IContactEmailService
    {
        /// <param name="customer">Current customer.</param>
        /// <param name="checkoutEmail">Checkout email address (if provided).</param>
        Task<ContactEmails> GetContactEmailsAsync(Customer customer, string checkoutEmail);
    }
}

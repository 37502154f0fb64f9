using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Customers;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Services
{
    /// <summary>
    /// Collects a shopper's candidate contact emails from their data already
    /// stored in nopCommerce (orders + addresses), preferring the most
    /// recently used one
    /// </summary>
    public class ContactEmailService : IContactEmailService
    {
        #region Fields

        private readonly ICustomerService _customerService;
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<Address> _addressRepository;

        #endregion

        #region Ctor

        public ContactEmailService(IRepository<Order> orderRepository,
            IRepository<Address> addressRepository, ICustomerService customerService)
        {
            _orderRepository = orderRepository;
            _addressRepository = addressRepository;
            _customerService = customerService;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Emails from the billing and shipping addresses of the customer's
        /// orders, newest first (by the most recent order using each email);
        /// on equal dates billing emails come before shipping emails
        /// </summary>
        protected virtual async Task<IList<string>> GetOrderEmailsAsync(int customerId)
        {
            var orderTable = _orderRepository.Table;
            var addressTable = _addressRepository.Table;

            var billingRows = await (from o in orderTable
                                     join a in addressTable on o.BillingAddressId equals a.Id
                                     where o.CustomerId == customerId
                                        && !o.Deleted
                                        && a.Email != null
                                        && a.Email != ""
                                     group o by a.Email into g
                                     select new
                                     {
                                         Email = g.Key,
                                         LastUsed = g.Max(order => order.CreatedOnUtc)
                                     })
                .ToListAsync();

            orderTable = _orderRepository.Table;
            addressTable = _addressRepository.Table;

            var shippingRows = await (from o in orderTable
                                      join a in addressTable on o.ShippingAddressId equals (int?)a.Id
                                      where o.CustomerId == customerId
                                         && !o.Deleted
                                         && a.Email != null
                                         && a.Email != ""
                                      group o by a.Email into g
                                      select new
                                      {
                                          Email = g.Key,
                                          LastUsed = g.Max(order => order.CreatedOnUtc)
                                      })
                .ToListAsync();

            return billingRows.Select(row => (row.Email, row.LastUsed, Priority: 0))
                .Concat(shippingRows.Select(row => (row.Email, row.LastUsed, Priority: 1)))
                .OrderByDescending(row => row.LastUsed)
                .ThenBy(row => row.Priority)
                .Select(row => row.Email)
                .ToList();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the shopper's candidate contact emails, preferring (in order):
        /// the email entered at checkout, the email on their most recent
        /// order, and finally their account email; emails of their saved
        /// addresses are collected as candidates too
        /// </summary>
        /// <param name="customer">Customer</param>
        /// <param name="checkoutEmail">Email entered at checkout</param>
        /// <returns>Contact emails</returns>
        public virtual async Task<ContactEmails> GetContactEmailsAsync(Customer customer, string checkoutEmail)
        {
            ArgumentNullException.ThrowIfNull(customer);

            var all = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            //returns the trimmed email if it's valid (collecting it if not
            //already collected); otherwise null
            string Add(string email)
            {
                email = email?.Trim();
                if (string.IsNullOrEmpty(email) || !CommonHelper.IsValidEmail(email))
                    return null;

                if (seen.Add(email))
                    all.Add(email);

                return email;
            }

            var preferred = Add(checkoutEmail);

            //every order's email is a candidate; fall back to the most recent one
            string latestOrderEmail = null;
            foreach (var email in await GetOrderEmailsAsync(customer.Id))
            {
                var added = Add(email);
                latestOrderEmail ??= added;
            }
            preferred ??= latestOrderEmail;

            //saved addresses, newest first, only add candidates
            var addresses = await _customerService.GetAddressesByCustomerIdAsync(customer.Id);
            foreach (var address in addresses.OrderByDescending(a => a.Id))
                Add(address.Email);

            //the account's email is the least specific preference, used last
            preferred ??= Add(customer.Email);

            return new ContactEmails
            {
                Preferred = preferred,
                All = all
            };
        }

        #endregion
    }
}

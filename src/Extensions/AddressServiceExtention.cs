/*
 * Finds and deletes a customer's redundant saved addresses. Two addresses count as the same when
 * every compared field matches after trimming. The removal method loads the customer's addresses,
 * marks blank ones and repeats for removal, and optionally folds a shipping address that equals
 * the billing address into it. It then unlinks and deletes each marked address, using the
 * comparison method for every equality check. Both public methods resolve their services and
 * plugin settings from the engine container on each call, and debug text is written only when the
 * settings' debug flag is on.
 */
using MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Logger;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Customers;
using System.Text;

namespace MelveVo.Plugin.Misc.PayPalFastlaneCheckout.Extensions
{
    public static class AddressServiceExtention
    {
        /// <summary>
        /// Does nothing unless the customer has at least two addresses, so with removeAll set and a
        /// single address the billing/shipping merge is not attempted either.
        /// </summary>
        public static async Task RemoveDowbleAddressAsync(this Nop.Core.Domain.Customers.Customer customer, bool removeAll = false)
        {
            ICustomerService customerService = EngineContext.Current.Resolve<ICustomerService>();
            IAddressService addressService = EngineContext.Current.Resolve<IAddressService>();

            PayPalFastlaneCheckoutSettings _fastlaneCheckoutSettings = EngineContext.Current.Resolve<PayPalFastlaneCheckoutSettings>();

            IList<Nop.Core.Domain.Common.Address> addresses = await customerService.GetAddressesByCustomerIdAsync(customer.Id);
            // Sorting by Id descending makes the newer address the outer candidate, so when two
            // non-default addresses match, the older one is marked. For example, with Ids 9, 5 and
            // 3 where 9 equals 3, address 3 is removed.
            List<Nop.Core.Domain.Common.Address> addressList = addresses.OrderByDescending(a => a.Id).ToList();

            if (addressList.Count > 1)
            {
                StringBuilder logMessage = new();
                logMessage.AppendLine($"Начало обработки адресов клиента #{customer.Id}. Всего адресов: {addressList.Count}");

                // Collects the Ids to remove. It also acts as a visited set, so an address already
                // marked is neither used as a reference nor marked again.
                List<int> processedAddressIds = new();

                foreach (Nop.Core.Domain.Common.Address address1 in addressList)
                {
                    if (processedAddressIds.Contains(address1.Id))
                        continue;

                    // An address is dropped as blank only when name, email and city are all null
                    // or empty and it is neither the customer's shipping nor billing address.
                    // Other fields, such as street or phone, are not checked here.
                    if (string.IsNullOrEmpty(address1.FirstName) &&
                    string.IsNullOrEmpty(address1.LastName) &&
                    string.IsNullOrEmpty(address1.Email) &&
                    string.IsNullOrEmpty(address1.City) &&
                    customer.ShippingAddressId != address1.Id &&
                    customer.BillingAddressId != address1.Id)
                    {
                        logMessage.AppendLine($"Удалён адрес #{address1.Id}: все поля пустые и не помечен как адрес доставки/выставления счета");
                        processedAddressIds.Add(address1.Id);
                        continue;
                    }

                    foreach (Nop.Core.Domain.Common.Address address2 in addressList)
                    {
                        if (address1.Id == address2.Id || processedAddressIds.Contains(address2.Id))
                            continue;

                        // The customer's current shipping and billing addresses are never marked
                        // as the duplicate side. If such an address equals a later, non-default
                        // one, it survives: when the loop reaches it as address1, the other
                        // address gets marked instead.
                        if (customer.ShippingAddressId == address2.Id || customer.BillingAddressId == address2.Id)
                            continue;

                        // The email is included in this comparison because ignoreEmail is left at
                        // its default of false.
                        if (await IsEqualsAddressAsync(address1, address2))
                        {
                            logMessage.AppendLine($"Визуальный дубль найден! Адреса #{address1.Id} и #{address2.Id} - все поля идентичны");
                            processedAddressIds.Add(address2.Id);
                        }
                    }
                }

                if (removeAll)
                {
                    logMessage.AppendLine($"\n=== Начало удаления дополнительных адресов ===");

                    int? billingAddressId = customer.BillingAddressId;
                    int? shippingAddressId = customer.ShippingAddressId;

                    Nop.Core.Domain.Common.Address? billingAddress;
                    Nop.Core.Domain.Common.Address? shippingAddress;

                    // Comparisons on the nullable Ids are false when either is null, so this
                    // branch needs two distinct, positive Ids.
                    if (billingAddressId > 0 && shippingAddressId > 0 && billingAddressId != shippingAddressId)
                    {
                        billingAddress = await addressService.GetAddressByIdAsync(billingAddressId.GetValueOrDefault());
                        shippingAddress = await addressService.GetAddressByIdAsync(shippingAddressId.GetValueOrDefault());

                        if (await IsEqualsAddressAsync(billingAddress, shippingAddress))
                        {
                            logMessage.AppendLine($"Адреса #{billingAddressId} и #{shippingAddressId} - все поля идентичны, ставим адрес доставки как адрес по умолчанию");

                            // The shipping address is queued for deletion and the customer is
                            // repointed to the billing address before the delete loop runs. This
                            // ordering means the customer no longer references the address when it
                            // is removed.
                            processedAddressIds.Add(shippingAddressId.GetValueOrDefault());

                            customer.ShippingAddressId = billingAddressId;
                            await customerService.UpdateCustomerAsync(customer);
                        }
                    }
                }

                foreach (int addressId in processedAddressIds)
                {
                    // An Id is looked up only among this customer's loaded addresses. An Id that
                    // is not among them, such as a shipping address not linked to the customer, is
                    // skipped without deletion.
                    Nop.Core.Domain.Common.Address? address = addressList.FirstOrDefault(a => a.Id == addressId);

                    if (address != null)
                    {
                        logMessage.AppendLine($"Удаляем визуальный дубль #{address.Id}");

                        // The customer-address link is removed and the customer is saved before
                        // the address row itself is deleted.
                        await customerService.RemoveCustomerAddressAsync(customer, address);
                        await customerService.UpdateCustomerAsync(customer);

                        // Any exception from deleting the address row is swallowed, so the
                        // unlinking above stays in effect and the loop continues with the next Id.
                        try
                        {
                            await addressService.DeleteAddressAsync(address);
                        }
                        catch { }
                    }
                }

                // The accumulated log text is written once, at the end, and only when debug output
                // is enabled.
                if (_fastlaneCheckoutSettings.showDebugInfo)
                {
                    ZENDATRALogger logger = new ZENDATRALogger(_fastlaneCheckoutSettings.showDebugInfo);
                    await logger.LogMessageAsync(logMessage.ToString());
                }
            }
        }

        /// <summary>
        /// Returns true when both are null, false when exactly one is null, and otherwise true only
        /// if every listed field matches. Email is skipped when ignoreEmail is true. Checks stop at
        /// the first differing field, which is logged in debug mode. The Id is not compared.
        /// </summary>
        public static async Task<bool> IsEqualsAddressAsync(Nop.Core.Domain.Common.Address? address1, Nop.Core.Domain.Common.Address? address2, bool ignoreEmail = false)
        {
            PayPalFastlaneCheckoutSettings _fastlaneCheckoutSettings = EngineContext.Current.Resolve<PayPalFastlaneCheckoutSettings>();
            // A logger is created on every call even when debug output is off; each log line below
            // is additionally guarded by the flag.
            ZENDATRALogger _logger = new ZENDATRALogger(_fastlaneCheckoutSettings.showDebugInfo);

            if (address1 == null && address2 == null)
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: Оба адреса null - возвращаем true (единственный случай)");

                return true;
            }

            if (address1 == null || address2 == null)
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: Один из адресов null - возвращаем false");

                return false;
            }

            // Strings are compared through AreStringsEqual, so null and "" are equal and
            // surrounding spaces are ignored. For example, " Anna" equals "Anna", but "anna" does
            // not equal "Anna".
            if (!AreStringsEqual(address1.FirstName, address2.FirstName))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: FirstName отличается - '{address1.FirstName}' != '{address2.FirstName}' - возвращаем false");

                return false;
            }

            if (!AreStringsEqual(address1.LastName, address2.LastName))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: LastName отличается - '{address1.LastName}' != '{address2.LastName}' - возвращаем false");

                return false;
            }

            if (!AreStringsEqual(address1.Company, address2.Company))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: Company отличается - '{address1.Company}' != '{address2.Company}' - возвращаем false");

                return false;
            }

            if (!ignoreEmail)
            {
                if (!AreStringsEqual(address1.Email, address2.Email))
                {
                    if (_fastlaneCheckoutSettings.showDebugInfo)
                        await _logger.LogMessageAsync($"AreVisuallySameAddress: Email отличается - '{address1.Email}' != '{address2.Email}' - возвращаем false");

                    return false;
                }
            }

            // Сравниваем остальные поля
            if (!AreStringsEqual(address1.PhoneNumber, address2.PhoneNumber))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: PhoneNumber отличается - '{address1.PhoneNumber}' != '{address2.PhoneNumber}' - возвращаем false");
                return false;
            }

            if (!AreStringsEqual(address1.Address1, address2.Address1))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: Address1 отличается - '{address1.Address1}' != '{address2.Address1}' - возвращаем false");
                return false;
            }

            if (!AreStringsEqual(address1.Address2, address2.Address2))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: Address2 отличается - '{address1.Address2}' != '{address2.Address2}' - возвращаем false");
                return false;
            }

            if (!AreStringsEqual(address1.County, address2.County))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: County отличается - '{address1.County}' != '{address2.County}' - возвращаем false");
                return false;
            }

            if (!AreStringsEqual(address1.City, address2.City))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: City отличается - '{address1.City}' != '{address2.City}' - возвращаем false");
                return false;
            }

            if (!AreStringsEqual(address1.FaxNumber, address2.FaxNumber))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: FaxNumber отличается - '{address1.FaxNumber}' != '{address2.FaxNumber}' - возвращаем false");
                return false;
            }

            if (!AreStringsEqual(address1.ZipPostalCode, address2.ZipPostalCode))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: ZipPostalCode отличается - '{address1.ZipPostalCode}' != '{address2.ZipPostalCode}' - возвращаем false");
                return false;
            }

            // Missing country Ids are treated as 0, so a null CountryId and an explicit 0 count as
            // the same country.
            int countryId1 = address1.CountryId ?? 0;
            int countryId2 = address2.CountryId ?? 0;

            if (countryId1 != countryId2)
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: CountryId отличается - '{address1.CountryId}' != '{address2.CountryId}' - возвращаем false");
                return false;
            }

            // The same null-to-0 rule applies to the state or province.
            int stateProvinceId1 = address1.StateProvinceId ?? 0;
            int stateProvinceId2 = address2.StateProvinceId ?? 0;

            if (stateProvinceId1 != stateProvinceId2)
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: StateProvinceId отличается - '{address1.StateProvinceId}' != '{address2.StateProvinceId}' - возвращаем false");
                return false;
            }

            // Custom attributes are compared as trimmed raw strings, so attribute text that
            // differs only in order or formatting counts as different.
            if (!AreStringsEqual(address1.CustomAttributes, address2.CustomAttributes))
            {
                if (_fastlaneCheckoutSettings.showDebugInfo)
                    await _logger.LogMessageAsync($"AreVisuallySameAddress: CustomAttributes отличаются - '{address1.CustomAttributes}' != '{address2.CustomAttributes}' - возвращаем false");
                return false;
            }

            if (_fastlaneCheckoutSettings.showDebugInfo)
                await _logger.LogMessageAsync($"AreVisuallySameAddress: Все поля совпадают - возвращаем true для адресов #{address1.Id} и #{address2.Id}");

            return true;
        }
        /// <summary>
        /// Compares with ordinary case-sensitive string equality after converting null to empty and
        /// trimming both values. For example, null and "  " are equal because both become "".
        /// </summary>
        private static bool AreStringsEqual(string? str1, string? str2)
        {
            return (str1 ?? string.Empty).Trim() == (str2 ?? string.Empty).Trim();
        }
    }
}

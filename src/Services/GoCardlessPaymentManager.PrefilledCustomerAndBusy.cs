/*
 * Builds the optional prefilled customer block for a GoCardless flow from an order's billing
 * address, and builds the outcome returned when a transaction is already being handled elsewhere.
 * Both helpers only read data and log, and neither one saves anything.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Represents plugin payment manager
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    /// <summary>
    /// Returns null when the order has no billing address, or when every field ends up empty, so
    /// the caller can leave the block out.
    /// </summary>
    private async Task<GoCardlessApiPrefilledCustomer> PreparePrefilledCustomerAsync(Order order)
    {
        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        if (address == null)
        {
            return null;
        }
        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        var country = await _countryService.GetCountryByAddressAsync(address);
        var stateProvince = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
        GoCardlessApiPrefilledCustomer prefilledCustomer = new GoCardlessApiPrefilledCustomer
        {
            GivenName = Cut(address.FirstName, 100),
            FamilyName = Cut(address.LastName, 100),
            Email = Cut((!string.IsNullOrWhiteSpace(address.Email)) ? address.Email : customer?.Email, 254),
            AddressLine1 = Cut(address.Address1, 100),
            AddressLine2 = Cut(address.Address2, 100),
            City = Cut(address.City, 100),
            Region = Cut(stateProvince?.Name, 100),
            PostalCode = Cut(address.ZipPostalCode, 20),
            CountryCode = ((!string.IsNullOrWhiteSpace(country?.TwoLetterIsoCode)) ? country.TwoLetterIsoCode.Trim().ToUpperInvariant() : null)
        };
        // Sends a company name only when both name fields came back null, so a person's name
        // always wins over the company.
        if (prefilledCustomer.GivenName == null && prefilledCustomer.FamilyName == null)
        {
            prefilledCustomer.CompanyName = Cut(address.Company, 100);
        }
        return (!prefilledCustomer.IsEmpty) ? prefilledCustomer : null;
    }

    /// <summary>
    /// Marks the outcome as Busy and reloads the order by the transaction's OrderId; State and
    /// Mismatch keep their defaults.
    /// </summary>
    private async Task<GoCardlessProcessOutcome> BusyReturnAsync(string source, GoCardlessTransaction transaction)
    {
        if (_showDebugInfo)
        {
            await LogDebugAsync(string.Format("GoCardless: lazy attach in BusyReturn (source={0}, ref={1}, order={2})", source, transaction.Reference, transaction.OrderGuid));
        }
        return new GoCardlessProcessOutcome
        {
            Transaction = transaction,
            Busy = true,
            Order = await _orderService.GetOrderByIdAsync(transaction.OrderId)
        };
    }
}

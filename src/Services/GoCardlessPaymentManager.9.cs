using System.Threading.Tasks;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain;
using MelveVo.Plugin.Payments.GoCardlessPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Services;

/// <summary>
/// Represents plugin payment manager
/// </summary>
public partial class GoCardlessPaymentManager : IGoCardlessPaymentManager
{
    private async Task<GoCardlessApiPrefilledCustomer> PreparePrefilledCustomerAsync(Nop.Core.Domain.Orders.Order order)
    {
        Nop.Core.Domain.Common.Address address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        if (address == null)
        {
            return null;
        }
        Nop.Core.Domain.Customers.Customer customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        Nop.Core.Domain.Directory.Country country = await _countryService.GetCountryByAddressAsync(address);
        Nop.Core.Domain.Directory.StateProvince stateProvince = await _stateProvinceService.GetStateProvinceByAddressAsync(address);
        GoCardlessApiPrefilledCustomer prefilledCustomer = new GoCardlessApiPrefilledCustomer
        {
            GivenName = Truncate(address.FirstName, 100),
            FamilyName = Truncate(address.LastName, 100),
            Email = Truncate((!string.IsNullOrWhiteSpace(address.Email)) ? address.Email : customer?.Email, 254),
            AddressLine1 = Truncate(address.Address1, 100),
            AddressLine2 = Truncate(address.Address2, 100),
            City = Truncate(address.City, 100),
            Region = Truncate(stateProvince?.Name, 100),
            PostalCode = Truncate(address.ZipPostalCode, 20),
            CountryCode = ((!string.IsNullOrWhiteSpace(country?.TwoLetterIsoCode)) ? country.TwoLetterIsoCode.Trim().ToUpperInvariant() : null)
        };
        if (prefilledCustomer.GivenName == null && prefilledCustomer.FamilyName == null)
        {
            prefilledCustomer.CompanyName = Truncate(address.Company, 100);
        }
        return (!prefilledCustomer.IsEmpty) ? prefilledCustomer : null;
    }

    private async Task<GoCardlessProcessOutcome> BusyReturnAsync(string source, GoCardlessTransaction transaction)
    {
        if (_debugMode)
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

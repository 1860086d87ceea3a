// The example host doing nopCommerce's part: a one-page checkout with a fixed cart, and the checkout-completed page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using NopHost.Infrastructure;
using NopHost.Models;

namespace NopHost.Controllers;

public class CheckoutController(IWorkContext workContext, IStoreContext storeContext, ICurrencyService currencyService,
    ICountryService countryService, IAddressService addressService, ICustomerService customerService,
    IPaymentPluginManager paymentPluginManager, IPaymentService paymentService, IOrderProcessingService orderProcessingService,
    IOrderService orderService) : Controller
{
    public const string ProductName = "Sample product";
    public const decimal ProductPrice = 25.00m;

    private static IList<ShoppingCartItem> GetCart(int customerId, int storeId)
        => [new ShoppingCartItem { ProductId = 1, Quantity = 1, CustomerEnteredPrice = ProductPrice, CustomerId = customerId, StoreId = storeId, CreatedOnUtc = DateTime.UtcNow }];

    private async Task<CheckoutModel> PrepareCheckoutModelAsync(CheckoutModel model, string paymentMethod)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        var cart = GetCart(customer.Id, store.Id);
        var currency = await workContext.GetWorkingCurrencyAsync();
        model.ProductName = ProductName;
        model.CurrencyCode = currency.CurrencyCode;
        model.Price = OrderModelFactory.Format(await currencyService.ConvertFromPrimaryStoreCurrencyAsync(ProductPrice, currency), currency.CurrencyCode);
        model.Currencies = (await currencyService.GetAllCurrenciesAsync()).Select(c => c.CurrencyCode).ToList();
        model.Countries = (await countryService.GetAllCountriesAsync()).Select(c => (c.Id, c.Name)).ToList();
        if (model.CountryId == 0)
            model.CountryId = model.Countries.FirstOrDefault().Id;

        var fees = new Dictionary<string, decimal>();
        var methods = new Dictionary<string, IPaymentMethod>();
        foreach (var method in await paymentPluginManager.LoadActivePluginsAsync(customer, store.Id))
        {
            if (await method.HidePaymentMethodAsync(cart))
                continue;
            var systemName = method.PluginDescriptor.SystemName;
            methods[systemName] = method;
            fees[systemName] = await method.GetAdditionalHandlingFeeAsync(cart);
            model.PaymentMethods.Add(new PaymentMethodModel
            {
                SystemName = systemName,
                Name = method.PluginDescriptor.FriendlyName,
                Description = await method.GetPaymentMethodDescriptionAsync(),
                Fee = OrderModelFactory.Format(await currencyService.ConvertFromPrimaryStoreCurrencyAsync(fees[systemName], currency), currency.CurrencyCode)
            });
        }

        var selected = model.PaymentMethods.FirstOrDefault(m => m.SystemName == paymentMethod) ?? model.PaymentMethods.FirstOrDefault();
        // The total is the fixed price plus the chosen method's fee, with no tax, shipping or
        // discounts, whereas nopCommerce's order total calculation also passes the fee through its
        // tax service; for example, 25.00 plus a 1.50 fee gives 26.50 before conversion.
        var total = ProductPrice;
        if (selected != null)
        {
            selected.Selected = true;
            model.PaymentMethod = selected.SystemName;
            total += fees[selected.SystemName];
            if (!methods[selected.SystemName].SkipPaymentInfo)
                model.PaymentInfoViewComponent = methods[selected.SystemName].GetPublicViewComponent();
        }
        model.Total = OrderModelFactory.Format(await currencyService.ConvertFromPrimaryStoreCurrencyAsync(total, currency), currency.CurrencyCode);
        return model;
    }

    public async Task<IActionResult> Index(string paymentMethod)
        => View(await PrepareCheckoutModelAsync(new CheckoutModel(), paymentMethod));

    [HttpPost]
    public async Task<IActionResult> SetCurrency(string currencyCode, string paymentMethod)
    {
        var currency = await currencyService.GetCurrencyByCodeAsync(currencyCode);
        if (currency != null)
            await workContext.SetWorkingCurrencyAsync(currency);
        return RedirectToAction("Index", new { paymentMethod });
    }

    [HttpPost, ActionName("Index")]
    public async Task<IActionResult> Confirm([Bind("PaymentMethod,FirstName,LastName,Email,Address1,City,ZipPostalCode,CountryId")] CheckoutModel model)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        var cart = GetCart(customer.Id, store.Id);

        var method = await paymentPluginManager.LoadPluginBySystemNameAsync(model.PaymentMethod, customer, store.Id);
        if (method == null || !paymentPluginManager.IsPluginActive(method) || await method.HidePaymentMethodAsync(cart))
            model.Errors.Add("Please select a payment method.");
        else
            foreach (var warning in await method.ValidatePaymentFormAsync(Request.Form))
                model.Errors.Add(warning);
        if (model.Errors.Any())
            return View(await PrepareCheckoutModelAsync(model, model.PaymentMethod));

        var address = new Address
        {
            FirstName = model.FirstName, LastName = model.LastName, Email = model.Email, Address1 = model.Address1,
            City = model.City, ZipPostalCode = model.ZipPostalCode, CountryId = model.CountryId
        };
        await addressService.InsertAddressAsync(address);
        customer.BillingAddressId = address.Id;
        customer.Email = model.Email;
        customer.FirstName = model.FirstName;
        customer.LastName = model.LastName;
        await customerService.UpdateCustomerAsync(customer);

        // Payment form fields come from this same post, whereas nopCommerce gathers them on a
        // separate payment-info step and keeps the request in the session until confirmation.
        var processPaymentRequest = await method.GetPaymentInfoAsync(Request.Form);
        processPaymentRequest.StoreId = store.Id;
        processPaymentRequest.CustomerId = customer.Id;
        processPaymentRequest.PaymentMethodSystemName = method.PluginDescriptor.SystemName;
        processPaymentRequest.OrderTotal = ProductPrice + await method.GetAdditionalHandlingFeeAsync(cart);
        var placeOrderResult = await orderProcessingService.PlaceOrderAsync(processPaymentRequest);
        if (!placeOrderResult.Success)
        {
            foreach (var error in placeOrderResult.Errors)
                model.Errors.Add(error);
            return View(await PrepareCheckoutModelAsync(model, model.PaymentMethod));
        }

        await paymentService.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = placeOrderResult.PlacedOrder });
        if (Response.HasStarted || Response.StatusCode is StatusCodes.Status301MovedPermanently or StatusCodes.Status302Found)
            return new EmptyResult();

        return RedirectToRoute("CheckoutCompleted", new { orderId = placeOrderResult.PlacedOrder.Id });
    }

    public async Task<IActionResult> Completed(int? orderId)
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        // Without an id, the customer's highest-numbered order in any store is shown, whereas
        // nopCommerce limits that search to the current store.
        var order = orderId.HasValue
            ? await orderService.GetOrderByIdAsync(orderId.Value)
            : (await orderService.SearchOrdersAsync(customerId: customer.Id)).OrderByDescending(o => o.Id).FirstOrDefault();
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
            return RedirectToRoute("Homepage");
        return View(order);
    }
}

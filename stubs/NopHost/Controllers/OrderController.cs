// The example host doing nopCommerce's part: the customer's order details (with "retry payment") and order history.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;
using NopHost.Infrastructure;
using NopHost.Models;

namespace NopHost.Controllers;

public class OrderController(IWorkContext workContext, IStoreContext storeContext, IOrderService orderService,
    IPaymentService paymentService, OrderModelFactory orderModelFactory) : Controller
{
    public async Task<IActionResult> Details(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var customer = await workContext.GetCurrentCustomerAsync();
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
            return Challenge();

        var model = await orderModelFactory.PrepareOrderModelAsync(order, true);
        model.CanRePostProcessPayment = await paymentService.CanRePostProcessPaymentAsync(order);
        return View(model);
    }

    [HttpPost, ActionName("Details")]
    [FormValueRequired("repost-payment")]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var customer = await workContext.GetCurrentCustomerAsync();
        if (order == null || order.Deleted || order.CustomerId != customer.Id)
            return Challenge();
        if (!await paymentService.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("OrderDetails", new { orderId });

        await paymentService.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        if (Response.HasStarted || Response.StatusCode is StatusCodes.Status301MovedPermanently or StatusCodes.Status302Found)
            return new EmptyResult();
        return RedirectToRoute("OrderDetails", new { orderId });
    }

    public async Task<IActionResult> CustomerOrders()
    {
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        var model = new OrderListModel();
        foreach (var order in (await orderService.SearchOrdersAsync(store.Id, customer.Id)).OrderByDescending(o => o.Id))
            model.Orders.Add(await orderModelFactory.PrepareOrderModelAsync(order, true));
        return View(model);
    }
}

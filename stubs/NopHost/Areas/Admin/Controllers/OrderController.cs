// The example host doing nopCommerce's part: the admin order list and order page (refund, partial refund, cancel, widget zone).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Cms;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Infrastructure;
using NopHost.Infrastructure;
using NopHost.Models;

namespace NopHost.Areas.Admin.Controllers;

public class OrderController(IWorkContext workContext, IStoreContext storeContext, IOrderService orderService,
    IOrderProcessingService orderProcessingService, IWidgetPluginManager widgetPluginManager,
    INotificationService notificationService, OrderModelFactory orderModelFactory) : BaseAdminController
{
    public IActionResult Index() => RedirectToAction("List");

    public async Task<IActionResult> List()
    {
        var model = new OrderListModel();
        foreach (var order in await orderService.SearchOrdersAsync())
            model.Orders.Add(await orderModelFactory.PrepareOrderModelAsync(order, null));
        return View("~/Views/Admin/Order/List.cshtml", model);
    }

    public async Task<IActionResult> Edit(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction("List");

        var model = await orderModelFactory.PrepareOrderModelAsync(order, null);
        model.CanRefund = await orderProcessingService.CanRefundAsync(order);
        model.CanPartiallyRefund = await orderProcessingService.CanPartiallyRefundAsync(order, decimal.Zero);
        model.CanCancel = orderProcessingService.CanCancelOrder(order);
        model.WidgetZone = AdminWidgetZones.OrderDetailsBlock;
        model.WidgetData = new OrderModel
        {
            Id = order.Id, OrderGuid = order.OrderGuid, CustomOrderNumber = order.CustomOrderNumber, OrderStatus = model.OrderStatus,
            PaymentStatus = model.PaymentStatus, PaymentMethod = model.PaymentMethod, OrderTotal = model.OrderTotal
        };
        var customer = await workContext.GetCurrentCustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        foreach (var widget in await widgetPluginManager.LoadActivePluginsAsync(customer, store.Id, model.WidgetZone))
            model.WidgetViewComponents.Add(widget.GetWidgetViewComponent(model.WidgetZone));
        return View("~/Views/Admin/Order/Edit.cshtml", model);
    }

    private async Task<IActionResult> ChangeOrderAsync(int id, Func<Nop.Core.Domain.Orders.Order, Task<IList<string>>> change)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order == null || order.Deleted)
            return RedirectToAction("List");
        try
        {
            foreach (var error in await change(order))
                notificationService.ErrorNotification(error);
        }
        catch (Exception exception)
        {
            await notificationService.ErrorNotificationAsync(exception);
        }
        return RedirectToAction("Edit", new { id });
    }

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("btnRefundOrder")]
    public Task<IActionResult> RefundOrder(int id)
        => ChangeOrderAsync(id, order => orderProcessingService.RefundAsync(order));

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("btnPartiallyRefundOrder")]
    public Task<IActionResult> PartiallyRefundOrder(int id, decimal amountToRefund)
        => ChangeOrderAsync(id, async order =>
        {
            var maxAmountToRefund = order.OrderTotal - order.RefundedAmount;
            // An amount of zero or less, or above what remains unrefunded, is turned back with
            // this message and nothing is refunded, whereas nopCommerce's partial-refund popup
            // lowers an amount above the remainder to the remainder; for example, a total of 50.00
            // with 20.00 already refunded allows up to 30.00.
            if (amountToRefund <= decimal.Zero || amountToRefund > maxAmountToRefund)
                return [$"Enter an amount between 0.01 and {maxAmountToRefund:0.00}."];
            return await orderProcessingService.PartiallyRefundAsync(order, amountToRefund);
        });

    [HttpPost, ActionName("Edit")]
    [FormValueRequired("btnCancelOrder")]
    public Task<IActionResult> CancelOrder(int id)
        => ChangeOrderAsync(id, async order =>
        {
            await orderProcessingService.CancelOrderAsync(order, true);
            return [];
        });
}

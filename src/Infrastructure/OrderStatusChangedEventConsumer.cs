/*
 * Cancels open GoCardless payments when an order paid with this plugin moves into Cancelled. This
 * happens only if the plugin is installed and the order's store has opted in. The checks run from
 * cheapest to costliest, and any failure is logged rather than rethrown, so the order status
 * change itself is never interrupted.
 */
using MelveVo.Plugin.Payments.GoCardlessPayment.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.GoCardlessPayment.Infrastructure;

public class OrderStatusChangedEventConsumer : IConsumer<OrderStatusChangedEvent>
{
    private readonly IGoCardlessPaymentManager _manager;
    private readonly IPluginService _pluginService;
    private readonly ILogger _logger;

    public OrderStatusChangedEventConsumer(
        IGoCardlessPaymentManager goCardlessPaymentManager,
        IPluginService pluginService,
        ILogger logger)
    {
        _manager = goCardlessPaymentManager;
        _pluginService = pluginService;
        _logger = logger;
    }

    public async Task HandleEventAsync(OrderStatusChangedEvent eventMessage)
    {
        var order = eventMessage?.Order;
        try
        {
            // Skips orders that were already Cancelled before this event, so a repeated Cancelled
            // event does not cancel payments again.
            if (order == null || order.OrderStatus != OrderStatus.Cancelled || eventMessage.PreviousOrderStatus == OrderStatus.Cancelled)
                return;
            if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                return;

            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                PluginLog.SystemName);
            // A plugin that is missing or uninstalled leaves no settings or payments to act on.
            if (descriptor == null || !descriptor.Installed)
                return;

            // Only cancel when the admin has opted in for this store.
            var settings = await _manager.LoadSettingsAsync(order.StoreId);
            if (!settings.CancelPaymentWithOrder)
                return;

            await _manager.CancelOpenPaymentsAsync(order);
        }
        catch (Exception exception)
        {
            // Logging is wrapped separately because a failing logger must not escape the handler
            // either.
            try
            {
                // The order may be null here, which leaves the id empty in the message.
                await _logger.ErrorAsync($"GoCardless order-cancel sync failed for order {order?.Id}: {exception.Message}", exception);
            }
            catch
            {
                // swallow — never break the order cancellation
            }
        }
    }
}

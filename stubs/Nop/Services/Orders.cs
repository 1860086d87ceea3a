// Stand-in for nopCommerce Nop.Services.Orders: order service, order processing (statuses and totals as nopCommerce
// changes them, publishing OrderStatusChangedEvent), custom values, cart helpers — in memory.
using System.Globalization;
using System.Xml;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Payments;

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, List<int> osIds = null, List<int> psIds = null, string paymentMethodSystemName = null);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertOrderNoteAsync(OrderNote orderNote);
    }

    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;

        public OrderService(IRepository<Order> orderRepository, IRepository<OrderNote> orderNoteRepository)
        {
            _orderRepository = orderRepository;
            _orderNoteRepository = orderNoteRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid)
            => Task.FromResult(orderGuid == Guid.Empty ? null : _orderRepository.Table.FirstOrDefault(o => o.OrderGuid == orderGuid));

        public Task<IList<Order>> SearchOrdersAsync(int storeId = 0, int customerId = 0, List<int> osIds = null, List<int> psIds = null, string paymentMethodSystemName = null)
            => Task.FromResult<IList<Order>>(_orderRepository.Table
                .Where(o => !o.Deleted && (storeId == 0 || o.StoreId == storeId) && (customerId == 0 || o.CustomerId == customerId)
                    && (osIds == null || !osIds.Any() || osIds.Contains(o.OrderStatusId))
                    && (psIds == null || !psIds.Any() || psIds.Contains(o.PaymentStatusId))
                    && (string.IsNullOrEmpty(paymentMethodSystemName) || o.PaymentMethodSystemName == paymentMethodSystemName))
                .OrderByDescending(o => o.CreatedOnUtc).ThenByDescending(o => o.Id).ToList());

        public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);

        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null)
            => Task.FromResult<IList<OrderNote>>(_orderNoteRepository.Table
                .Where(n => n.OrderId == orderId && (!displayToCustomer.HasValue || n.DisplayToCustomer == displayToCustomer.Value))
                .OrderBy(n => n.CreatedOnUtc).ThenBy(n => n.Id).ToList());

        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);
    }

    public class PlaceOrderResult
    {
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
        public IList<string> Errors { get; set; } = new List<string>();
        public Order PlacedOrder { get; set; }
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        bool CanCancelOrder(Order order);
        Task CancelOrderAsync(Order order, bool notifyCustomer);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task<bool> CanRefundAsync(Order order);
        Task<IList<string>> RefundAsync(Order order);
        bool CanRefundOffline(Order order);
        Task RefundOfflineAsync(Order order);
        Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund);
        Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund);
        bool CanPartiallyRefundOffline(Order order, decimal amountToRefund);
        Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund);
    }

    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderService _orderService;
        private readonly IPaymentService _paymentService;
        private readonly IEventPublisher _eventPublisher;
        private readonly ILogger _logger;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Currency> _currencyRepository;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;

        public OrderProcessingService(IOrderService orderService, IPaymentService paymentService, IEventPublisher eventPublisher,
            ILogger logger, IRepository<Customer> customerRepository, IRepository<Currency> currencyRepository,
            ISettingService settingService, IStoreContext storeContext)
        {
            _storeContext = storeContext;
            _orderService = orderService;
            _paymentService = paymentService;
            _eventPublisher = eventPublisher;
            _logger = logger;
            _customerRepository = customerRepository;
            _currencyRepository = currencyRepository;
            _settingService = settingService;
        }

        private Task AddOrderNoteAsync(Order order, string note)
            => _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>
        /// The notifyCustomer argument is ignored here, while nopCommerce sends the customer a
        /// message when it is set and the new status is Complete or Cancelled.
        /// </summary>
        protected async Task SetOrderStatusAsync(Order order, OrderStatus os, bool notifyCustomer)
        {
            ArgumentNullException.ThrowIfNull(order);
            var prevOrderStatus = order.OrderStatus;
            if (prevOrderStatus == os)
                return;
            order.OrderStatus = os;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order status has been changed to {os}");
            await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, prevOrderStatus));
        }

        /// <summary>
        /// Places the order from the request's own fields, with no shopping cart, no order items,
        /// no total calculation and no inventory change, unlike nopCommerce, which builds the order
        /// from the customer's cart and validates it first.
        /// </summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            ArgumentNullException.ThrowIfNull(processPaymentRequest);
            var result = new PlaceOrderResult();
            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();

            if (processPaymentRequest.StoreId == 0)
                processPaymentRequest.StoreId = (await _storeContext.GetCurrentStoreAsync())?.Id ?? 0;
            var customer = await _customerRepository.GetByIdAsync(processPaymentRequest.CustomerId);
            if (customer == null)
            {
                result.AddError("Customer is not set");
                return result;
            }

            ProcessPaymentResult processPaymentResult;
            try
            {
                processPaymentResult = await _paymentService.ProcessPaymentAsync(processPaymentRequest);
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync(exception.Message, exception, customer);
                result.AddError(exception.Message);
                return result;
            }
            if (!processPaymentResult.Success)
            {
                foreach (var error in processPaymentResult.Errors)
                    result.AddError($"Payment error: {error}");
                return result;
            }

            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>();
            var primaryCurrency = await _currencyRepository.GetByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            var customerCurrency = (customer.CurrencyId.HasValue ? await _currencyRepository.GetByIdAsync(customer.CurrencyId.Value) : null) ?? primaryCurrency;
            var primaryRate = primaryCurrency?.Rate > 0 ? primaryCurrency.Rate : 1m;

            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = customer.BillingAddressId ?? 0,
                CustomerLanguageId = customer.LanguageId ?? 1,
                CustomerCurrencyCode = customerCurrency?.CurrencyCode,
                CurrencyRate = customerCurrency == null ? 1m : customerCurrency.Rate / primaryRate,
                OrderTotal = processPaymentRequest.OrderTotal,
                RefundedAmount = decimal.Zero,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                AuthorizationTransactionId = processPaymentResult.AuthorizationTransactionId,
                AuthorizationTransactionCode = processPaymentResult.AuthorizationTransactionCode,
                AuthorizationTransactionResult = processPaymentResult.AuthorizationTransactionResult,
                CaptureTransactionId = processPaymentResult.CaptureTransactionId,
                CaptureTransactionResult = processPaymentResult.CaptureTransactionResult,
                PaymentStatus = processPaymentResult.NewPaymentStatus,
                PaidDateUtc = null,
                OrderStatus = OrderStatus.Pending,
                CustomValuesXml = SerializeCustomValues(processPaymentRequest),
                CreatedOnUtc = DateTime.UtcNow
            };
            await _orderService.InsertOrderAsync(order);
            order.CustomOrderNumber = order.Id.ToString(CultureInfo.InvariantCulture);
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order placed");

            await CheckOrderStatusAsync(order);

            result.PlacedOrder = order;
            return result;
        }

        private static string SerializeCustomValues(ProcessPaymentRequest request)
        {
            if (request.CustomValues == null || !request.CustomValues.Any())
                return null;
            var values = new CustomValues();
            foreach (var pair in request.CustomValues)
                values.Add(new CustomValue(pair.Key, pair.Value?.ToString(), CustomValueDisplayLocation.Payment, true, DateTime.UtcNow));
            return values.SerializeToXml();
        }

        /// <summary>
        /// Only moves a Pending order to Processing once it is Authorized or Paid. nopCommerce also
        /// looks at shipping status and marks a paid and shipped or delivered order Complete.
        /// </summary>
        public async Task CheckOrderStatusAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.PaymentStatus == PaymentStatus.Paid && !order.PaidDateUtc.HasValue)
            {
                order.PaidDateUtc = DateTime.UtcNow;
                await _orderService.UpdateOrderAsync(order);
            }
            if (order.OrderStatus == OrderStatus.Pending
                && (order.PaymentStatus == PaymentStatus.Authorized || order.PaymentStatus == PaymentStatus.Paid))
                await SetOrderStatusAsync(order, OrderStatus.Processing, false);
        }

        public bool CanCancelOrder(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            return order.OrderStatus != OrderStatus.Cancelled;
        }

        /// <summary>
        /// Only changes the status and adds a note here. nopCommerce's cancel also returns stock to
        /// inventory, gives back redeemed reward points and cancels recurring payments.
        /// </summary>
        public async Task CancelOrderAsync(Order order, bool notifyCustomer)
        {
            if (!CanCancelOrder(order))
                throw new NopException("Cannot do cancel for order.");
            await SetOrderStatusAsync(order, OrderStatus.Cancelled, notifyCustomer);
            await AddOrderNoteAsync(order, "Order has been cancelled");
        }

        public bool CanMarkOrderAsPaid(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderStatus == OrderStatus.Cancelled)
                return false;
            return order.PaymentStatus != PaymentStatus.Paid && order.PaymentStatus != PaymentStatus.Refunded && order.PaymentStatus != PaymentStatus.Voided;
        }

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            if (!CanMarkOrderAsPaid(order))
                throw new NopException("You can't mark this order as paid");
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, "Order has been marked as paid");
            await CheckOrderStatusAsync(order);
        }

        public async Task<bool> CanRefundAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero || order.RefundedAmount > decimal.Zero)
                return false;
            return order.PaymentStatus == PaymentStatus.Paid && await _paymentService.SupportRefundAsync(order.PaymentMethodSystemName);
        }

        public async Task<IList<string>> RefundAsync(Order order)
        {
            if (!await CanRefundAsync(order))
                throw new NopException("Cannot do refund for order.");
            return await RefundThroughPaymentMethodAsync(order, order.OrderTotal, false);
        }

        public async Task<bool> CanPartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero)
                return false;
            var canBeRefunded = order.OrderTotal - order.RefundedAmount;
            if (canBeRefunded <= decimal.Zero || amountToRefund > canBeRefunded)
                return false;
            return (order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded)
                && await _paymentService.SupportPartiallyRefundAsync(order.PaymentMethodSystemName);
        }

        public async Task<IList<string>> PartiallyRefundAsync(Order order, decimal amountToRefund)
        {
            if (!await CanPartiallyRefundAsync(order, amountToRefund))
                throw new NopException("Cannot do partial refund for order.");
            return await RefundThroughPaymentMethodAsync(order, amountToRefund, true);
        }

        /// <summary>
        /// On success, this raises no OrderRefundedEvent and sends no refund message, while
        /// nopCommerce does both after a full or partial refund.
        /// </summary>
        private async Task<IList<string>> RefundThroughPaymentMethodAsync(Order order, decimal amountToRefund, bool isPartial)
        {
            var request = new RefundPaymentRequest { Order = order, AmountToRefund = amountToRefund, IsPartialRefund = isPartial };
            RefundPaymentResult result;
            try
            {
                result = await _paymentService.RefundAsync(request);
            }
            catch (Exception exception)
            {
                result = new RefundPaymentResult();
                result.AddError($"Error: {exception.Message}. Full exception: {exception}");
            }

            if (result.Success)
            {
                // the payment method may have changed the order meanwhile (notes, transaction fields): apply to the stored row
                var stored = await _orderService.GetOrderByIdAsync(order.Id) ?? order;
                stored.RefundedAmount += amountToRefund;
                // as nopCommerce: a partial refund that reaches the order total marks the order Refunded
                stored.PaymentStatus = stored.RefundedAmount == stored.OrderTotal && result.NewPaymentStatus == PaymentStatus.PartiallyRefunded
                    ? PaymentStatus.Refunded : result.NewPaymentStatus;
                await _orderService.UpdateOrderAsync(stored);
                order.RefundedAmount = stored.RefundedAmount;
                order.PaymentStatus = stored.PaymentStatus;
                await AddOrderNoteAsync(stored, isPartial
                    ? $"Order has been partially refunded. Amount = {amountToRefund}"
                    : $"Order has been refunded. Amount = {amountToRefund}");
                await CheckOrderStatusAsync(stored);
                return new List<string>();
            }

            var error = string.Join(". ", result.Errors);
            await AddOrderNoteAsync(order, $"Unable to {(isPartial ? "partially refund" : "refund")} order. {error}");
            await _logger.ErrorAsync($"Error refunding order #{order.Id}. Error: {error}");
            return result.Errors;
        }

        public bool CanRefundOffline(Order order)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero || order.RefundedAmount > decimal.Zero)
                return false;
            return order.PaymentStatus == PaymentStatus.Paid;
        }

        /// <summary>
        /// Like the online refund here, this publishes no OrderRefundedEvent and sends no
        /// notification, unlike nopCommerce.
        /// </summary>
        public async Task RefundOfflineAsync(Order order)
        {
            if (!CanRefundOffline(order))
                throw new NopException("You can't refund this order");
            var amountToRefund = order.OrderTotal;
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = PaymentStatus.Refunded;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order has been marked as refunded. Amount = {amountToRefund}");
            await CheckOrderStatusAsync(order);
        }

        public bool CanPartiallyRefundOffline(Order order, decimal amountToRefund)
        {
            ArgumentNullException.ThrowIfNull(order);
            if (order.OrderTotal == decimal.Zero)
                return false;
            var canBeRefunded = order.OrderTotal - order.RefundedAmount;
            if (canBeRefunded <= decimal.Zero || amountToRefund > canBeRefunded)
                return false;
            return order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded;
        }

        public async Task PartiallyRefundOfflineAsync(Order order, decimal amountToRefund)
        {
            if (!CanPartiallyRefundOffline(order, amountToRefund))
                throw new NopException("You can't partially refund (offline) this order");
            order.RefundedAmount += amountToRefund;
            order.PaymentStatus = order.RefundedAmount == order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
            await _orderService.UpdateOrderAsync(order);
            await AddOrderNoteAsync(order, $"Order has been marked as partially refunded. Amount = {amountToRefund}");
            await CheckOrderStatusAsync(order);
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
    }

    /// The stand-in's cart prices its items by CustomerEnteredPrice; a percentage fee is taken of the cart total, as nopCommerce does.
    public class OrderTotalCalculationService : IOrderTotalCalculationService
    {
        /// <summary>
        /// The percentage base is the sum of CustomerEnteredPrice times Quantity only. nopCommerce
        /// takes the fee from the full cart total before the payment fee, with discounts, shipping
        /// and tax included.
        /// </summary>
        public Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage)
        {
            if (!usePercentage || fee <= decimal.Zero)
                return Task.FromResult(fee);
            var total = cart?.Sum(item => item.CustomerEnteredPrice * item.Quantity) ?? decimal.Zero;
            return Task.FromResult((decimal)((float)total * (float)fee / 100f));
        }
    }

    public interface IShoppingCartService
    {
        Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart);
    }

    /// The stand-in sells no recurring products.
    public class ShoppingCartService : IShoppingCartService
    {
        public Task<bool> ShoppingCartIsRecurringAsync(IList<ShoppingCartItem> shoppingCart) => Task.FromResult(false);
    }

    public enum CustomValueDisplayLocation
    {
        Payment = 2
    }

    public class CustomValue
    {
        public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment,
            bool displayToCustomer = true, DateTime? createdOnUtc = null)
        {
            Name = name;
            Value = value;
            DisplayLocation = displayLocation;
            DisplayToCustomer = displayToCustomer;
            CreatedOnUtc = createdOnUtc;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public CustomValueDisplayLocation DisplayLocation { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime? CreatedOnUtc { get; set; }
    }

    /// nopCommerce's custom values list, (de)serialised to the order's CustomValuesXml.
    public class CustomValues : List<CustomValue>
    {
        public bool TryGetValue(string name, out CustomValue customValue)
        {
            customValue = this.FirstOrDefault(v => v.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            return customValue != null;
        }

        public bool Remove(string name) => TryGetValue(name, out var value) && Remove(value);

        public string SerializeToXml()
        {
            if (!this.Any())
                return null;
            var document = new XmlDocument();
            var root = document.CreateElement("DictionarySerializer");
            document.AppendChild(root);
            foreach (var value in this)
            {
                var item = document.CreateElement("item");
                AppendChild(document, item, "key", value.Name);
                AppendChild(document, item, "value", value.Value);
                AppendChild(document, item, "displayToCustomer", value.DisplayToCustomer.ToString().ToLowerInvariant());
                AppendChild(document, item, "location", ((int)value.DisplayLocation).ToString(CultureInfo.InvariantCulture));
                AppendChild(document, item, "createdOn", value.CreatedOnUtc?.Ticks.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
                root.AppendChild(item);
            }
            return document.OuterXml;
        }

        private static void AppendChild(XmlDocument document, XmlElement parent, string name, string text)
        {
            var element = document.CreateElement(name);
            element.InnerText = text ?? string.Empty;
            parent.AppendChild(element);
        }

        public void FillByXml(string customValuesXml, bool displayToCustomerOnly = false)
        {
            Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;
            var document = new XmlDocument();
            try
            {
                document.LoadXml(customValuesXml);
            }
            catch (XmlException)
            {
                return;
            }
            foreach (XmlNode item in document.SelectNodes("/DictionarySerializer/item"))
            {
                var name = item.SelectSingleNode("key")?.InnerText;
                var value = item.SelectSingleNode("value")?.InnerText;
                var displayToCustomer = !bool.TryParse(item.SelectSingleNode("displayToCustomer")?.InnerText, out var display) || display;
                var location = int.TryParse(item.SelectSingleNode("location")?.InnerText, out var loc) ? (CustomValueDisplayLocation)loc : CustomValueDisplayLocation.Payment;
                DateTime? createdOn = long.TryParse(item.SelectSingleNode("createdOn")?.InnerText, out var ticks) ? new DateTime(ticks, DateTimeKind.Utc) : null;
                if (displayToCustomerOnly && !displayToCustomer)
                    continue;
                if (!string.IsNullOrEmpty(name))
                    Add(new CustomValue(name, value, location, displayToCustomer, createdOn));
            }
        }
    }
}

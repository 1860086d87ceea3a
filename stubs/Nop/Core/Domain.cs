// Stand-in for nopCommerce Nop.Core.Domain.* (entities, settings and enums with nopCommerce's values).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Orders
{
    /// <summary>
    /// Has no Complete member, unlike nopCommerce's OrderStatus, where Complete is 30.
    /// </summary>
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Cancelled = 40
    }

    public partial class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int BillingAddressId { get; set; }
        public int OrderStatusId { get; set; }
        public int PaymentStatusId { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public decimal CurrencyRate { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public int CustomerLanguageId { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public string CustomValuesXml { get; set; }
        public bool Deleted { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public string CustomOrderNumber { get; set; }

        public OrderStatus OrderStatus
        {
            get => (OrderStatus)OrderStatusId;
            set => OrderStatusId = (int)value;
        }

        public Nop.Core.Domain.Payments.PaymentStatus PaymentStatus
        {
            get => (Nop.Core.Domain.Payments.PaymentStatus)PaymentStatusId;
            set => PaymentStatusId = (int)value;
        }
    }

    public partial class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public partial class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; } = true;
    }

    public class OrderStatusChangedEvent
    {
        public OrderStatusChangedEvent(Order order, OrderStatus previousOrderStatus)
        {
            Order = order;
            PreviousOrderStatus = previousOrderStatus;
        }

        public Order Order { get; }
        public OrderStatus PreviousOrderStatus { get; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public partial class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
        public bool AllowRePostingPayments { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Cms
{
    public partial class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public partial class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public partial class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; } = 1;
        public int PrimaryExchangeRateCurrencyId { get; set; } = 1;
    }

    public partial class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class StateProvince : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public partial class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
    }

    public partial class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public partial class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int? CurrencyId { get; set; }
        public int? LanguageId { get; set; }
        public int? BillingAddressId { get; set; }
        public bool Deleted { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public partial class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public partial class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    public partial class LocalizedProperty : BaseEntity
    {
        public int EntityId { get; set; }
        public int LanguageId { get; set; }
        public string LocaleKeyGroup { get; set; }
        public string LocaleKey { get; set; }
        public string LocaleValue { get; set; }
    }

    public partial class LocalizationSettings : ISettings
    {
        public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public partial class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hosts { get; set; }
        public int DefaultLanguageId { get; set; }
        public int DisplayOrder { get; set; }
        public bool Deleted { get; set; }

        public bool ContainsHostValue(string host)
            => !string.IsNullOrEmpty(Hosts) && Hosts.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Any(h => h.Equals(host, StringComparison.InvariantCultureIgnoreCase));
    }
}

namespace Nop.Core.Domain.Vendors
{
    public partial class Vendor : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Logging
{
    /// <summary>
    /// Only Warning and Error are defined here; nopCommerce's LogLevel also has Debug (10),
    /// Information (20) and Fatal (50).
    /// </summary>
    public enum LogLevel
    {
        Warning = 30,
        Error = 40
    }

    public partial class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public LogLevel LogLevel
        {
            get => (LogLevel)LogLevelId;
            set => LogLevelId = (int)value;
        }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public partial class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
        public override string ToString() => Name;
    }
}

// namespaces the plug-in imports without using a type from them; a namespace exists in metadata only through a type
namespace Nop.Core.Domain.Catalog { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Messages { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Security { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Shipping { internal static class NamespaceMarker { } }
namespace Nop.Core.Domain.Shipping.Pickup { internal static class NamespaceMarker { } }

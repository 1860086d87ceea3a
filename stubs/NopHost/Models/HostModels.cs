// The example host doing nopCommerce's part: view models of its bare pages.
using Nop.Core.Domain.Orders;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Models;

public class PaymentMethodModel
{
    public string SystemName { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Fee { get; set; }
    public bool Selected { get; set; }
}

public class CheckoutModel
{
    public string ProductName { get; set; }
    public string Price { get; set; }
    public string Total { get; set; }
    public string CurrencyCode { get; set; }
    public IList<string> Currencies { get; set; } = new List<string>();
    public IList<PaymentMethodModel> PaymentMethods { get; set; } = new List<PaymentMethodModel>();
    public string PaymentMethod { get; set; }
    public Type PaymentInfoViewComponent { get; set; }
    public IList<(int Id, string Name)> Countries { get; set; } = new List<(int, string)>();
    public IList<string> Errors { get; set; } = new List<string>();
    public string FirstName { get; set; } = "Jane";
    public string LastName { get; set; } = "Doe";
    public string Email { get; set; } = "jane.doe@example.com";
    public string Address1 { get; set; } = "1 High Street";
    public string City { get; set; } = "London";
    public string ZipPostalCode { get; set; } = "SW1A 1AA";
    public int CountryId { get; set; }
}

public class OrderDetailsModel
{
    public Order Order { get; set; }
    public string OrderStatus { get; set; }
    public string PaymentStatus { get; set; }
    public string PaymentMethod { get; set; }
    public string OrderTotal { get; set; }
    public string RefundedAmount { get; set; }
    public IList<OrderNote> Notes { get; set; } = new List<OrderNote>();
    public bool CanRePostProcessPayment { get; set; }
    public bool CanRefund { get; set; }
    public bool CanPartiallyRefund { get; set; }
    public bool CanCancel { get; set; }
    public string WidgetZone { get; set; }
    public object WidgetData { get; set; }
    public IList<Type> WidgetViewComponents { get; set; } = new List<Type>();
}

public class OrderListModel
{
    public IList<OrderDetailsModel> Orders { get; set; } = new List<OrderDetailsModel>();
}

public class PluginRowModel
{
    public string SystemName { get; set; }
    public string FriendlyName { get; set; }
    public string Group { get; set; }
    public string Version { get; set; }
    public bool Installed { get; set; }
    public string ConfigurationUrl { get; set; }
}

public class WarningsModel
{
    public IList<SystemWarningModel> Warnings { get; set; } = new List<SystemWarningModel>();
}

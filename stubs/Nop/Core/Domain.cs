// Stand-in for nopCommerce's Nop.Core.Domain.*: the shop entities and settings classes the plug-in reads and writes.
using System.Xml.Linq;
using Nop.Core.Configuration;
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Orders
{
    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public string CustomOrderNumber { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public decimal CurrencyRate { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public int CustomerLanguageId { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public PaymentStatus PaymentStatus { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public bool Deleted { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? PaidDateUtc { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPriceInclTax { get; set; }
        public decimal UnitPriceExclTax { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Complete = 30,
        Cancelled = 40
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; } = ShoppingCartType.ShoppingCart;
    }

    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class OrderSettings : ISettings
    {
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; }
    }

    public class CustomValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>Custom values of an order, kept as XML in Order.CustomValuesXml.</summary>
    public class CustomValues : List<CustomValue>
    {
        public string this[string name]
        {
            get => Find(x => x.Name == name)?.Value;
            set
            {
                var item = Find(x => x.Name == name);
                if (item == null)
                    Add(new CustomValue { Name = name, Value = value });
                else
                    item.Value = value;
            }
        }

        public void FillByXml(string customValuesXml, bool tryToDecode = true)
        {
            Clear();
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;
            foreach (var item in XDocument.Parse(customValuesXml).Root!.Elements("item"))
                this[(string)item.Element("key")] = (string)item.Element("value");
        }

        public string SerializeToXml() => new XElement("DictionarySerializer",
            this.Select(x => new XElement("item", new XElement("key", x.Name), new XElement("value", x.Value)))).ToString();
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
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; } = Guid.NewGuid();
        public string Email { get; set; }
        public bool Deleted { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string CheckoutAttributes = "CheckoutAttributes";
        public const string SelectedPaymentMethodAttribute = "SelectedPaymentMethod";
        public const string SelectedShippingOptionAttribute = "SelectedShippingOption";
        public const string SelectedPickupPointAttribute = "SelectedPickupPoint";
        public const string DiscountCouponCodeAttribute = "DiscountCouponCode";
        public const string GiftCardCouponCodesAttribute = "GiftCardCouponCodes";
        public const string UseRewardPointsDuringCheckoutAttribute = "UseRewardPointsDuringCheckout";
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int? CountryId { get; set; }
        public int? StateProvinceId { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string CurrencyCode { get; set; }
        /// <summary>Units of this currency for one unit of the primary store currency.</summary>
        public decimal Rate { get; set; } = 1m;
        public bool Published { get; set; } = true;
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }

    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public int NumericIsoCode { get; set; }
    }

    public class StateProvince : BaseEntity
    {
        public string Name { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; } = true;
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        /// <summary>Store URL with a trailing slash.</summary>
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public string Sku { get; set; }
        /// <summary>Price in the primary store currency, tax excluded.</summary>
        public decimal Price { get; set; }
        public bool IsShipEnabled { get; set; }
    }

    public class Category : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
    }
}

namespace Nop.Core.Domain.Discounts
{
    public class Discount : BaseEntity
    {
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingOption
    {
        public string Name { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string ProviderSystemName { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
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

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel
    {
        Information = 20,
        Warning = 30,
        Error = 40
    }

    public class Log : BaseEntity
    {
        public LogLevel LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

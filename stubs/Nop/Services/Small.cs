// Stand-in for nopCommerce's Nop.Services.Security, .Stores, .Tax and .Themes: permissions, stores, a flat tax rate, the theme.
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(ShopData shopData) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(shopData.GetById<Store>(storeId));
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        /// <summary>The price (tax excluded) with ShopData.TaxRate percent added when including tax, and that rate.</summary>
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
    }

    public class TaxService(ShopData shopData) : ITaxService
    {
        /// <summary>
        /// Product and customer are ignored, unlike nopCommerce, which picks the rate by tax
        /// category and customer.
        /// </summary>
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((includingTax ? price * (1 + shopData.TaxRate / 100m) : price, shopData.TaxRate));
    }
}

namespace Nop.Services.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// A fixed name, unlike nopCommerce, which reads the theme from settings and the customer's
        /// choice.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}

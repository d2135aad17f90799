// Stand-in for nopCommerce's Nop.Services.Catalog: products, categories, price formatting.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
}

public interface ICategoryService
{
    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId);
    Task<Category> GetCategoryByIdAsync(int categoryId);
}

public class CatalogService(ShopData shopData) : IProductService, ICategoryService
{
    public Task<Product> GetProductByIdAsync(int productId) => Task.FromResult(shopData.GetById<Product>(productId));

    public Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId) =>
        Task.FromResult<IList<ProductCategory>>(shopData.All<ProductCategory>().Where(pc => pc.ProductId == productId).ToList());

    public Task<Category> GetCategoryByIdAsync(int categoryId) => Task.FromResult(shopData.GetById<Category>(categoryId));
}

/// <summary>Price calculation: in this shop a product's price is its Price (see IShoppingCartService.GetSubTotalAsync).</summary>
public interface IPriceCalculationService
{
}

public class PriceCalculationService : IPriceCalculationService
{
}

public interface IPriceFormatter
{
    /// <summary>The amount (already in the working currency) with 2 decimals and the working currency's code.</summary>
    Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
    Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
}

public class PriceFormatter(IWorkContext workContext) : IPriceFormatter
{
    /// <summary>
    /// showTax is ignored here, and the currency code follows the amount instead of nopCommerce's
    /// locale formatting.
    /// </summary>
    public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
    {
        var text = price.ToString("0.00", CultureInfo.InvariantCulture);
        return showCurrency ? $"{text} {(await workContext.GetWorkingCurrencyAsync())?.CurrencyCode}".TrimEnd() : text;
    }

    /// <summary>
    /// Ignores currency, so no rounding type applies; banker's rounding turns 2.345 into 2.34.
    /// </summary>
    public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) => Task.FromResult(Math.Round(value, 2));
}

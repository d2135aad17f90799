/*
 * Builds the product lines sent to NETOPIA, either from a live shopping cart priced through a
 * quote or from an existing order's items scaled by a rate. Each line carries a localized name,
 * the SKU or a product-id code, a category name, and a unit price rounded through
 * RoundAmountAsync.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Represents payment manager implementation
/// </summary>
public partial class NetopiaPaymentManager : INetopiaPaymentManager
{
    /// <summary>
    /// Gets NETOPIA payment items
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>Products</returns>
    public async Task<List<NtpProduct>> GetNetopiaProductsAsync(NetopiaCartQuote quote, IList<ShoppingCartItem> cart, Customer customer)
    {
        var products = new List<NtpProduct>();
        var language = await GetLanguageAsync(quote.LanguageId);

        foreach (var cartItem in cart)
        {

            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
            if (product is null)
                continue;

            // Quantity is floored at 1 so the per-unit division below never divides by zero.
            var qty = cartItem.Quantity < 1 ? 1 : cartItem.Quantity;

            var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(cartItem, true);
            var (price, taxRate) = await _taxService.GetProductPriceAsync(product, subTotal, true, customer);

            // Conversion runs only when the quote has a currency and a rate other than 1. The line
            // price including tax is then split per unit; for example, 30.00 for a quantity of 3
            // gives 10.00.
            var priceConverted = quote.Currency != null && quote.Rate != 1.0m ? await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, quote.Currency) : price;
            var priceConvertedPerUnit = priceConverted / qty;
            var taxValue = await RoundAmountAsync(priceConvertedPerUnit, quote.Currency);

            var name = await _localizationService.GetLocalizedAsync(product, x => x.Name, language?.Id ?? 0);
            var code = !string.IsNullOrWhiteSpace(product.Sku) ? product.Sku : $"product-{product.Id}";

            var attr = await GetCategoryNameAsync(product.Id, language?.Id ?? 0);
            products.Add(CreateNetopiaProduct(name, code, attr, taxValue, 0m, taxRate));
        }

        return products;
    }

    public async Task<List<NtpProduct>> GetNetopiaProductsAsync(Order order, int languageId, decimal rate, Currency currency)
    {
        var products = new List<NtpProduct>();

        var items = await _orderService.GetOrderItemsAsync(order.Id);

        foreach (var item in items)
        {
            // get product by id
            var product = await _productService.GetProductByIdAsync(item.ProductId);
            // A missing product leaves the name null, and the code falls back to the item's
            // product id.
            var name = product != null
                ? await _localizationService.GetLocalizedAsync(product, x => x.Name, languageId)
                : null;
            var code = !string.IsNullOrWhiteSpace(product?.Sku)
                ? product.Sku
                : $"product-{item.ProductId}";

            // Only the tax-inclusive unit price is rounded. For example, 12.10 at rate 0.2 gives
            // 2.42. The tax-exclusive value is passed unrounded, and no tax rate is given.
            var taxValue = await RoundAmountAsync(item.UnitPriceInclTax * rate, currency);

            var attr = await GetCategoryNameAsync(item.ProductId, languageId);
            products.Add(CreateNetopiaProduct(name, code, attr, taxValue, item.UnitPriceExclTax * rate, null));
        }

        return products;
    }
}

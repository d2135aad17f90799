// Stand-in for nopCommerce's Nop.Services.Directory: countries, states and currencies (rates relative to the primary store currency).
using Nop.Core.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<Country> GetCountryByIdAsync(int countryId);
}

public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
}

public class CountryService(ShopData shopData) : ICountryService, IStateProvinceService
{
    public Task<Country> GetCountryByIdAsync(int countryId) => Task.FromResult(shopData.GetById<Country>(countryId));

    public Task<StateProvince> GetStateProvinceByAddressAsync(Address address) => Task.FromResult(shopData.GetById<StateProvince>(address?.StateProvinceId));
}

public class CurrencyService(ShopData shopData, CurrencySettings currencySettings) : ICurrencyService
{
    /// <summary>The currency of CurrencySettings.PrimaryStoreCurrencyId, else the first currency.</summary>
    public static Currency GetPrimaryCurrency(ShopData shopData, CurrencySettings currencySettings) =>
        shopData.GetById<Currency>(currencySettings.PrimaryStoreCurrencyId) ?? shopData.All<Currency>().FirstOrDefault();

    /// <summary>The customer's published currency (Customer.CurrencyId), else the primary store currency.</summary>
    public static Currency GetCustomerCurrency(ShopData shopData, CurrencySettings currencySettings, Customer customer) =>
        shopData.All<Currency>().FirstOrDefault(c => c.Id == customer?.CurrencyId && c.Published) ?? GetPrimaryCurrency(shopData, currencySettings);

    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(shopData.GetById<Currency>(currencyId));

    public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
        Task.FromResult(shopData.All<Currency>().FirstOrDefault(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// A zero primary rate counts as 1 here where nopCommerce throws: 10 with primary rate 2 and
    /// target rate 3 gives 15, and with primary rate 0 gives 30.
    /// </summary>
    public Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
    {
        var primaryRate = GetPrimaryCurrency(shopData, currencySettings)?.Rate ?? 1m;
        return Task.FromResult(amount * targetCurrency.Rate / (primaryRate == 0 ? 1m : primaryRate));
    }
}

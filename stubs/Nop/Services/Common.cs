// Stand-in for nopCommerce's Nop.Services.Common: addresses and generic attributes (kept as JSON per entity, key and store).
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Common;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
}

public class AddressService(ShopData shopData) : IAddressService
{
    public Task<Address> GetAddressByIdAsync(int addressId) => Task.FromResult(shopData.GetById<Address>(addressId));
}

public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>Saves the value; a null value removes the attribute.</summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

public class GenericAttributeService(ShopData shopData) : IGenericAttributeService
{
    public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default) =>
        Task.FromResult(shopData.GenericAttributes.TryGetValue((entity.GetType().Name, entity.Id, key, storeId), out var json)
            ? JsonConvert.DeserializeObject<TPropType>(json) : defaultValue);

    public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var id = (entity.GetType().Name, entity.Id, key, storeId);
        // An empty string is stored here as JSON; nopCommerce removes the attribute when the
        // value's text is empty or whitespace.
        if (value == null)
            shopData.GenericAttributes.TryRemove(id, out _);
        else
            shopData.GenericAttributes[id] = JsonConvert.SerializeObject(value);
        return Task.CompletedTask;
    }
}

// Stand-in for nopCommerce's Nop.Services.Configuration: settings per store; a store's own value overrides the value for all stores (store 0).
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain;

namespace Nop.Services.Configuration;

public static class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
}

public interface ISettingService
{
    /// <summary>The settings for all stores with the store's own values laid over them.</summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
    object LoadSetting(Type type, int storeId = 0);
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new();

    /// <summary>Saves the store's value when it overrides (or for store 0); otherwise removes the store's own value.</summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore,
        int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
    Task DeleteSettingAsync<T>() where T : ISettings, new();
    Task ClearCacheAsync();
}

public class SettingService(ShopData shopData) : ISettingService
{
    public static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

    internal static PropertyInfo GetProperty(LambdaExpression keySelector) =>
        (PropertyInfo)((keySelector.Body as MemberExpression) ?? (MemberExpression)((UnaryExpression)keySelector.Body).Operand).Member;

    private static IEnumerable<PropertyInfo> Properties(Type type) => type.GetProperties().Where(p => p.CanRead && p.CanWrite);

    public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => Task.FromResult((T)LoadSetting(typeof(T), storeId));

    /// <summary>
    /// Values are kept as objects and set unconverted here, not parsed from stored text as in
    /// nopCommerce, so a stored value of another type makes SetValue throw.
    /// </summary>
    public object LoadSetting(Type type, int storeId = 0)
    {
        var settings = Activator.CreateInstance(type);
        foreach (var property in Properties(type))
        {
            var key = GetKey(type, property.Name);
            if (shopData.Settings.TryGetValue((key, storeId), out var value) || shopData.Settings.TryGetValue((key, 0), out value))
                property.SetValue(settings, value);
        }
        return settings;
    }

    public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in Properties(typeof(T)))
            shopData.Settings[(GetKey(typeof(T), property.Name), storeId)] = property.GetValue(settings);
        return Task.CompletedTask;
    }

    public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new()
    {
        var property = GetProperty(keySelector);
        shopData.Settings[(GetKey(typeof(T), property.Name), storeId)] = property.GetValue(settings);
        return Task.CompletedTask;
    }

    public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore,
        int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            return SaveSettingAsync(settings, keySelector, storeId, clearCache);
        shopData.Settings.TryRemove((GetKey(typeof(T), GetProperty(keySelector).Name), storeId), out _);
        return Task.CompletedTask;
    }

    public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
        Task.FromResult(shopData.Settings.ContainsKey((GetKey(typeof(T), GetProperty(keySelector).Name), storeId)));

    public Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        foreach (var key in shopData.Settings.Keys.Where(k => k.Key.StartsWith(prefix)).ToList())
            shopData.Settings.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing here, since LoadSetting reads ShopData on every call and nothing is cached;
    /// nopCommerce clears its settings cache.
    /// </summary>
    public Task ClearCacheAsync() => Task.CompletedTask;
}

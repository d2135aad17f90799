// Stand-in for nopCommerce's Nop.Services.Localization: languages, locale resources, localized entity values, settings and enums.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain;
using Nop.Core.Domain.Localization;
using Nop.Services.Configuration;

namespace Nop.Services.Localization;

public interface ILanguageService
{
    Task<Language> GetLanguageByIdAsync(int languageId);
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

public class LanguageService(ShopData shopData) : ILanguageService
{
    public Task<Language> GetLanguageByIdAsync(int languageId) => Task.FromResult(shopData.GetById<Language>(languageId));

    public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        Task.FromResult<IList<Language>>(shopData.All<Language>().Where(l => showHidden || l.Published).ToList());
}

public interface ILocalizationService
{
    /// <summary>The resource in the working language (else the one saved for any language); the key itself when missing.</summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>Adds or updates resources for the language, or (null) for every language.</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);

    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null,
        bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity;

    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;

    Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId,
        bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();

    Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
        where TSettings : ISettings, new();
}

public class LocalizationService(ShopData shopData, IWorkContext workContext) : ILocalizationService
{
    private async Task<string> FindResourceAsync(string resourceKey)
    {
        var name = (resourceKey ?? "").Trim().ToLowerInvariant();
        var languageId = (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        return shopData.LocaleResources.TryGetValue((languageId, name), out var value) || shopData.LocaleResources.TryGetValue((0, name), out value)
            ? value : null;
    }

    public async Task<string> GetResourceAsync(string resourceKey) => await FindResourceAsync(resourceKey) ?? resourceKey;

    public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        // With no language id, id 0 is written too, which FindResourceAsync reads when the working
        // language lacks the key; nopCommerce keeps no such shared entry.
        var languageIds = languageId is int id ? [id] : shopData.All<Language>().Select(l => l.Id).Append(0).ToArray();
        foreach (var resource in resources)
            foreach (var language in languageIds)
                shopData.LocaleResources[(language, resource.Key.ToLowerInvariant())] = resource.Value;
        return Task.CompletedTask;
    }

    public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = resourceNamePrefix.ToLowerInvariant();
        foreach (var key in shopData.LocaleResources.Keys.Where(k => k.Name.StartsWith(prefix) && (languageId == null || k.LanguageId == languageId)).ToList())
            shopData.LocaleResources.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    /// <summary>The localized value, or null when there is none (or when fewer than two languages are published and that is asked).</summary>
    private string FindLocalized(string keyGroup, int entityId, string key, int languageId, bool ensureTwoPublishedLanguages)
    {
        if (ensureTwoPublishedLanguages && shopData.All<Language>().Count(l => l.Published) < 2)
            return null;
        return shopData.LocalizedProperties.TryGetValue((keyGroup, entityId, key, languageId), out var value) && !string.IsNullOrEmpty(value) ? value : null;
    }

    public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TEntity : BaseEntity
    {
        languageId ??= (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        var value = FindLocalized(typeof(TEntity).Name, entity.Id, SettingService.GetProperty(keySelector).Name, languageId.Value, ensureTwoPublishedLanguages);
        if (value != null)
            return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(value);
        return returnDefaultValue ? keySelector.Compile()(entity) : default;
    }

    /// <summary>
    /// languageId is ignored here in favour of the working language. The fallback spaces only a
    /// capital after a lower-case letter, so PayPalIPN gives "Pay Pal IPN", where nopCommerce
    /// spaces every capital.
    /// </summary>
    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct =>
        await FindResourceAsync($"Enums.{typeof(TEnum)}.{enumValue}") ?? Regex.Replace(enumValue.ToString()!, "(?<=[a-z])([A-Z])", " $1");

    public Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId,
        bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
    {
        var key = SettingService.GetProperty(keySelector).Name;
        // Keyed here by the settings type's name with the store id as entity id, not by a saved
        // Setting entity as in nopCommerce; SaveLocalizedSettingAsync writes entity 0, which the
        // second lookup reads when the store has no entry of its own.
        var value = FindLocalized(typeof(TSettings).Name, storeId, key, languageId, ensureTwoPublishedLanguages)
            ?? FindLocalized(typeof(TSettings).Name, 0, key, languageId, ensureTwoPublishedLanguages);
        return Task.FromResult(value ?? (returnDefaultValue ? keySelector.Compile()(settings) : null));
    }

    public Task SaveLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, string value)
        where TSettings : ISettings, new()
    {
        shopData.LocalizedProperties[(typeof(TSettings).Name, 0, SettingService.GetProperty(keySelector).Name, languageId)] = value;
        return Task.CompletedTask;
    }
}

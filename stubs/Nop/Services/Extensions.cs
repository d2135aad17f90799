// Stand-in for nopCommerce's Nop.Services.Extensions: enum values as a select list with localized names.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Services.Extensions;

public static class CommonExtensions
{
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true) where TEnum : struct, Enum
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var items = new List<SelectListItem>();
        // If no ILocalizationService resolves, this stub lists raw enum names, where nopCommerce
        // localizes them by default.
        foreach (var value in Enum.GetValues<TEnum>())
            items.Add(new SelectListItem(localizationService == null ? value.ToString() : await localizationService.GetLocalizedEnumAsync(value),
                Convert.ToInt32(value).ToString()));
        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
            markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
    }
}

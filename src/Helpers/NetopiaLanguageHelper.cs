/*
 * Reduces a language setting to a lowercase two-letter code, preferring the fixed language over
 * the culture, then NetopiaDefaults.DefaultLanguage.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

public static class NetopiaLanguageHelper
{
    public static string Map(string languageCulture, string fixedLanguage = null)
    {
        return Normalize(fixedLanguage) ?? Normalize(languageCulture) ?? NetopiaDefaults.DefaultLanguage;
    }

    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        value = value.Trim();
        if (value.Length < 2)
            return null;
        var two = value.Substring(0, 2).ToLowerInvariant();
        if (!two.All(c => c is >= 'a' and <= 'z'))
            return null;
        // "en-US" and "RO_ro" give "en" and "ro", while "eng" gives null.
        if (value.Length > 2 && value[2] != '-' && value[2] != '_')
            return null;
        return two;
    }
}

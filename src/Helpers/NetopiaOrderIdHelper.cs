/*
 * Builds order identifiers from a cleaned prefix and eight uppercase hex characters of a new GUID,
 * kept within NetopiaDefaults.OrderIdMaxLength.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

public static class NetopiaOrderIdHelper
{
    public static string New(string prefix)
    {
        var suffix = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        // Keeps only ASCII letters, digits and hyphens, so "Shop #1" becomes "Shop1".
        var safePrefix = new string((prefix ?? "").Where(c =>
            c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-').ToArray()).Trim('-');
        // Leaves room for the hyphen and the 8-character suffix; an empty prefix returns the
        // suffix alone.
        var maxPrefix = NetopiaDefaults.OrderIdMaxLength - suffix.Length - 1;
        if (safePrefix.Length > maxPrefix)
            safePrefix = safePrefix.Substring(0, maxPrefix).TrimEnd('-');
        return safePrefix.Length == 0 ? suffix : safePrefix + "-" + suffix;
    }

    public static string OrderGuidPrefix(Guid orderGuid)
    {
        return orderGuid.ToString("N").Substring(0, 8).ToUpperInvariant();
    }
}

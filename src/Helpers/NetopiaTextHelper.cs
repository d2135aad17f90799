/*
 * Text shaping for the fields sent to NETOPIA. It trims and cuts to maximum lengths, picks the
 * first usable email, reduces phones to digits, joins address lines and fills description
 * templates. It also provides masks for secrets and long identifiers. Field and Details build on
 * Truncate, and Description falls back to a fixed text when the cleaned result is blank.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

public static class NetopiaTextHelper
{
    /// <summary>
    /// Trims the text and cuts it to the length NETOPIA takes; null when there is no text.
    /// </summary>
    public static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();

        // The text is cut after trimming, and TrimEnd then removes any space left at the cut. For
        // example, "ab cd" with maxLength 3 becomes "ab", so the result can be shorter than
        // maxLength.
        if (value.Length > maxLength)
            return value[..maxLength].TrimEnd();

        return value;
    }

    /// <summary>
    /// The trimmed and cut text, or an empty string when there is none.
    /// Used for the fields that NETOPIA requires.
    /// </summary>
    public static string Field(string value, int maxLength)
    {
        return Truncate(value, maxLength) ?? string.Empty;
    }

    public static string PickEmail(params string[] candidates)
    {
        // Candidates are tried in order, and a null array counts as no candidates. The first one
        // that, after trimming, is non-empty, fits EmailMaxLength and passes IsValidEmail is
        // returned. If none qualify, the result is null.
        foreach (var raw in candidates ?? Array.Empty<string>())
        {
            var email = raw?.Trim();
            if (!string.IsNullOrEmpty(email) && email.Length <= NetopiaDefaults.EmailMaxLength && Nop.Core.CommonHelper.IsValidEmail(email))
                return email;
        }

        return null;
    }

    public static string Phone(string phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return string.Empty;

        phone = phone.Trim();

        // Every non-digit is dropped, including spaces, dashes and brackets, and a leading "+" is
        // put back. For example, " +1 (23) 45 " becomes "+12345". The "+" counts toward
        // PhoneMaxLength when the value is cut.
        var digits = new string(phone.Where(c => char.IsDigit(c)).ToArray());

        if (digits.Length == 0)
            return string.Empty;

        var normalized = phone.StartsWith("+", StringComparison.Ordinal) ? "+" + digits : digits;

        return normalized[..Math.Min(normalized.Length, NetopiaDefaults.PhoneMaxLength)];
    }

    public static string Details(string address1, string address2)
    {
        // Blank parts are skipped, so a missing second line leaves no trailing ", ". With both
        // parts blank the result is "".
        var joined = string.Join(", ", new[] { address1, address2 }.Where(part => !string.IsNullOrWhiteSpace(part)));
        return Field(joined, NetopiaDefaults.DetailsMaxLength);
    }

    public static string Description(string template, string orderNumber, string storeName)
    {
        if (string.IsNullOrWhiteSpace(template))
            template = NetopiaDefaults.DefaultDescriptionTemplate;

        // When the template lacks the order placeholder, the order number is appended after
        // NetopiaDefaults.Space. The store placeholder is replaced afterwards in both cases.
        var withOrder = template.Contains(NetopiaDefaults.OrderNumberTemplate, StringComparison.Ordinal)
            ? template.Replace(NetopiaDefaults.OrderNumberTemplate, orderNumber ?? string.Empty)
            : template + NetopiaDefaults.Space + orderNumber;

        var resolved = withOrder.Replace(NetopiaDefaults.StoreNameTemplate, storeName ?? string.Empty);

        var cleaned = new System.Text.StringBuilder(resolved.Length);
        foreach (var ch in resolved)
        {
            // Angle brackets are removed one character at a time, so "<b>Shop</b>" becomes "b Shop
            // /b" after the other steps.
            if (ch is '<' or '>')
                continue;
            cleaned.Append(ch);
        }

        // If nothing survives cleaning, "Order " plus the number is used. A null number leaves
        // just "Order".
        return Truncate(cleaned.ToString(), NetopiaDefaults.DescriptionMaxLength) ?? $"Order {orderNumber}".Trim();
    }

    public static string Mask(string secret)
    {
        // Only null or "" short-cut to empty. Whitespace-only input is trimmed to "" and then
        // returns FullMask.
        if (string.IsNullOrEmpty(secret))
            return string.Empty;

        secret = secret.Trim();

        // Longer than six characters keeps the first two and last two around StarPadding. For
        // example, "abcdefgh" keeps "ab" and "gh", and any text of six or fewer characters is
        // fully masked.
        if (secret.Length > 6)
            return secret[..2] + NetopiaDefaults.Mask.StarPadding + secret[^2..];

        return NetopiaDefaults.Mask.FullMask;
    }

    public static string MaskLong(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Dashes and slashes are removed before the length test. A 36-character GUID therefore
        // counts as 32 characters and is shown as its first 10 and last 10 characters around the
        // ellipsis.
        value = value.Replace("-", string.Empty).Replace("/", string.Empty).Trim();

        if (value.Length > 24)
            return value[..10] + NetopiaDefaults.Mask.Ellipsis + value[^10..];
        
        return value;
    }
}

/*
 * Turns a cart and any extra checkout choices into an uppercase hex SHA-256 string. Each item
 * becomes one pipe-separated line and the lines are sorted ordinally, so the same items in another
 * order give the same hash. A last line joins the choices.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;

/// <summary>
/// A stable hash of a cart and the checkout choices made for it
/// </summary>
public static class NetopiaCartFingerprint
{
    public record Item(int ProductId, string AttributesXml, int Quantity, decimal CustomerEnteredPrice,
        DateTime? RentalStartDateUtc, DateTime? RentalEndDateUtc);

    public static string Compute(IEnumerable<Item> items, params object[] choices)
    {
        // Rental dates enter as ticks, and a missing date becomes an empty field.
        var lines = items.Select(item => Join(item.ProductId, item.AttributesXml, item.Quantity, item.CustomerEnteredPrice,
            item.RentalStartDateUtc?.Ticks, item.RentalEndDateUtc?.Ticks)).Order(StringComparer.Ordinal);
        var text = string.Join("\n", lines) + "\n" + Join(choices);

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    private static string Join(params object[] values) =>
        string.Join("|", values.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));
}

/*
 * Rounds amounts to two decimals, away from zero, and compares them within
 * NetopiaDefaults.AmountTolerance. Formats them as invariant 0.00 text followed by the currency
 * code.
 */
using System.Globalization;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Amounts as NETOPIA takes them: two decimals
/// </summary>
public static class NetopiaAmount
{
    /// <summary>
    /// Example: 2.345 becomes 2.35.
    /// </summary>
    public static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    public static bool AreEqual(decimal first, decimal second) =>
        Math.Abs(first - second) <= NetopiaDefaults.AmountTolerance;

    public static string Format(decimal amount, string currency) =>
        (Round(amount).ToString("0.00", CultureInfo.InvariantCulture) + NetopiaDefaults.Space + currency).Trim();
}

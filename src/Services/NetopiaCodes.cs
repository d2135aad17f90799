/*
 * Sorts NETOPIA payment status numbers into paid, authorized, declined, refund, chargeback and
 * pending groups, and gives each number a short English name.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// NETOPIA payment status numbers and error codes
/// </summary>
public static class NetopiaCodes
{
    /// <summary>
    /// Status 4, cancelled, belongs to no group. Status 14, and any number outside 1 to 15, falls
    /// to the generic text in Describe.
    /// </summary>
    public static bool IsPaid(int status) => status is 3 or 5;

    public static bool IsAuthorized(int status) => status == 15;

    public static bool IsDeclined(int status) => status is 11 or 12 or 13;

    public static bool IsRefund(int status) => status == 8;

    public static bool IsChargeback(int status) => status is 9 or 10;

    public static bool IsPending(int status) => status is 1 or 2 or 6 or 7;

    /// <summary>
    /// Only the code 00, after trimming spaces, counts as approved; null gives false.
    /// </summary>
    public static bool IsApproved(string errorCode) => errorCode?.Trim() == "00";

    public static string Describe(int status) => status switch
    {
        1 => "new",
        2 => "opened",
        3 => "paid",
        4 => "cancelled",
        5 => "confirmed",
        6 => "pending",
        7 => "scheduled",
        8 => "credit",
        9 => "chargeback init",
        10 => "chargeback accepted",
        11 => "error",
        12 => "declined",
        13 => "fraud",
        15 => "authorized, not captured yet",
        _ => "status " + status
    };
}

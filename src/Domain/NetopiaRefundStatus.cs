/*
 * Refund states, with values spaced by ten like the transaction statuses.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public enum NetopiaRefundStatus
{
    Requested = 0,
    Completed = 10,
    Rejected = 20,
}

/*
 * Outcomes a payment confirmation can report, each with an explicit integer value.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public enum NetopiaConfirmState
{
    Paid = 0,
    Authorized = 1,
    Pending = 2,
    Failed = 3,
    Final = 4,
    InProgress = 5,
}

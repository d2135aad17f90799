/*
 * Transaction states with explicit values in steps of ten, running from Created to Refunded.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public enum NetopiaTransactionStatus
{
    Created = 0,
    Started = 10,
    Authorized = 20,
    Paid = 30,
    Declined = 40,
    Expired = 50,
    OrderFailed = 60,
    Failed = 70,
    Rejected = 80,
    Refunded = 90,
}

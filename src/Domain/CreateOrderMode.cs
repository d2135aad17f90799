/*
 * Order-creation modes; the payment panel prepares a start URL only for AfterPayment.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public enum CreateOrderMode
{
    BeforePayment = 0,
    AfterPayment = 2,
}

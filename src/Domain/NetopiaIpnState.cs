/*
 * Result codes for handling a payment notification: success, bad token or error.
 */
namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public enum NetopiaIpnState
{
    Ok = 0,
    BadToken = 1,
    Error = 2,
}

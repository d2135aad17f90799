/*
 * Flattened, normalised view of a NETOPIA payment, built from an IPN notification or a status
 * response. Each factory goes through FromPayment, which trims strings, turns blanks into null and
 * falls back to error fields for the message and code. The Is* flags and StatusText are not
 * stored. They are computed through NetopiaCodes from NetopiaStatus on each read, so changing
 * NetopiaStatus changes all of them.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public class NetopiaPaymentData
{
    public int NetopiaStatus { get; set; }

    public string NtpId { get; set; }

    public string NetopiaOrderId { get; set; }

    public decimal Amount { get; set; }

    public string Currency { get; set; }

    public string Method { get; set; }

    public string PanMasked { get; set; }

    public string Rrn { get; set; }

    public string AuthCode { get; set; }

    public string Message { get; set; }

    public string Code { get; set; }

    public bool IsPaid => NetopiaCodes.IsPaid(NetopiaStatus);

    public bool IsAuthorized => NetopiaCodes.IsAuthorized(NetopiaStatus);

    public bool IsDeclined => NetopiaCodes.IsDeclined(NetopiaStatus);

    public bool IsRefund => NetopiaCodes.IsRefund(NetopiaStatus);

    public bool IsChargeback => NetopiaCodes.IsChargeback(NetopiaStatus);

    public bool IsPending => NetopiaCodes.IsPending(NetopiaStatus);

    public string StatusText => NetopiaCodes.Describe(NetopiaStatus);

    /// <summary>
    /// A null payment gives null instead of an empty object, so callers must null-check the result.
    /// A null status becomes 0 and a null amount becomes 0m.
    /// </summary>
    public static NetopiaPaymentData FromPayment(NtpPayment payment, string netopiaOrderId, NtpError error = null)
    {
        if (payment == null)
            return null;

        // The top-level Rrn wins when it is non-blank. Otherwise the value under the "RRN" key of
        // the payment data is used as returned, without trimming.
        var rrn = string.IsNullOrWhiteSpace(payment.Rrn)
            ? payment.GetData("RRN")
            : payment.Rrn.Trim();

        return new NetopiaPaymentData
        {
            NetopiaStatus = payment.Status ?? 0,
            NtpId = string.IsNullOrWhiteSpace(payment.NtpId) ? null : payment.NtpId.Trim(),
            NetopiaOrderId = string.IsNullOrWhiteSpace(netopiaOrderId) ? null : netopiaOrderId.Trim(),
            Amount = payment.Amount ?? 0m,
            Currency = string.IsNullOrWhiteSpace(payment.Currency) ? null : payment.Currency.Trim().ToUpperInvariant(),
            Method = string.IsNullOrWhiteSpace(payment.Method) ? null : payment.Method.Trim(),
            PanMasked = string.IsNullOrWhiteSpace(payment.Instrument?.PanMasked) ? null : payment.Instrument.PanMasked.Trim(),
            Rrn = rrn,
            AuthCode = payment.GetData("AuthCode"),
            Message = string.IsNullOrWhiteSpace(payment.Message) ? error?.Message?.Trim() : payment.Message.Trim(),
            Code = string.IsNullOrWhiteSpace(payment.Code) ? error?.Code?.Trim() : payment.Code.Trim(),
        };
    }

    /// <summary>
    /// IPN payloads carry no error object, so Message and Code come only from the payment itself.
    /// </summary>
    public static NetopiaPaymentData FromIpn(NtpNotifyRequest ipn)
    {
        return FromPayment(ipn?.Payment, ipn?.Order?.OrderId);
    }

    public static NetopiaPaymentData FromStatus(NtpStatusResponse response)
    {
        var data = FromPayment(response?.Payment, response?.Order?.OrderId, response?.Error);
        if (data == null) return null;

        // The amount from the status response's order fills in only when the payment amount is
        // zero or negative and the order amount is non-null. For example, a payment amount of 0
        // with an order amount of 120.50 gives 120.50.
        if (data.Amount <= 0 && response.Order?.Amount is decimal orderAmount)
            data.Amount = orderAmount;

        // The order currency is used only when the payment had none. It is upper-cased in the same
        // way, so " ron " becomes "RON".
        if (string.IsNullOrWhiteSpace(data.Currency) && !string.IsNullOrWhiteSpace(response.Order?.Currency))
            data.Currency = response.Order.Currency.Trim().ToUpperInvariant();

        return data;
    }
}

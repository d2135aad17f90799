/*
 * Models the status response. Newtonsoft.Json fills whichever of the payment, order,
 * customerAction and error blocks are present and leaves any absent block null, so callers must
 * check each one.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api
{
    /// <summary>
    /// Response from /operation/status.
    /// </summary>
    public class NtpStatusResponse
    {
        [JsonProperty("payment")]
        public NtpPayment Payment { get; set; }

        [JsonProperty("order")]
        public NtpStatusOrder Order { get; set; }

        [JsonProperty("customerAction")]
        public NtpCustomerAction CustomerAction { get; set; }

        [JsonProperty("error")]
        public NtpError Error { get; set; }
    }

    /// <summary>
    /// Order block of the status response. Amount is nullable, so a missing amount stays null
    /// instead of zero.
    /// </summary>
    public class NtpStatusOrder
    {
        [JsonProperty("orderID")]
        public string OrderId { get; set; }

        [JsonProperty("amount")]
        public decimal? Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }
    }
}

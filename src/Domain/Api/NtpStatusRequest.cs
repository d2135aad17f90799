/*
 * Carries the three identifiers for a status request. Each defaults to an empty string and is
 * written even when set to null, so the JSON always contains the posID, ntpID and orderID keys.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api
{
    /// <summary>
    /// Request for checking or adopting a transaction status.
    /// </summary>
    public class NtpStatusRequest
    {
        [JsonProperty("posID", NullValueHandling = NullValueHandling.Include)]
        public string PosId { get; set; } = "";

        [JsonProperty("ntpID", NullValueHandling = NullValueHandling.Include)]
        public string NtpId { get; set; } = "";

        [JsonProperty("orderID", NullValueHandling = NullValueHandling.Include)]
        public string OrderId { get; set; } = "";
    }
}

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api
{
    /// <summary>
    /// Customer action returned by Netopia when further interaction is required (3DS redirect or challenge).
    /// </summary>
    public class NtpCustomerAction
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("authenticationToken")]
        public string AuthenticationToken { get; set; }

        /// <summary>
        /// Form data to be submitted to the ACS (for 3DS Method or Challenge).
        /// </summary>
        [JsonProperty("formData")]
        public JToken FormData { get; set; }
    }
}

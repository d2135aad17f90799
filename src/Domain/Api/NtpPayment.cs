/*
 * Holds the payment block that Newtonsoft.Json deserializes from gateway responses, mapping each
 * JSON property to a typed member. The method-specific "data" object is kept as a raw JToken, and
 * GetData reads one of its entries as trimmed text, so callers can fetch keys without a fixed
 * schema.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api
{
    /// <summary>
    /// Payment block of the Netopia API response.
    /// </summary>
    public class NtpPayment
    {
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("ntpID")]
        public string NtpId { get; set; }

        /// <summary>
        /// The Retrieval Reference Number provided by the Gateway after authorization.
        /// </summary>
        [JsonProperty("rrn")]
        public string Rrn { get; set; }

        /// <summary>
        /// Status and Amount are nullable, so a response that omits them leaves null rather than
        /// zero.
        /// </summary>
        [JsonProperty("status")]
        public int? Status { get; set; }

        [JsonProperty("amount")]
        public decimal? Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("paymentURL")]
        public string PaymentUrl { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("operationDate")]
        public string OperationDate { get; set; }

        [JsonProperty("instrument")]
        public NtpInstrumentNotify Instrument { get; set; }

        [JsonProperty("binding")]
        public NtpBinding Binding { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Additional payment-method specific data.
        /// </summary>
        [JsonProperty("data")]
        public JToken Data { get; set; }

        /// <summary>
        /// Helper to read a string value from <see cref="Data"/>.
        /// </summary>
        public string GetData(string key)
        {
            // Data may be missing, null or a non-object token such as an array, and none of these
            // has keyed entries, so null is returned.
            if (!(Data is JObject obj))
            {
                return null;
            }

            var token = obj[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Strings are taken as they are. Any other token is serialized compactly, so the
            // number 12.5 becomes "12.5" and a nested object becomes its JSON text.
            var str = token.Type == JTokenType.String ? token.Value<string>() : token.ToString(Formatting.None);
            // Blank results become null and all others are trimmed, so "  " gives null and " abc "
            // gives "abc".
            return string.IsNullOrWhiteSpace(str) ? null : str.Trim();
        }
    }
}

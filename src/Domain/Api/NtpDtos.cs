/*
 * Newtonsoft.Json shapes for the NETOPIA payment API. A start request bundles config, payment
 * options and order data, and its response carries the payment, a customer action and an error.
 * Operation requests send an ntpID with an optional amount. Notification payloads carry the
 * payment and the order ID. Errors carry a code, a message and per-field details. Each property is
 * bound to its JSON name by JsonProperty, so renaming a C# property never changes the wire format.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;

public class NtpError
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("details")]
    public List<NtpErrorDetail> Details { get; set; }
}


public class NtpErrorDetail
{
    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("message")]
    public string Message { get; set; }

    [JsonProperty("field")]
    public string Field { get; set; }

    /// <summary>
    /// Kept as a raw JToken so that any JSON shape (object, array, scalar or null) can be read
    /// without a fixed type.
    /// </summary>
    [JsonProperty("attributes")]
    public JToken Attributes { get; set; }
}


public class NtpNotifyRequest
{
    [JsonProperty("payment")]
    public NtpPaymentNotify Payment { get; set; }

    [JsonProperty("order")]
    public NtpOrderNotify Order { get; set; }
}



/// <summary>
/// Adds no members, so a notification payment deserializes exactly like NtpPayment under its own
/// type name.
/// </summary>
public class NtpPaymentNotify : NtpPayment
{

}

public class NtpOrderNotify
{
    [JsonProperty("orderID")]
    public string OrderId { get; set; }

    /// <summary>
    /// Kept as a JToken because the order data in a notification is read as free-form JSON and not
    /// bound to a dictionary.
    /// </summary>
    [JsonProperty("data")]
    public JToken Data { get; set; }
}

public class NtpInstrumentNotify
{
    [JsonProperty("panMasked")]
    public string PanMasked { get; set; }

    [JsonProperty("panCategory")]
    public string PanCategory { get; set; }

    [JsonProperty("issuer")]
    public string Issuer { get; set; }

    /// <summary>
    /// Nullable, so a missing or null country in the JSON leaves this null and does not fail or
    /// turn into 0.
    /// </summary>
    [JsonProperty("country")]
    public int? Country { get; set; }
}

public class NtpBinding
{
    [JsonProperty("token")]
    public string Token { get; set; }

    [JsonProperty("expireMonth")]
    public int? ExpireMonth { get; set; }

    [JsonProperty("expireYear")]
    public int? ExpireYear { get; set; }
}

public class NtpOperationRequest
{
    [JsonProperty("ntpID")]
    public string NtpId { get; set; }

    /// <summary>
    /// Nullable so a request can be built with an ntpID and no amount; a non-null value goes out as
    /// a JSON number.
    /// </summary>
    [JsonProperty("amount")]
    public decimal? Amount { get; set; }
}

public class NtpOperationResponse
{
    [JsonProperty("payment")]
    public NtpPayment Payment { get; set; }

    [JsonProperty("error")]
    public NtpError Error { get; set; }
}


public class NtpStartRequest
{
    [JsonProperty("config")]
    public NtpConfig Config { get; set; }

    [JsonProperty("payment")]
    public NtpPaymentRequest Payment { get; set; }

    [JsonProperty("order")]
    public NtpOrder Order { get; set; }
}


public class NtpConfig
{
    [JsonProperty("emailSubject")]
    public string EmailSubject { get; set; }

    /// <summary>
    /// Defaults to an empty string, so an unset template is sent as "" rather than as null.
    /// </summary>
    [JsonProperty("emailTemplate")]
    public string EmailTemplate { get; set; } = "";

    [JsonProperty("notifyUrl")]
    public string NotifyUrl { get; set; }

    [JsonProperty("redirectUrl")]
    public string RedirectUrl { get; set; }

    [JsonProperty("cancelUrl")]
    public string CancelUrl { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }
}


public class NtpPaymentRequest
{
    [JsonProperty("options")]
    public NtpPaymentOptions Options { get; set; }

    [JsonProperty("data")]
    public Dictionary<string, string> Data { get; set; }
}


public class NtpPaymentOptions
{
    /// <summary>
    /// Plain ints, so when they are never set both options serialize as 0 and are never absent.
    /// </summary>
    [JsonProperty("installments")]
    public int Installments { get; set; }

    [JsonProperty("bonus")]
    public int Bonus { get; set; }
}


public class NtpOrder
{
    [JsonProperty("posSignature")]
    public string PosSignature { get; set; }

    [JsonProperty("dateTime")]
    public string DateTime { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    [JsonProperty("orderID")]
    public string OrderId { get; set; }

    /// <summary>
    /// Defaults to an empty string so a new order that has no NETOPIA ID yet still sends the key
    /// with "".
    /// </summary>
    [JsonProperty("ntpID")]
    public string NtpId { get; set; } = "";

    /// <summary>
    /// Non-nullable, so an order whose amount is never assigned is sent with amount 0.
    /// </summary>
    [JsonProperty("amount")]
    public decimal Amount { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; }


    [JsonProperty("billing")]
    public NtpAddress Billing { get; set; }

    [JsonProperty("shipping")]
    public NtpAddress Shipping { get; set; }

    [JsonProperty("products")]
    public List<NtpProduct> Products { get; set; }

    [JsonProperty("data")]
    public Dictionary<string, string> Data { get; set; }
}


public class NtpAddress
{
    [JsonProperty("country")]
    public int Country { get; set; }

    /// <summary>
    /// NullValueHandling.Include forces the key out even when the value is null, whatever the
    /// serializer's global setting. Together with the "" defaults this means that every address
    /// field is always present in the JSON.
    /// </summary>
    [JsonProperty("email", NullValueHandling = NullValueHandling.Include)]
    public string Email { get; set; } = ""; 

    [JsonProperty("phone", NullValueHandling = NullValueHandling.Include)]
    public string Phone { get; set; } = "";

    [JsonProperty("firstName", NullValueHandling = NullValueHandling.Include)]
    public string FirstName { get; set; } = "";

    [JsonProperty("lastName", NullValueHandling = NullValueHandling.Include)]
    public string LastName { get; set; } = "";

    [JsonProperty("city", NullValueHandling = NullValueHandling.Include)]
    public string City { get; set; } = "";

    [JsonProperty("countryName", NullValueHandling = NullValueHandling.Include)]
    public string CountryName { get; set; } = "";

    [JsonProperty("state", NullValueHandling = NullValueHandling.Include)]
    public string State { get; set; } = ""; 

    [JsonProperty("postalCode", NullValueHandling = NullValueHandling.Include)]
    public string PostalCode { get; set; } = ""; 

    [JsonProperty("details", NullValueHandling = NullValueHandling.Include)]
    public string Details { get; set; } = "";


    /// <summary>
    /// Shallow copy. Every field is an int or an immutable string, so later changes to the copy's
    /// properties never show up in the original, for example when a shipping address is built from
    /// the billing one.
    /// </summary>
    public NtpAddress Copy()
    {
        return (NtpAddress)MemberwiseClone();
    }
}

public class NtpProduct
{
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("category")]
    public string Category { get; set; }

    [JsonProperty("price")]
    public decimal Price { get; set; }

    [JsonProperty("vat")]
    public decimal Vat { get; set; }
}


public class NtpStartResponse
{
    [JsonProperty("payment")]
    public NtpPayment Payment { get; set; }

    [JsonProperty("customerAction")]
    public NtpCustomerAction CustomerAction { get; set; }

    [JsonProperty("error")]
    public NtpError Error { get; set; }
}

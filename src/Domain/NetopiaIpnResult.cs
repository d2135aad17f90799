/*
 * Result of handling a NETOPIA IPN call. It turns a state and a message into an HTTP status and a
 * compact JSON reply body. Ok, BadToken and Error are the factories. Any other state value is
 * treated like Ok by both HttpStatus and the errorType mapping.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Domain;

public class NetopiaIpnResult
{
    public const long VerificationFailedCode = 268435713L;

    public NetopiaIpnState State { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// BadToken maps to 400 and Error to 500. Every other state, Ok included, maps to 200.
    /// </summary>
    public int HttpStatus => State switch
    {
        NetopiaIpnState.BadToken => 400,
        NetopiaIpnState.Error => 500,
        _ => 200
    };

    public string ToJson()
    {
        // The reply is one line of JSON. BadToken("bad sig") gives
        // {"errorType":2,"errorCode":268435713,"errorMessage":"bad sig"}. Error("db") gives
        // {"errorType":1,"errorCode":null,"errorMessage":"db"}. Ok gives
        // {"errorType":0,"errorCode":null,"errorMessage":""}, and Ok drops any message that was
        // set. A null message in the other states becomes "".
        return new JObject
        {
            ["errorType"] = State switch { NetopiaIpnState.BadToken => 2, NetopiaIpnState.Error => 1, _ => 0 },
            ["errorCode"] = State == NetopiaIpnState.BadToken ? (JToken)new JValue(VerificationFailedCode) : JValue.CreateNull(),
            ["errorMessage"] = State == NetopiaIpnState.Ok ? "" : Message ?? ""
        }.ToString(Formatting.None);
    }

    public static NetopiaIpnResult Ok()
    {
        return new NetopiaIpnResult { State = NetopiaIpnState.Ok };
    }

    public static NetopiaIpnResult BadToken(string message)
    {
        return new NetopiaIpnResult { State = NetopiaIpnState.BadToken, Message = message };
    }

    public static NetopiaIpnResult Error(string message)
    {
        return new NetopiaIpnResult { State = NetopiaIpnState.Error, Message = message };
    }
}

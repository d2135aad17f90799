using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

/// <summary>
/// Kind of a NETOPIA failure that came with a readable answer
/// </summary>
public enum NetopiaError
{
    /// <summary>
    /// NETOPIA answered, but refused the operation
    /// </summary>
    Api
}

/// <summary>
/// A NETOPIA API call that failed: HTTP status 0 when the server could not be reached
/// </summary>
public class NetopiaException : Exception
{
    public NetopiaException(int status, string message, string title = null, string responseBody = null) : base(message)
    {
        Status = status;
        Title = title;
        ResponseBody = responseBody;
    }

    public NetopiaException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public NetopiaException(NetopiaError error, string message, string code, object details)
        : this(200, message, code, details?.ToString())
    {
    }

    public int Status { get; }

    public int HttpStatusCode => Status;

    public string Title { get; }

    public string ResponseBody { get; }

    public string TraceId
    {
        get
        {
            try
            {
                return JObject.Parse(ResponseBody ?? "")["traceId"]?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public bool IsTransport => Status == 0;

    public bool IsValidation => Status is 400 or 422;

    public bool IsNotFound => Status == 404;

    public bool IsUnauthorized => Status is 401 or 403;

    public bool IsOperationUnavailable => Status is 405 or 501;
}

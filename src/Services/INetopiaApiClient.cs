/*
 * Calls made to the NETOPIA payment API. Every method takes the store's payment settings, so the
 * base URL and request values come from the configuration passed in, not from state held by the
 * client. Start, status, credit, capture and void each return a typed API response.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Services;

public interface INetopiaApiClient
{
    string GetBaseUrl(NetopiaPaymentSettings settings);

    Task<string> HealthAsync(NetopiaPaymentSettings settings);

    Task<NtpStartResponse> StartAsync(NetopiaPaymentSettings settings, NtpStartRequest request);

    Task<NtpStatusResponse> GetStatusAsync(NetopiaPaymentSettings settings, NtpStatusRequest request);

    /// <summary>
    /// Credit, capture and void act on an existing payment identified by its NETOPIA id; void takes
    /// no amount.
    /// </summary>
    Task<NtpOperationResponse> CreditAsync(NetopiaPaymentSettings settings, string ntpId, decimal amount);

    Task<NtpOperationResponse> CaptureAsync(NetopiaPaymentSettings settings, string ntpId, decimal amount);

    Task<NtpOperationResponse> VoidAsync(NetopiaPaymentSettings settings, string ntpId);
}

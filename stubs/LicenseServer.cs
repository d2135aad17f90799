// Stand-in for the plug-in's licence server: it refuses every registration and trial request.
namespace MelveVo.Plugin.Payments.NETOPIAPayments;

internal static class LicenseServer
{
    public static Task<(bool Accepted, string Answer)> SendAsync(string request, string storeUrl, string serialNumber) =>
        Task.FromResult((false, $"{request} refused for {storeUrl}: the plug-in is not registered."));
}

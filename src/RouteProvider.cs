/*
 * Registers the plugin's four MVC endpoints, each mapped to an action on the NetopiaPayment
 * controller, with route names and URL templates taken from NetopiaDefaults. A priority of -100
 * sorts this provider after providers with higher priority values.
 */
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.NETOPIAPayments;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        var lang = GetLanguageRoutePattern();
        // The IPN route is the only one without the language prefix, so the gateway's notification
        // URL stays the same whatever the storefront language.
        endpointRouteBuilder.MapControllerRoute(NetopiaDefaults.IpnRoute, NetopiaDefaults.IpnUrl, new { controller = "NetopiaPayment", action = "Ipn" });
        endpointRouteBuilder.MapControllerRoute(NetopiaDefaults.RedirectHandlerRoute, lang + NetopiaDefaults.RedirectHandlerUrl, new { controller = "NetopiaPayment", action = "RedirectHandler" });
        endpointRouteBuilder.MapControllerRoute(NetopiaDefaults.StartPaymentRoute, lang + NetopiaDefaults.StartPaymentUrl, new { controller = "NetopiaPayment", action = "StartPayment" });
        endpointRouteBuilder.MapControllerRoute(NetopiaDefaults.ReturnHandlerRoute, lang + NetopiaDefaults.ReturnHandlerUrl, new { controller = "NetopiaPayment", action = "ReturnHandler" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => -100;
}

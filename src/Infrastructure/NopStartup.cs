/*
 * Registers the plug-in's services for dependency injection, one instance per scope, with the API
 * client, transaction service and payment manager reached through their interfaces. Configure adds
 * nothing to the request pipeline.
 */
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Infrastructure;

/// <summary>
/// Registers the plug-in's services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<INetopiaApiClient, NetopiaApiClient>();
        services.AddScoped<INetopiaTransactionService, NetopiaTransactionService>();
        services.AddScoped<INetopiaPaymentManager, NetopiaPaymentManager>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Position of this startup among the others that the host runs.
    /// </summary>
    public int Order => 3000;
}

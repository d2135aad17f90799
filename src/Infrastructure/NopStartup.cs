using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.NETOPIAPayments.Infrastructure;

/// <summary>
/// Registers the plug-in's services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<NetopiaPaymentSettings>(
            provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult().Id).GetAwaiter().GetResult());
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<INetopiaApiClient, NetopiaApiClient>();
        services.AddScoped<INetopiaTransactionService, NetopiaTransactionService>();
        services.AddScoped<INetopiaPaymentManager, NetopiaPaymentManager>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}

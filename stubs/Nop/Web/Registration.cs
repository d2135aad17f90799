// Stand-in for nopCommerce's service registration (Nop.Web.Framework.Infrastructure.Extensions): every shop service in one call.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class NopStandInServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shop's services over the in-memory shop data (a new ShopData unless one is given) and the database of
    /// the connection string; reads the plugin.json files in the plug-ins folder (default: the application folder) and
    /// registers the settings classes and event consumers of the shop and of those plug-ins.
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, string connectionString, ShopData shopData = null,
        string pluginsFolder = null)
    {
        shopData ??= new ShopData();
        if (!shopData.Plugins.Any())
            shopData.Plugins.AddRange(PluginDescriptor.LoadAll(pluginsFolder ?? AppContext.BaseDirectory));

        services.AddSingleton(shopData);
        services.AddSingleton(new NopDataSettings(connectionString));
        services.AddSingleton<MigrationManager>();
        services.AddHttpContextAccessor();
        services.AddDistributedMemoryCache();
        services.AddSession();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);
        services.AddTransient<IStartupFilter, EngineStartupFilter>();
        // the shop's models declare optional text as non-nullable strings
        services.Configure<MvcOptions>(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);

        services.AddSingleton<MemoryCacheManager>();
        services.AddSingleton<IStaticCacheManager>(sp => sp.GetRequiredService<MemoryCacheManager>());
        services.AddSingleton<ILocker>(sp => sp.GetRequiredService<MemoryCacheManager>());
        services.AddSingleton<INopFileProvider, NopFileProvider>();
        services.AddSingleton<IThemeContext, ThemeContext>();
        services.AddSingleton<ILogger, DefaultLogger>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));

        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IAddressService, AddressService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<IProductService, CatalogService>();
        services.AddScoped<ICategoryService, CatalogService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<ICountryService, CountryService>();
        services.AddScoped<IStateProvinceService, CountryService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ITaxService, TaxService>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IPluginService, PluginService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
        services.AddScoped<IScheduleTaskRunner, ScheduleTaskRunner>();

        // Types are taken only from the shop's own assembly and the plug-ins' assemblies, whereas
        // nopCommerce's type finder scans the application's loaded assemblies.
        var types = shopData.Plugins.Select(p => p.PluginType.Assembly).Prepend(typeof(ShopData).Assembly).Distinct()
            .SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract);
        foreach (var type in types)
        {
            if (typeof(ISettings).IsAssignableFrom(type))
                services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>()
                    .LoadSetting(type, sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0));
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);
        }

        return services;
    }

    /// <summary>Gives EngineContext the application's root provider when the application starts.</summary>
    private class EngineStartupFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            EngineContext.Current.ServiceProvider = app.ApplicationServices;
            next(app);
        };
    }
}

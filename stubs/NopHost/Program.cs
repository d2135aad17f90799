// Stand-in for the nopCommerce shop: the program that loads, installs and serves the payment plug-in over a small seeded shop.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var shop = new ShopData();
builder.Services.AddNopStandIn(builder.Configuration.GetConnectionString("Nop"), shop);
var pluginTypes = shop.Plugins.Select(p => p.PluginType.Assembly).Distinct().SelectMany(a => a.GetTypes())
    .Where(t => t is { IsClass: true, IsAbstract: false }).ToList();
var startups = pluginTypes.Where(typeof(INopStartup).IsAssignableFrom).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(builder.Services, builder.Configuration);

builder.Services.AddControllersWithViews().ConfigureApplicationPartManager(manager =>
{
    foreach (var assembly in pluginTypes.Select(t => t.Assembly).Distinct())
        foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
            if (!manager.ApplicationParts.Any(p => p.GetType() == part.GetType() && p.Name == part.Name))
                manager.ApplicationParts.Add(part);
});
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();
// the shop's HTTP client trusts the NETOPIA sandbox's own certificate besides the publicly trusted ones
builder.Services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).ConfigurePrimaryHttpMessageHandler(services => new SocketsHttpHandler
{
    SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, errors) => errors == SslPolicyErrors.None
        || certificate != null && services.GetRequiredService<IConfiguration>()["Netopia:SandboxCertificate"] is { } path && File.Exists(path)
        && X509Certificate2.CreateFromPem(File.ReadAllText(path)).RawData.SequenceEqual(certificate.GetRawCertData()) }
});
builder.Services.AddScoped<NopHost.Controllers.Money>();
builder.Services.AddHostedService<ScheduleTaskTimer>();

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;
Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "App_Data"));
using (var scope = app.Services.CreateScope())
{
    var ron = shop.Insert(new Currency { CurrencyCode = "RON" });
    shop.Insert(new Currency { CurrencyCode = "EUR", Rate = 0.2m });
    await scope.ServiceProvider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = ron.Id });
    shop.Insert(new Language { Name = "English", LanguageCulture = "en-US" });
    await scope.ServiceProvider.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
    {
        ["Admin.Plugins.Saved"] = "The plug-in's settings have been saved.",
        ["ShoppingCart.CannotLoadCustomer"] = "The customer cannot be loaded."
    });
    shop.Insert(new Store { Name = "Demo shop", Url = "http://localhost/" });
    var country = shop.Insert(new Country { Name = "Romania", NumericIsoCode = 642 });
    var state = shop.Insert(new StateProvince { Name = "Bucuresti" });
    Address NewAddress() => shop.Insert(new Address { FirstName = "Ion", LastName = "Popescu", Email = "ion.popescu@example.com",
        CountryId = country.Id, StateProvinceId = state.Id, City = "Bucuresti", Address1 = "Strada Exemplu 1", ZipPostalCode = "010011", PhoneNumber = "0712345678" });
    shop.Insert(new Customer { Email = "ion.popescu@example.com", BillingAddressId = NewAddress().Id, ShippingAddressId = NewAddress().Id });
    shop.Insert(new Product { Name = "Coffee mug", Sku = "MUG-01", Price = 39.90m, IsShipEnabled = true });
    shop.Insert(new Product { Name = "T-shirt", Sku = "TSH-01", Price = 89m, IsShipEnabled = true });
    shop.Insert(new Product { Name = "E-book", Sku = "EBK-01", Price = 25m });

    // Every plug-in found is installed at startup, whereas nopCommerce installs a plug-in only
    // when an administrator asks for it.
    var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
    foreach (var descriptor in shop.Plugins)
        await pluginService.InstallPluginAsync(descriptor);
}
// the store's URL is the address the shop listens on
app.Lifetime.ApplicationStarted.Register(() =>
{
    if (app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() is { } address)
        shop.All<Store>()[0].Url = address.TrimEnd('/') + "/";
});

app.UseSession();
foreach (var startup in startups)
    startup.Configure(app);
foreach (var routeProvider in pluginTypes.Where(typeof(IRouteProvider).IsAssignableFrom).Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action=Index}/{id?}");
app.MapControllers();
app.Run();

/// <summary>Runs each enabled schedule task every task.Seconds, as the shop's task thread does.</summary>
public class ScheduleTaskTimer(IServiceProvider services) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var started = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            using var scope = services.CreateScope();
            // Due tasks run here in process, one after another in one scope, whereas nopCommerce's
            // task thread posts each task to the shop's own run-task URL.
            foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
                if ((task.LastStartUtc ?? started).AddSeconds(task.Seconds) <= DateTime.UtcNow)
                    await scope.ServiceProvider.GetRequiredService<IScheduleTaskRunner>().ExecuteAsync(task);
        }
    }
}

public partial class Program;

// The shop program with the plug-in installed, the NETOPIA sandbox beside it and a fresh PostgreSQL database; one per test run.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using MelveVo.Plugin.Payments.NETOPIAPayments;
using MelveVo.Plugin.Payments.NETOPIAPayments.Components;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using NetopiaSandbox;
using Nop.Core.Domain;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Http;
using Nop.Services.Configuration;
using Npgsql;
using Xunit;

namespace MelveVoNETOPIAPayments.Tests;

/// <summary>
/// Every test class that joins the "shop" collection shares one Shop instance. xUnit creates it
/// once, calls InitializeAsync before the first test and calls DisposeAsync after the last one.
/// </summary>
[CollectionDefinition("shop")]
public class ShopCollection : ICollectionFixture<Shop>;

/// <summary>
/// The sandbox has to start first. The shop's configuration needs the sandbox's certificate file,
/// and the plug-in settings need the sandbox URL. The shop then runs as a real server, so a Browser
/// and the sandbox talk to it over sockets.
/// </summary>
public sealed class Shop : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// The sandbox receives ApiKey on its command line and Configure gives the same value to the
    /// plug-in, so the two keys must stay equal. Pos is also the default audience in Token.
    /// </summary>
    public const string Pos = "POS-TEST-1", ApiKey = "sandbox-key";
    /// <summary>
    /// These are product ids that AddToCart and PlaceOrder post to /cart/add/{id}.
    /// </summary>
    public const int Mug = 1, Shirt = 2, Ebook = 3;
    /// <summary>
    /// Each fixture gets its own database. The "N" format gives 32 hex digits with no hyphens, so
    /// the name stays a plain identifier. The database is dropped in DisposeAsync.
    /// </summary>
    private readonly string _database = "nop_test_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// This directory is the shop's content root and holds sandbox.pem. It is deleted recursively
    /// on dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("nop-test").FullName;
    /// <summary>
    /// The connection string has no Database part. ConfigureWebHost and DisposeAsync each append
    /// the database they need.
    /// </summary>
    private static string BaseConnection => Environment.GetEnvironmentVariable("ConnectionStrings__Nop")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    /// <summary>
    /// This is null until InitializeAsync has run.
    /// </summary>
    public WebApplication Netopia { get; private set; }
    /// <summary>
    /// The sandbox's state is resolved from the sandbox's own container, not from the shop's.
    /// </summary>
    public SandboxState Sandbox => Netopia.Services.GetRequiredService<SandboxState>();
    public string SandboxUrl { get; private set; }
    /// <summary>
    /// The shop's base address, with no trailing slash, so paths such as "/checkout" can be
    /// appended.
    /// </summary>
    public string Url { get; private set; }
    public ShopData Data => Services.GetRequiredService<ShopData>();

    /// <summary>Changes the next start request's orderID to this one (an ID NETOPIA already has).</summary>
    public static string ClashWith;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS pick a free port. Urls then reports the port that was actually bound.
        Netopia = SandboxApp.Create(["--urls", "https://127.0.0.1:0", "--ApiKey", ApiKey]);
        await Netopia.StartAsync();
        SandboxUrl = Netopia.Urls.First();
        // The file must exist before StartServer, because ConfigureWebHost points
        // Netopia:SandboxCertificate at this path.
        await File.WriteAllTextAsync(Path.Combine(_dir, "sandbox.pem"), Sandbox.CertificatePem);
        // This makes the shop listen on a real port (0, so any free one) rather than an in-memory
        // server.
        UseKestrel(0);
        StartServer();
        // The bound address is only known after start, and it is read from the server's address
        // feature.
        Url = Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');
    }

    /// <summary>
    /// Outgoing calls made through the client named NopHttpDefaults.DefaultHttpClient pass through
    /// OrderIdClash.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Nop", $"{BaseConnection};Database={_database}")
            .UseSetting("Netopia:SandboxCertificate", Path.Combine(_dir, "sandbox.pem"))
            .UseSetting(WebHostDefaults.ContentRootKey, _dir)
            .UseSetting("urls", "http://127.0.0.1:0")
            .ConfigureServices(s => s.AddHttpClient(NopHttpDefaults.DefaultHttpClient).AddHttpMessageHandler(() => new OrderIdClash()));
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        // The shop is disposed before the sandbox, because the shop's outgoing calls target the
        // sandbox.
        await DisposeAsync();
        await Netopia.DisposeAsync();
        // A database can't be dropped over a connection to itself, so this connects to the
        // "postgres" database instead.
        await using var connection = new NpgsqlConnection(BaseConnection + ";Database=postgres");
        await connection.OpenAsync();
        // WITH (FORCE) ends any connections still open to the test database, which would otherwise
        // block the drop.
        await new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_database}\" WITH (FORCE)", connection).ExecuteNonQueryAsync();
        Directory.Delete(_dir, true);
    }

    private sealed class OrderIdClash : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Interlocked.Exchange reads and clears ClashWith in one step, so at most one start
            // request is rewritten, even under concurrency. Requests to other paths leave
            // ClashWith set.
            if (request.RequestUri!.AbsolutePath.EndsWith(NetopiaDefaults.StartPath) && Interlocked.Exchange(ref ClashWith, null) is { } used)
            {
                // The body is parsed and re-serialized with only order.orderID replaced, and a new
                // JSON content is attached.
                var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(token))!;
                body["order"]!["orderID"] = used;
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }
            return await base.SendAsync(request, token);
        }
    }

    /// <summary>
    /// Each call gets a fresh scope, so scoped services are new for the action and are disposed
    /// once its task completes.
    /// </summary>
    public async Task<T> Run<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>Points the plug-in at the sandbox (before-payment orders, no fee, one currency), then applies the test's changes.</summary>
    public Task Configure(Action<NetopiaPaymentSettings> change = null) => Run(async s =>
    {
        // Every call first resets these values, so a setting one test changes doesn't leak into
        // the next test.
        var service = s.GetRequiredService<ISettingService>();
        var settings = await service.LoadSettingAsync<NetopiaPaymentSettings>();
        settings.UseSandbox = true;
        settings.PosSignature = Pos;
        settings.ApiKey = ApiKey;
        settings.PublicKey = Sandbox.PublicKeyPem;
        settings.ApiBaseUrlSandbox = SandboxUrl;
        settings.CreateOrderMode = CreateOrderMode.BeforePayment;
        settings.SupportMultiCurrency = false;
        settings.SupportedCurrencies = NetopiaDefaults.DefaultSupportedCurrencies;
        settings.AdditionalFee = 0;
        settings.AutoRefundUnusedPayments = false;
        settings.showDebugInfo = false;
        // The test's change runs after the baseline, so it can override any of these values.
        change?.Invoke(settings);
        await service.SaveSettingAsync(settings);
        // The value is unused; it exists only because Run needs a result type.
        return 0;
    });

    public Task<IList<NetopiaTransaction>> Transactions(Guid orderGuid) =>
        Run(s => s.GetRequiredService<INetopiaTransactionService>().GetTransactionsByOrderGuidAsync(orderGuid));

    public Order Order(int id) => Data.GetById<Order>(id);

    /// <summary>
    /// All notes are loaded, then filtered in memory by order id.
    /// </summary>
    public IList<string> Notes(int orderId) => Data.All<OrderNote>().Where(n => n.OrderId == orderId).Select(n => n.Note).ToList();

    /// <summary>The payment method's checkout component as the shop renders it (the checkout page leaves out a hidden method).</summary>
    public Task<string> PaymentInfo() => Run(async s =>
    {
        // A bare HttpContext in this scope, set on the accessor, lets services that read the
        // current request work outside a real request.
        var http = new DefaultHttpContext { RequestServices = s };
        s.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        // The helper must be contextualized with a ViewContext before InvokeAsync. NoView and
        // TextWriter.Null are there only to satisfy the ViewContext constructor.
        var helper = s.GetRequiredService<IViewComponentHelper>();
        ((IViewContextAware)helper).Contextualize(new ViewContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), new NoView(),
            new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary()),
            new TempDataDictionary(http, s.GetRequiredService<ITempDataProvider>()), TextWriter.Null, new HtmlHelperOptions()));
        await using var writer = new StringWriter();
        (await helper.InvokeAsync(typeof(NetopiaPaymentViewComponent))).WriteTo(writer, HtmlEncoder.Default);
        // The output is decoded so assertions can match plain text instead of HTML entities.
        return WebUtility.HtmlDecode(writer.ToString());
    });

    /// <summary>
    /// A placeholder view that renders nothing.
    /// </summary>
    private sealed class NoView : IView
    {
        public string Path => "";
        public Task RenderAsync(ViewContext context) => Task.CompletedTask;
    }

    /// <summary>A new customer (with addresses) browsing the shop.</summary>
    public Browser Customer()
    {
        // This uses the first stored address as a template and throws if there is none. Each
        // Copy() inserts a new row, so billing and shipping get distinct address ids.
        var template = Data.All<Address>()[0];
        Address Copy() => Data.Insert(new Address { FirstName = template.FirstName, LastName = template.LastName, Email = template.Email,
            CountryId = template.CountryId, StateProvinceId = template.StateProvinceId, City = template.City, Address1 = template.Address1,
            ZipPostalCode = template.ZipPostalCode, PhoneNumber = template.PhoneNumber });
        var customer = Data.Insert(new Customer { Email = template.Email, BillingAddressId = Copy().Id, ShippingAddressId = Copy().Id });
        // The Browser sets the customer's GUID as the .Nop.Customer cookie, so the shop treats its
        // requests as coming from this customer.
        return new Browser(this, customer);
    }

    /// <summary>Signs an IPN body as NETOPIA does (RS512 over header.payload; sub = base64 SHA-512 of the body).</summary>
    public static string Token(RSA key, byte[] body, string aud = Pos, string iss = "NETOPIA Payments", long expIn = 600)
    {
        // Base64url without padding, used for the JWT segments. The sub claim uses standard Base64
        // with padding instead.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signed = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS512", typ = "JWT" })) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(
            new { iss, aud, sub = Convert.ToBase64String(SHA512.HashData(body)), iat = now, exp = now + expIn }));
        // PKCS#1 v1.5 with SHA-512 is RS512. With the default expIn of 600, exp is iat + 600. An
        // expIn of -60 makes a token that expired a minute ago.
        return signed + "." + B64(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// The currency defaults to the transaction's own, so passing a different one builds a
    /// mismatching IPN.
    /// </summary>
    public static byte[] Ipn(NetopiaTransaction t, int status, decimal amount, string currency = null) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        payment = new { method = "card", ntpID = t.NtpId, status, amount, currency = currency ?? t.CurrencyCode, code = "00", message = "Approved" },
        order = new { orderID = t.NetopiaOrderId }
    });

    /// <summary>An https URL on a loopback port that nothing listens on: NETOPIA unreachable.</summary>
    public static string UnreachableUrl()
    {
        // Port 0 makes the OS assign a free port. Stopping the listener leaves that port with
        // nothing listening.
        var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        return $"https://127.0.0.1:{port}";
    }

    /// <summary>NETOPIA's own view of a payment (status API).</summary>
    public async Task<JsonNode> NetopiaStatus(string ntpId) =>
        JsonNode.Parse((await NetopiaApi(NetopiaDefaults.StatusPath, $$"""{"ntpID":"{{ntpId}}"}""")).Html)!["payment"];

    /// <summary>Calls NETOPIA's API as the shop's API key.</summary>
    public async Task<Page> NetopiaApi(string path, string json)
    {
        // This Browser has no customer, so it sends no shop cookie. The absolute URL overrides its
        // BaseAddress, and the JSON body makes it a POST.
        using var browser = new Browser(this, null);
        return await browser.Go(SandboxUrl + "/" + path, json: json, headers: new Dictionary<string, string> { ["Authorization"] = ApiKey });
    }
}

/// <summary>
/// Url is the last request's URI after any redirects. Location is absolute and set only when the
/// last response carried one, which in practice means a 3xx seen with follow off. Html is the raw
/// body, which may be JSON, as NetopiaStatus uses it.
/// </summary>
public record Page(Uri Url, HttpStatusCode Status, string Html, Uri Location)
{
    public string Text => WebUtility.HtmlDecode(Html);
}

/// <summary>A browser: keeps cookies, trusts the sandbox's certificate only, follows redirects when asked.</summary>
public sealed class Browser : IDisposable
{
    private readonly Shop _shop;
    private readonly HttpClient _http;
    public Customer Customer { get; }

    public Browser(Shop shop, Customer customer)
    {
        (_shop, Customer) = (shop, customer);
        // Automatic redirects are off so Go decides whether to follow them, and a caller can stop
        // at a 3xx to inspect Location. Cookies persist across every request.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() };
        // An https server is accepted only if its certificate's raw bytes equal the sandbox's. The
        // shop itself is plain http.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
            certificate != null && certificate.GetRawCertData().SequenceEqual(shop.Sandbox.Certificate.RawData);
        if (customer != null)
            handler.CookieContainer.Add(new Uri(shop.Url), new Cookie(".Nop.Customer", customer.CustomerGuid.ToString()));
        // BaseAddress lets relative paths resolve against the shop.
        _http = new HttpClient(handler) { BaseAddress = new Uri(shop.Url) };
    }

    public async Task<Page> Go(string url, IDictionary<string, string> form = null, bool follow = true, string json = null,
        IDictionary<string, string> headers = null)
    {
        // The request is a GET unless a form or JSON is given. If both are given, the JSON wins.
        var request = new HttpRequestMessage(form == null && json == null ? HttpMethod.Get : HttpMethod.Post, url)
        {
            Content = json != null ? new StringContent(json, Encoding.UTF8, "application/json") : form == null ? null : new FormUrlEncodedContent(form)
        };
        // TryAddWithoutValidation accepts values, such as a bare API key in Authorization, without
        // format checks.
        foreach (var (name, value) in headers ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        var response = await _http.SendAsync(request);
        // Each redirect is followed with a GET, and a relative Location is resolved against the
        // current request URI. There is no cap on hops.
        while (follow && (int)response.StatusCode is >= 300 and < 400)
            response = await _http.GetAsync(new Uri(response.RequestMessage!.RequestUri!, response.Headers.Location!));
        return new Page(response.RequestMessage!.RequestUri!, response.StatusCode, await response.Content.ReadAsStringAsync(),
            response.Headers.Location is { } l ? new Uri(response.RequestMessage.RequestUri!, l) : null);
    }

    /// <summary>
    /// With no pairs, the form is an empty dictionary, not null, so the request is still a POST
    /// with an empty body. Duplicate names throw in ToDictionary.
    /// </summary>
    public Task<Page> Post(string url, bool follow = true, params (string, string)[] form) =>
        Go(url, form.ToDictionary(f => f.Item1, f => f.Item2), follow);

    public async Task AddToCart(params int[] products)
    {
        foreach (var product in products)
            await Post($"/cart/add/{product}");
    }

    /// <summary>Checkout and "Confirm order" with the given products; ends on NETOPIA's card page (or wherever the shop sends).</summary>
    public async Task<(Order Order, Page Page)> PlaceOrder(params int[] products)
    {
        await AddToCart(products);
        await Go("/checkout");
        var page = await Post("/checkout/confirm");
        // This takes the customer's last order in the table. Last throws if confirm created none.
        // Customer must be non-null.
        return (_shop.Data.All<Order>().Last(o => o.CustomerId == Customer.Id), page);
    }

    /// <summary>Enters a card on NETOPIA's card page.</summary>
    public Task<Page> PayCard(Page cardPage, string card, bool follow = true) =>
        Post(cardPage.Url.ToString(), follow, ("card", card), ("expiry", "12/30"), ("cvv", "123"), ("name", "Ion Popescu"));

    /// <summary>The values a browser would post from the first form of a page.</summary>
    public static Dictionary<string, string> Form(string html)
    {
        var form = new Dictionary<string, string>();
        // The value of attribute name="..." in a tag, HTML-decoded, or null if the attribute is
        // absent.
        string Attr(string tag, string name) => Regex.Match(tag, $@"\b{name}=""([^""]*)""") is { Success: true } m ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        var inputs = Regex.Matches(html, @"<input[^>]*>").Select(m => m.Value).ToList();
        // Unchecked checkboxes and all password fields are left out. Checked inputs come last, so
        // a checked radio overrides its group's earlier entries: for radios a, b (checked), c, the
        // name ends as b.
        foreach (var input in inputs.Where(i => Attr(i, "type") is not ("checkbox" or "password")).Concat(inputs.Where(i => i.Contains("checked"))))
            form[Attr(input, "name")!] = Attr(input, "value") ?? "";
        // The leading line break is dropped, as browsers do for textarea content.
        foreach (Match m in Regex.Matches(html, @"<textarea[^>]*name=""([^""]*)""[^>]*>([^<]*)</textarea>"))
            form[m.Groups[1].Value] = WebUtility.HtmlDecode(m.Groups[2].Value).TrimStart('\r', '\n');
        // Singleline lets options span lines. The pattern requires selected="selected" before
        // value. With no selected option, Groups[1].Value is "", so the field posts empty.
        foreach (Match m in Regex.Matches(html, @"<select[^>]*name=""([^""]*)""[^>]*>(.*?)</select>", RegexOptions.Singleline))
            form[m.Groups[1].Value] = Regex.Match(m.Groups[2].Value, @"<option selected=""selected"" value=""([^""]*)""").Groups[1].Value;
        return form;
    }

    /// <summary>
    /// Disposing the client also disposes its handler and cookies.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

// One test for each job the plug-in does, driven through the shop's pages and NETOPIA's card page.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Payments.NETOPIAPayments;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Configuration;
using Npgsql;
using Xunit;

namespace MelveVoNETOPIAPayments.Tests;

/// <summary>
/// Both test classes join the "shop" collection, so xUnit hands them the same Shop fixture and
/// never runs them in parallel. Settings one test changes stay in place for the next, which is why
/// most tests call shop.Configure before doing anything else.
/// </summary>
[Collection("shop")]
public class JobTests(Shop shop)
{
    /// <summary>
    /// Three card numbers, used as their names suggest: Paid ends in a paid order, AuthorizedOnly
    /// in an authorized one that Capture and Void need, and Declined in a declined payment.
    /// </summary>
    private const string Paid = "4111111111111111", AuthorizedOnly = "5555555555554444", Declined = "4000000000000002";
    private const string Configure = "/Admin/NetopiaPaymentSettings/Configure";

    /// <summary>
    /// Loads the settings afresh through a service scope on every call. Assertions therefore see
    /// what the plug-in stored, not what a page displayed.
    /// </summary>
    private Task<NetopiaPaymentSettings> Settings() => shop.Run(s => s.GetRequiredService<ISettingService>().LoadSettingAsync<NetopiaPaymentSettings>());

    /// <summary>
    /// Places an order, pays it with the given card and returns the browser without disposing it.
    /// Callers dispose it themselves and go on using the same browser on the admin order pages.
    /// </summary>
    private async Task<(Browser Customer, Order Order)> PaidOrder(string card, params int[] products)
    {
        var customer = shop.Customer();
        var (order, page) = await customer.PlaceOrder(products);
        await customer.PayCard(page, card);
        return (customer, order);
    }

    /// <summary>
    /// Uninstalls the plug-in and checks what stays behind, then reinstalls it in a finally block,
    /// so the shared shop is never left without the plug-in even if an assertion fails.
    /// </summary>
    [Fact]
    public async Task InstallAndUninstall()
    {
        using var admin = shop.Customer();
        // Counts the plug-in's tables in the database by name pattern. The query's result comes
        // back as a bigint, hence the cast to long in Count.
        var tables = "select count(*) from information_schema.tables where table_name ilike 'zendatra_netopia%'";
        async Task<long> Count()
        {
            await using var connection = new NpgsqlConnection(shop.Services.GetRequiredService<IConfiguration>().GetConnectionString("Nop"));
            await connection.OpenAsync();
            return (long)(await new NpgsqlCommand(tables, connection).ExecuteScalarAsync())!;
        }
        // The trial start is read before uninstalling so it can be compared after the reinstall.
        var trialStarted = (await Settings()).TrialStartUtc;
        try
        {
            var page = await admin.Post("/Admin/Plugins/false", true, ("systemName", ""));
            Assert.Contains("The plug-in has been uninstalled.", page.Text);
            Assert.False(shop.Data.Plugins.Single().Installed);
            // After uninstalling, the only key left under the plug-in's settings prefix is the
            // trial start. Every other setting, the schedule task, the locale resources and both
            // tables must be gone.
            Assert.Equal(["netopiapaymentsettings.trialstartutc"], shop.Data.Settings.Keys.Select(k => k.Key).Where(k => k.StartsWith("netopiapaymentsettings.")));
            Assert.DoesNotContain(shop.Data.All<ScheduleTask>(), t => t.Type == NetopiaDefaults.TaskType);
            Assert.DoesNotContain(shop.Data.LocaleResources.Keys, k => k.Name == "plugins.melvevo.netopiapayments.paybutton");
            Assert.Equal(0, await Count());
            // With the plug-in uninstalled, a cart in checkout must find no payment method at all.
            await admin.AddToCart(Shop.Mug);
            Assert.Contains("No payment method is available", (await admin.Go("/checkout")).Text);
        }
        finally
        {
            await admin.Post("/Admin/Plugins/true", true, ("systemName", ""));
        }
        Assert.True(shop.Data.Plugins.Single().Installed);
        // Reinstalling recreates both tables, the schedule task with its default name, interval
        // and enabled flag, and the default settings.
        Assert.Equal(2, await Count());
        var task = Assert.Single(shop.Data.All<ScheduleTask>(), t => t.Type == NetopiaDefaults.TaskType);
        Assert.Equal((NetopiaDefaults.TaskName, NetopiaDefaults.TaskSeconds, true), (task.Name, task.Seconds, task.Enabled));
        var settings = await Settings();
        Assert.Equal((CreateOrderMode.BeforePayment, true, "RON,EUR,USD,GBP"), (settings.CreateOrderMode, settings.UseSandbox, settings.SupportedCurrencies));
        Assert.Equal(trialStarted, settings.TrialStartUtc); // a reinstallation does not start a new trial
        Assert.Contains("Configure</a>", (await admin.Go("/Admin")).Html);
    }

    /// <summary>
    /// The form deliberately holds messy values, to check how the save step normalizes each of
    /// them.
    /// </summary>
    [Fact]
    public async Task ConfigureAndSave()
    {
        // Sets a non-default description first, so the later blank input can be seen replacing it.
        await shop.Configure(s => s.Description = "Order {orderGuid}");
        using var admin = shop.Customer();
        var form = Browser.Form((await admin.Go(Configure)).Html);
        Assert.Equal((Shop.Pos, shop.SandboxUrl, "true"), (form["PosSignature"], form["ApiBaseUrlSandbox"], form["UseSandbox"]));
        // "eur; ron usd,EUR, x1" is saved as "EUR,RON,USD": it is split on semicolons, spaces and
        // commas and uppercased, the second EUR is dropped, "x1" is dropped, and first-seen order
        // is kept.
        form["SupportedCurrencies"] = "eur; ron usd,EUR, x1";
        // An http URL is refused: the default live URL is stored instead, and the page says why.
        form["ApiBaseUrlLive"] = "http://live.example";
        // A blank description falls back to "Payment {orderGuid}".
        form["Description"] = " ";
        form["CreateOrderModeId"] = "2";
        // An empty POS signature does not wipe the stored credentials. The page still warns that
        // both the signature and the key are needed.
        form["PosSignature"] = "";
        form["save"] = "save";
        var saved = await admin.Go(Configure, form);
        Assert.Equal(System.Net.HttpStatusCode.OK, saved.Status);

        var settings = await Settings();
        Assert.Equal("EUR,RON,USD", settings.SupportedCurrencies);
        Assert.Equal(NetopiaDefaults.ApiBaseUrlLiveDefault, settings.ApiBaseUrlLive);
        Assert.Equal("Payment {orderGuid}", settings.Description);
        Assert.Equal(CreateOrderMode.AfterPayment, settings.CreateOrderMode);
        // The API key, sandbox URL and sandbox flag keep their configured values.
        Assert.Equal((Shop.ApiKey, shop.SandboxUrl, true), (settings.ApiKey, settings.ApiBaseUrlSandbox, settings.UseSandbox));
        Assert.Contains("The plug-in's settings have been saved.", saved.Text);
        Assert.Contains("The API base URL 'http://live.example' is not a valid https URL", saved.Text);
        Assert.Contains("Enter the POS signature and the API key to take card payments.", saved.Text);
    }

    /// <summary>
    /// The connection test uses whatever the form holds at that moment and stores nothing.
    /// </summary>
    [Fact]
    public async Task TestConnection()
    {
        await shop.Configure();
        using var admin = shop.Customer();
        var form = Browser.Form((await admin.Go(Configure)).Html);
        form["testconnection"] = "testconnection";
        Assert.Contains("NETOPIA is reachable and accepts the API key", (await admin.Go(Configure, form)).Text);

        // A wrong key is tried only through the form. The stored key must stay the configured one
        // afterwards.
        form["ApiKey"] = "wrong-key";
        Assert.Contains("The connection to NETOPIA failed: 401 invalid or missing API key", (await admin.Go(Configure, form)).Text);
        Assert.Equal(Shop.ApiKey, (await Settings()).ApiKey);
    }

    /// <summary>
    /// The log is only written when debug information is on, so that is switched on before the
    /// connection test fills it.
    /// </summary>
    [Fact]
    public async Task GetAndClearTheLog()
    {
        await shop.Configure(s => s.showDebugInfo = true);
        using var admin = shop.Customer();
        var form = Browser.Form((await admin.Go(Configure)).Html);
        form["testconnection"] = "testconnection";
        await admin.Go(Configure, form);

        var log = await admin.Go("/Admin/NetopiaPaymentSettings/GetLogFile", follow: false);
        Assert.Equal(System.Net.HttpStatusCode.OK, log.Status);
        Assert.Contains("Connection test header HTTP 404", log.Html);
        // The Authorization header shows up in the log masked, and the full API key must appear
        // nowhere in it.
        Assert.Contains("Authorization: sa****ey", log.Html);
        Assert.DoesNotContain(Shop.ApiKey, log.Html);

        // Clearing the log answers with a redirect to the shop's log list. From then on, asking
        // for the log file also redirects there instead of answering 200.
        var cleared = await admin.Go("/Admin/NetopiaPaymentSettings/ClearLogFile", follow: false);
        Assert.Equal("/Admin/Log/List", cleared.Location!.AbsolutePath);
        Assert.Equal("/Admin/Log/List", (await admin.Go("/Admin/NetopiaPaymentSettings/GetLogFile", follow: false)).Location!.AbsolutePath);
    }

    [Fact]
    public async Task LicenceStatusWarningAndRefusedTrialExtension()
    {
        await shop.Configure();
        using var admin = shop.Customer();
        var started = (await Settings()).TrialStartUtc;
        var page = await admin.Go(Configure);
        Assert.Contains("<td>Unregistered</td>", page.Html);
        // An unregistered copy shows its trial end as the stored start plus 30 days, in UTC.
        Assert.Contains(started.AddDays(30).ToString("yyyy-MM-dd HH:mm") + " UTC", page.Text);
        Assert.Contains("No warnings.", (await admin.Go("/Admin/Warnings")).Text);

        // The licence server refuses the extension. The action redirects back to the configuration
        // page with the refusal, and the stored trial start stays unchanged.
        var extend = await admin.Go("/Admin/NetopiaPaymentSettings/ExtendTrial");
        Assert.Equal(Configure, extend.Url.AbsolutePath);
        Assert.Contains("The licence server refused the request: trial refused", extend.Text);
        Assert.Equal(started, (await Settings()).TrialStartUtc);

        // The trial is aged to 31 days to force the expired state, and the finally block puts the
        // original start back for later tests.
        try
        {
            await shop.Configure(s => s.TrialStartUtc = DateTime.UtcNow.AddDays(-31));
            Assert.Contains("<td>TrialExpired</td>", (await admin.Go(Configure)).Html);
            Assert.Contains("The trial period ended on", (await admin.Go("/Admin/Warnings")).Text);
            await admin.AddToCart(Shop.Ebook);
            // With the trial expired, checkout offers no card payment and explains why.
            Assert.Contains("card payments are unavailable until the plug-in is registered", (await admin.Go("/checkout")).Text);
        }
        finally
        {
            await shop.Configure(s => s.TrialStartUtc = started);
        }
    }

    /// <summary>
    /// In the default before-payment mode, checkout shows the shop's own Confirm order button and
    /// no separate netopia-pay button.
    /// </summary>
    [Fact]
    public async Task CheckoutComponent()
    {
        await shop.Configure();
        using var customer = shop.Customer();
        await customer.AddToCart(Shop.Mug);
        var checkout = (await customer.Go("/checkout")).Text;
        Assert.Contains("Payment method: NETOPIA Payments", checkout);
        Assert.Contains("Pay by card through NETOPIA Payments", checkout);
        Assert.Contains("You will be sent to the NETOPIA Payments page to pay by card.", checkout);
        Assert.DoesNotContain("id=\"netopia-pay\"", checkout);
        Assert.Contains("Confirm order", checkout);

        // Without a POS signature the method is hidden from checkout, and the payment info says it
        // is not configured.
        await shop.Configure(s => s.PosSignature = "");
        Assert.Contains("No payment method is available", (await customer.Go("/checkout")).Text);
        Assert.Contains("Card payment through NETOPIA is not configured yet.", await shop.PaymentInfo());

        // Limiting currencies to EUR hides the method for this RON cart, and the payment info
        // names RON as the cause.
        await shop.Configure(s => s.SupportedCurrencies = "EUR");
        Assert.Contains("No payment method is available", (await customer.Go("/checkout")).Text);
        Assert.Contains("Card payment through NETOPIA is not available in RON.", await shop.PaymentInfo());
    }

    /// <summary>
    /// Mug plus ebook cost 64.90 RON; the mug alone is 39.90, as another test shows. That full
    /// amount must reach the card page and then the transaction.
    /// </summary>
    [Fact]
    public async Task PayOrderPlacedBeforePayment()
    {
        await shop.Configure();
        using var customer = shop.Customer();
        var (order, card) = await customer.PlaceOrder(Shop.Mug, Shop.Ebook);
        Assert.StartsWith(shop.SandboxUrl + "/pay/", card.Url.ToString());
        Assert.Contains("64.90 RON", card.Html);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);

        // Paying on the card page brings the customer back to the order details with the order
        // Paid. The capture transaction ID is set to NETOPIA's NtpId.
        var back = await customer.PayCard(card, Paid);
        Assert.Equal($"{shop.Url}/orderdetails/{order.Id}", back.Url.ToString());
        Assert.Contains("<td id=\"payment-status\">Paid</td>", back.Html);
        var transaction = Assert.Single(await shop.Transactions(order.OrderGuid));
        Assert.Equal((NetopiaTransactionStatus.Paid, order.Id, 64.90m), (transaction.Status, transaction.OrderId, transaction.Amount));
        Assert.Equal(transaction.NtpId, order.CaptureTransactionId);
    }

    /// <summary>
    /// In after-payment mode, no order exists until NETOPIA confirms the payment.
    /// </summary>
    [Fact]
    public async Task PayFromCartOrderCreatedAfterPayment()
    {
        await shop.Configure(s => s.CreateOrderMode = CreateOrderMode.AfterPayment);
        using var customer = shop.Customer();
        await customer.AddToCart(Shop.Shirt);
        var checkout = await customer.Go("/checkout");
        var form = Browser.Form(checkout.Html);
        // The start URL comes from the data-url attribute of the netopia-pay element on the
        // checkout page.
        var start = System.Text.RegularExpressions.Regex.Match(checkout.Html, "id=\"netopia-pay\" data-url=\"([^\"]+)\"").Groups[1].Value;
        Assert.Equal($"{shop.Url}/{NetopiaDefaults.StartPaymentRoute}", start);

        // Starting needs the terms acceptance and the antiforgery token taken from the checkout
        // form. The answer is JSON carrying the NETOPIA redirect URL.
        var answer = await customer.Post(start, true, ("termsAccepted", "true"), ("__RequestVerificationToken", form["__RequestVerificationToken"]));
        var paymentUrl = JsonNode.Parse(answer.Html)!["redirectUrl"]!.ToString();
        Assert.StartsWith(shop.SandboxUrl + "/pay/", paymentUrl);
        // Starting a payment creates no order for this customer.
        Assert.DoesNotContain(shop.Data.All<Order>(), o => o.CustomerId == customer.Customer.Id);

        var back = await customer.PayCard(await customer.Go(paymentUrl), Paid);
        // Paying creates exactly one order: paid, totalling 89 for the shirt, linked to an
        // after-payment transaction, with the customer's cart emptied.
        var order = Assert.Single(shop.Data.All<Order>(), o => o.CustomerId == customer.Customer.Id);
        Assert.Equal($"{shop.Url}/orderdetails/{order.Id}", back.Url.ToString());
        Assert.Equal((PaymentStatus.Paid, 89m), (order.PaymentStatus, order.OrderTotal));
        var transaction = Assert.Single(await shop.Transactions(order.OrderGuid));
        Assert.Equal((CreateOrderMode.AfterPayment, order.Id, NetopiaTransactionStatus.Paid), (transaction.Mode, transaction.OrderId, transaction.Status));
        Assert.DoesNotContain(shop.Data.All<ShoppingCartItem>(), i => i.CustomerId == customer.Customer.Id);
    }

    /// <summary>
    /// A decline leaves the order pending and the transaction Declined. The return page shows
    /// NETOPIA's reason and links back to the order.
    /// </summary>
    [Fact]
    public async Task ReturnAfterDecline()
    {
        await shop.Configure();
        using var customer = shop.Customer();
        var (order, card) = await customer.PlaceOrder(Shop.Mug);
        var back = await customer.PayCard(card, Declined);
        Assert.Contains("The payment was declined: Card declined.", back.Text);
        Assert.Contains($"href=\"/orderdetails/{order.Id}\"", back.Html);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Equal(NetopiaTransactionStatus.Declined, (await shop.Transactions(order.OrderGuid)).Single().Status);
    }

    [Fact]
    public async Task ReturnAfterCancel()
    {
        await shop.Configure();
        using var customer = shop.Customer();
        var (order, card) = await customer.PlaceOrder(Shop.Mug);
        // The Cancel link is read from the card page's HTML, so its URL is HTML-decoded before it
        // is followed.
        var cancel = System.Text.RegularExpressions.Regex.Match(card.Html, "<a href=\"([^\"]+)\">Cancel</a>").Groups[1].Value;
        var back = await customer.Go(System.Net.WebUtility.HtmlDecode(cancel));
        Assert.Contains("The payment was cancelled.", back.Text);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        // After cancelling, NETOPIA is expected to report status 1 for the authorization
        // transaction code, and the order stays pending.
        Assert.Equal(1, (await shop.NetopiaStatus(order.AuthorizationTransactionCode))!["status"]!.GetValue<int>());
    }

    [Fact]
    public async Task ReturnWhileStillPending()
    {
        await shop.Configure();
        using var customer = shop.Customer();
        var (order, card) = await customer.PlaceOrder(Shop.Mug);
        // The return handler is opened before any payment, as if NETOPIA redirected back early.
        var pending = await customer.Go($"/{NetopiaDefaults.ReturnHandlerRoute}?customerGuid={customer.Customer.CustomerGuid}&orderGuid={order.OrderGuid}");
        Assert.Contains("Your payment is being confirmed.", pending.Text);
        // The pending page refreshes itself after 3 seconds, and its refresh URL counts the
        // attempt, starting at 1.
        var refresh = System.Text.RegularExpressions.Regex.Match(pending.Text, "content=\"3;url=([^\"]+)\"").Groups[1].Value;
        Assert.Contains("attempt=1", refresh);

        // The card is paid without following NETOPIA's redirect. Only the later refresh brings the
        // customer to the order details, by then paid.
        await customer.PayCard(card, Paid, follow: false);
        var back = await customer.Go(refresh);
        Assert.Equal($"{shop.Url}/orderdetails/{order.Id}", back.Url.ToString());
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
    }

    /// <summary>
    /// The IPN endpoint checks the token in the IPN header against the configured public key and
    /// the body before it touches the order.
    /// </summary>
    [Fact]
    public async Task Ipn()
    {
        using var key = RSA.Create(2048);
        await shop.Configure(s => s.PublicKey = key.ExportSubjectPublicKeyInfoPem());
        using var customer = shop.Customer();
        var (order, _) = await customer.PlaceOrder(Shop.Mug);
        var transaction = (await shop.Transactions(order.OrderGuid)).Single();
        // The notification body reports status 3 with the transaction's exact amount.
        var body = Shop.Ipn(transaction, 3, transaction.Amount);
        Task<Page> Send(byte[] sent, string token) => customer.Go("/" + NetopiaDefaults.IpnRoute, json: Encoding.UTF8.GetString(sent),
            headers: new Dictionary<string, string> { [NetopiaDefaults.IpnHeaderName] = token });

        using var other = RSA.Create(2048);
        // A token signed by another key is refused with 400 and an error body that carries
        // errorType 2.
        var refused = await Send(body, Shop.Token(other, body));
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, refused.Status);
        Assert.Contains("\"errorType\":2,\"errorCode\":268435713", refused.Html);
        // A body with 30 less, sent with a token made for the original body, is refused, because
        // the token binds a hash of the body it was made for. The order stays pending after both
        // refusals.
        var tampered = Shop.Ipn(transaction, 3, transaction.Amount - 30);
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, (await Send(tampered, Shop.Token(key, body))).Status);
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);

        // The genuine notification is acknowledged with errorType 0 and an empty message. The
        // order becomes Paid, with an order note naming IPN as the source.
        var accepted = await Send(body, Shop.Token(key, body));
        Assert.Equal(System.Net.HttpStatusCode.OK, accepted.Status);
        Assert.Equal("{\"errorType\":0,\"errorCode\":null,\"errorMessage\":\"\"}", accepted.Html);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Contains(shop.Notes(order.Id), n => n.Contains("Source: IPN"));
    }

    /// <summary>
    /// Refunds of 30 and then 59 use up the shirt's 89 in two steps.
    /// </summary>
    [Fact]
    public async Task RefundPartiallyThenTheRest()
    {
        await shop.Configure();
        var (admin, order) = await PaidOrder(Paid, Shop.Shirt);
        using var _ = admin;
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        // The first partial refund leaves the order PartiallyRefunded with 30 refunded.
        await admin.Post($"/Admin/Orders/{order.Id}/partialrefund", true, ("amountToRefund", "30.00"));
        Assert.Equal((PaymentStatus.PartiallyRefunded, 30m), (order.PaymentStatus, order.RefundedAmount));

        var page = await admin.Post($"/Admin/Orders/{order.Id}/partialrefund", true, ("amountToRefund", "59.00"));
        Assert.Contains($"Order #{order.Id}: partialrefund done.", page.Text);
        await Task.Delay(1500); // NETOPIA's credit notifications follow the answers
        Assert.Equal((PaymentStatus.Refunded, 89m), (order.PaymentStatus, order.RefundedAmount));
        var transaction = (await shop.Transactions(order.OrderGuid)).Single();
        Assert.Equal((NetopiaTransactionStatus.Refunded, 89m), (transaction.Status, transaction.RefundedAmount));
        // Once both refunds are in, NETOPIA is expected to report status 8 for the payment, and
        // the transaction is marked Refunded with 89 against it.
        Assert.Equal(8, (await shop.NetopiaStatus(transaction.NtpId))!["status"]!.GetValue<int>());
    }

    [Fact]
    public async Task Capture()
    {
        await shop.Configure();
        // The AuthorizedOnly card leaves the order Authorized, which is what makes the admin
        // Capture button appear.
        var (admin, order) = await PaidOrder(AuthorizedOnly, Shop.Mug);
        using var _ = admin;
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        Assert.Contains(">Capture</button>", (await admin.Go($"/Admin/Orders/{order.Id}")).Html);
        await admin.Post($"/Admin/Orders/{order.Id}/capture");
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        await Task.Delay(1500); // NETOPIA's notification follows the answer
        var transaction = (await shop.Transactions(order.OrderGuid)).Single();
        // A capture marks both the order and the transaction Paid and stores the NtpId as the
        // capture transaction ID. NETOPIA is then expected to report status 3.
        Assert.Equal((NetopiaTransactionStatus.Paid, transaction.NtpId), (transaction.Status, order.CaptureTransactionId));
        Assert.Equal(3, (await shop.NetopiaStatus(transaction.NtpId))!["status"]!.GetValue<int>());
    }

    [Fact]
    public async Task Void()
    {
        await shop.Configure();
        // Voiding also needs an authorized order. After it, NETOPIA is expected to report status 4
        // for the authorization code.
        var (admin, order) = await PaidOrder(AuthorizedOnly, Shop.Mug);
        using var _ = admin;
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);
        await admin.Post($"/Admin/Orders/{order.Id}/void");
        Assert.Equal(PaymentStatus.Voided, order.PaymentStatus);
        Assert.Equal(4, (await shop.NetopiaStatus(order.AuthorizationTransactionCode))!["status"]!.GetValue<int>());
    }

    /// <summary>
    /// Runs once in each create-order mode. In both, PlaceOrder creates the order first, so a retry
    /// applies to an existing order.
    /// </summary>
    [Theory]
    [InlineData(CreateOrderMode.BeforePayment)]
    [InlineData(CreateOrderMode.AfterPayment)] // the shop's own "Confirm order" beside "Pay by card"
    public async Task ResumePendingOrderPayment(CreateOrderMode mode)
    {
        await shop.Configure(s => s.CreateOrderMode = mode);
        using var customer = shop.Customer();
        var (order, first) = await customer.PlaceOrder(Shop.Ebook);
        Assert.StartsWith(shop.SandboxUrl + "/pay/", first.Url.ToString());
        Assert.Contains("Retry payment", (await customer.Go($"/orderdetails/{order.Id}")).Text);

        // A retry starts a second NETOPIA payment on a new card page URL.
        var card = await customer.Post($"/orderdetails/{order.Id}/retrypayment");
        Assert.StartsWith(shop.SandboxUrl + "/pay/", card.Url.ToString());
        Assert.NotEqual(first.Url, card.Url);
        await customer.PayCard(card, Paid);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        var transactions = await shop.Transactions(order.OrderGuid);
        // The transactions are listed newest first: the retried payment is Paid, while the first
        // one is left Started. Once paid, the Retry payment link disappears.
        Assert.Equal([NetopiaTransactionStatus.Paid, NetopiaTransactionStatus.Started], transactions.Select(t => t.Status));
        Assert.DoesNotContain("Retry payment", (await customer.Go($"/orderdetails/{order.Id}")).Text);
    }

    [Fact]
    public async Task ReconcileTask()
    {
        // A foreign public key makes the shop refuse NETOPIA's notification, so only the reconcile
        // task can settle the paid order.
        using var other = RSA.Create(2048);
        await shop.Configure(s => s.PublicKey = other.ExportSubjectPublicKeyInfoPem()); // NETOPIA's notification gets refused
        using var customer = shop.Customer();
        var (paid, card) = await customer.PlaceOrder(Shop.Mug);
        await customer.PayCard(card, Paid, follow: false);
        Assert.Equal(PaymentStatus.Pending, paid.PaymentStatus);
        var (abandoned, _) = await customer.PlaceOrder(Shop.Ebook);
        await shop.Run(async s =>
        {
            var service = s.GetRequiredService<MelveVo.Plugin.Payments.NETOPIAPayments.Services.INetopiaTransactionService>();
            // Ages the two transactions: 11 minutes for the paid order and 49 hours for the
            // abandoned one. The assertions after the run show the first is checked and paid,
            // while the second is marked Expired with its order left pending.
            foreach (var (order, age) in new[] { (paid, TimeSpan.FromMinutes(11)), (abandoned, TimeSpan.FromHours(49)) })
            {
                var transaction = (await service.GetTransactionsByOrderGuidAsync(order.OrderGuid)).Single();
                transaction.CreatedOnUtc = DateTime.UtcNow - age;
                await service.UpdateTransactionAsync(transaction);
            }
            // Run needs a function with a result, so this one returns 0.
            return 0;
        });

        var task = shop.Data.All<ScheduleTask>().Single(t => t.Type == NetopiaDefaults.TaskType);
        var page = await customer.Post($"/Admin/Tasks/{task.Id}/run");
        Assert.Contains($"Task '{NetopiaDefaults.TaskName}' has run (succeeded)", page.Text);
        Assert.Equal(PaymentStatus.Paid, paid.PaymentStatus);
        // An order note names auto as the source of the payment settled by the task.
        Assert.Contains(shop.Notes(paid.Id), n => n.Contains("Source: auto"));
        Assert.Equal(NetopiaTransactionStatus.Paid, (await shop.Transactions(paid.OrderGuid)).Single().Status);
        Assert.Equal(NetopiaTransactionStatus.Expired, (await shop.Transactions(abandoned.OrderGuid)).Single().Status);
        Assert.Equal(PaymentStatus.Pending, abandoned.PaymentStatus);

        // a refund NETOPIA could not be reached for, credited there later: the next run confirms it and counts it on the payment
        await shop.Configure(s => (s.PublicKey, s.ApiBaseUrlSandbox) = (other.ExportSubjectPublicKeyInfoPem(), Shop.UnreachableUrl()));
        // With the sandbox URL unreachable, the refund request cannot be sent and waits in the
        // plug-in's records.
        await customer.Post($"/Admin/Orders/{paid.Id}/partialrefund", true, ("amountToRefund", "10.00"));
        // This call sets only the foreign key. The task can reach NETOPIA again afterwards, yet
        // NETOPIA's credit notification is still refused.
        await shop.Configure(s => s.PublicKey = other.ExportSubjectPublicKeyInfoPem());
        var ntpId = (await shop.Transactions(paid.OrderGuid)).Single().NtpId;
        // Issues the credit at NETOPIA directly, as if the waiting request had gone through there.
        Assert.Equal(System.Net.HttpStatusCode.OK, (await shop.NetopiaApi(NetopiaDefaults.CreditPath, $$"""{"ntpID":"{{ntpId}}","amount":10}""")).Status);
        var refund = await shop.Run(async s =>
        {
            var service = s.GetRequiredService<MelveVo.Plugin.Payments.NETOPIAPayments.Services.INetopiaTransactionService>();
            var refund = (await service.GetRefundsByOrderIdAsync(paid.Id)).Single();
            // The refund is aged to 31 minutes before the task runs. The task then confirms it,
            // marking it Completed and counting 10 on the transaction, whose status stays Paid.
            refund.CreatedOnUtc = DateTime.UtcNow.AddMinutes(-31);
            await service.UpdateRefundAsync(refund);
            await customer.Post($"/Admin/Tasks/{task.Id}/run");
            return (await service.GetRefundsByOrderIdAsync(paid.Id)).Single();
        });
        Assert.Equal(NetopiaRefundStatus.Completed, refund.Status);
        var transaction = (await shop.Transactions(paid.OrderGuid)).Single();
        Assert.Equal((NetopiaTransactionStatus.Paid, 10m), (transaction.Status, transaction.RefundedAmount));
    }
}

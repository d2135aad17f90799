// The rules the jobs rest on: notification token checks, amounts, the confirm path, refunds, NETOPIA errors, order IDs.
using System.Net;
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.NETOPIAPayments;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain;
using MelveVo.Plugin.Payments.NETOPIAPayments.Domain.Api;
using MelveVo.Plugin.Payments.NETOPIAPayments.Helpers;
using MelveVo.Plugin.Payments.NETOPIAPayments.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Xunit;

namespace MelveVoNETOPIAPayments.Tests;

[Collection("shop")]
public class RuleTests(Shop shop)
{
    /// <summary>
    /// Calls the payment manager directly with NETOPIA status 3, the transaction's IDs and
    /// currency, and the given amount, under the source name IPN, without any token.
    /// </summary>
    private Task<NetopiaConfirmResult> Confirm(NetopiaTransaction t, decimal amount) => shop.Run(s =>
        s.GetRequiredService<INetopiaPaymentManager>().ProcessConfirmedPaymentAsync(t, new NetopiaPaymentData
        {
            NetopiaStatus = 3, NtpId = t.NtpId, NetopiaOrderId = t.NetopiaOrderId, Amount = amount, Currency = t.CurrencyCode
        }, "IPN"));

    /// <summary>
    /// Fails the test unless the order has exactly one NETOPIA transaction.
    /// </summary>
    private async Task<NetopiaTransaction> Single(Order order) => Assert.Single(await shop.Transactions(order.OrderGuid));

    [Fact]
    public void JwtChecks()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var body = "{\"payment\":{\"status\":3}}"u8.ToArray();
        // Every check uses the test POS as audience, the IPN issuer and the configured leeway,
        // measured against the current time. The body defaults to the one the tokens were made
        // for.
        NetopiaJwtHelper.Result Verify(string token, byte[] sent = null) => NetopiaJwtHelper.Verify(token, sent ?? body, Shop.Pos,
            key.ExportSubjectPublicKeyInfoPem(), NetopiaDefaults.IpnIssuer, NetopiaDefaults.IpnExpLeewaySeconds, DateTime.UtcNow);

        var valid = Verify(Shop.Token(key, body));
        Assert.True(valid.IsValid, valid.Error);
        Assert.Equal(("RS512", Shop.Pos), (valid.Algorithm, valid.Audience));
        Assert.True(Verify(Shop.Token(key, body, expIn: -200)).IsValid); // expired, but within the leeway
        Assert.Equal("Error verifying signature!", Verify(Shop.Token(other, body)).Error);
        var parts = Shop.Token(key, body).Split('.');
        // Puts the payload of a token made for another audience between a valid header and
        // signature. The signature no longer matches, so the signature check fails before the
        // audience is even looked at.
        Assert.Equal("Error verifying signature!", Verify(string.Join('.', parts[0], Shop.Token(key, body, aud: "X").Split('.')[1], parts[2])).Error);
        Assert.StartsWith("Bad token issuer", Verify(Shop.Token(key, body, iss: "Someone else")).Error);
        Assert.StartsWith("Mismatched audience", Verify(Shop.Token(key, body, aud: "OTHER-POS")).Error);
        // A body that differs from the one hashed into the token fails the subject hash check.
        Assert.StartsWith("Subject hash", Verify(Shop.Token(key, body), "{\"payment\":{\"status\":5}}"u8.ToArray()).Error);
        // With 200 seconds past expiry accepted and 400 refused, the leeway lies between the two.
        Assert.StartsWith("JWT expired", Verify(Shop.Token(key, body, expIn: -400)).Error);
        Assert.False(Verify("").IsValid);
        // A token with two parts instead of three fails the format check.
        Assert.Equal("Format JWT invalid!", Verify("a.b").Error);
    }

    [Fact]
    public async Task AmountsAndCurrency()
    {
        // Reuses a USD currency if the shop has one, or inserts one at rate 0.2237. Multi-currency
        // support then charges the order in the customer's currency.
        var usd = shop.Data.All<Currency>().FirstOrDefault(c => c.CurrencyCode == "USD") ?? shop.Data.Insert(new Currency { CurrencyCode = "USD", Rate = 0.2237m });
        await shop.Configure(s => s.SupportMultiCurrency = true);
        using var customer = shop.Customer();
        customer.Customer.CurrencyId = usd.Id;
        var (order, card) = await customer.PlaceOrder(Shop.Mug);
        Assert.Contains("8.93 USD", card.Html); // 39.90 RON x 0.2237 = 8.92563, charged with two decimals
        var transaction = await Single(order);
        Assert.Equal((8.93m, "USD"), (transaction.Amount, transaction.CurrencyCode));
        Assert.Equal(NetopiaConfirmState.Paid, (await Confirm(transaction, 8.934m)).State); // within the tolerance
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

        // Configuring without changes returns to a single-currency RON setup for the mismatch
        // case.
        await shop.Configure();
        using var other = shop.Customer();
        var (mismatched, _) = await other.PlaceOrder(Shop.Mug);
        transaction = await Single(mismatched);
        // One RON less than the transaction is refused outright: the state is Final, the
        // transaction is Rejected, the order stays pending, and the note quotes 38.90 RON received
        // against 39.90 RON expected.
        var result = await Confirm(transaction, transaction.Amount - 1);
        Assert.Equal(NetopiaConfirmState.Final, result.State);
        Assert.Equal(PaymentStatus.Pending, mismatched.PaymentStatus);
        Assert.Equal(NetopiaTransactionStatus.Rejected, (await Single(mismatched)).Status);
        Assert.Contains(shop.Notes(mismatched.Id), n => n.Contains("(38.90 RON) nu corespunde tranzacției (39.90 RON)"));
    }

    [Fact]
    public async Task ConfirmIsIdempotentAndLeavesPaidOrCancelledOrdersAlone()
    {
        await shop.Configure();
        using var customer = shop.Customer();
        var (order, _) = await customer.PlaceOrder(Shop.Mug);
        // After the retry, the order has two transactions; the newer one comes first in the list.
        await customer.Post($"/orderdetails/{order.Id}/retrypayment"); // a second NETOPIA payment for the same order
        var transactions = await shop.Transactions(order.OrderGuid);
        var (second, first) = (transactions[0], transactions[1]);

        Assert.Equal(NetopiaConfirmState.Paid, (await Confirm(first, first.Amount)).State);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        var notes = shop.Notes(order.Id).Count;
        // Confirming the same transaction again returns Paid for the same order and adds no note.
        var again = await Confirm(first, first.Amount);
        Assert.Equal((NetopiaConfirmState.Paid, order.Id), (again.State, again.Order.Id));
        Assert.Equal(notes, shop.Notes(order.Id).Count);

        // A second payment for an already paid order still answers Paid, but that transaction is
        // Rejected, a note records it, and nothing is refunded.
        Assert.Equal(NetopiaConfirmState.Paid, (await Confirm(second, second.Amount)).State);
        Assert.Equal(NetopiaTransactionStatus.Rejected, (await shop.Transactions(order.OrderGuid))[0].Status);
        Assert.Contains(shop.Notes(order.Id), n => n.Contains("comanda este deja plătită"));
        Assert.Equal((PaymentStatus.Paid, 0m), (order.PaymentStatus, order.RefundedAmount));

        var (cancelled, _) = await customer.PlaceOrder(Shop.Ebook);
        // Marks the order cancelled before its payment is confirmed. The confirmation then ends
        // Final with the transaction Rejected, and the order stays pending.
        cancelled.OrderStatus = OrderStatus.Cancelled;
        var transaction = await Single(cancelled);
        Assert.Equal(NetopiaConfirmState.Final, (await Confirm(transaction, transaction.Amount)).State);
        Assert.Equal(PaymentStatus.Pending, cancelled.PaymentStatus);
        Assert.Equal(NetopiaTransactionStatus.Rejected, (await Single(cancelled)).Status);
        Assert.Contains(shop.Notes(cancelled.Id), n => n.Contains("comanda este anulată"));
    }

    [Fact]
    public async Task RefundLimitsAndDoubleClick()
    {
        await shop.Configure();
        using var admin = shop.Customer();
        var (order, card) = await admin.PlaceOrder(Shop.Shirt);
        await admin.PayCard(card, "4111111111111111");
        await admin.Post($"/Admin/Orders/{order.Id}/partialrefund", true, ("amountToRefund", "30.00"));
        // Sending the same 30.00 again is refused as a duplicate, so only one 30 counts.
        var page = await admin.Post($"/Admin/Orders/{order.Id}/partialrefund", true, ("amountToRefund", "30.00"));
        Assert.Contains("PaymentNetopia.Refund.Error.Duplicate 30.00 RON", page.Text);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 30m), (order.PaymentStatus, order.RefundedAmount));
        Assert.Equal(30m, (await Single(order)).RefundedAmount);

        Task<RefundPaymentResult> Refund(decimal amount) => shop.Run(s => s.GetRequiredService<INetopiaPaymentManager>()
            .RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = amount, IsPartialRefund = true }));
        Assert.True((await Refund(500m)).Success); // more than was paid: only what remains is credited
        var transaction = await Single(order);
        Assert.Equal((89m, NetopiaTransactionStatus.Refunded), (transaction.RefundedAmount, transaction.Status));
        var refunds = await shop.Run(s => s.GetRequiredService<INetopiaTransactionService>().GetRefundsByOrderIdAsync(order.Id));
        Assert.Equal([30m, 59m], refunds.Select(r => r.Amount).Order());
        // Once nothing remains, even 10.00 is refused as exceeding the captured amount, and the
        // error quotes 0.00 RON left.
        Assert.StartsWith("PaymentNetopia.Refund.Error.ExceedsCaptured 10.00 RON / 0.00 RON", Assert.Single((await Refund(10m)).Errors));

        // NETOPIA unreachable: the refund waits as Requested; NETOPIA's later credit notification applies it to the order
        var (late, lateCard) = await admin.PlaceOrder(Shop.Shirt);
        await admin.PayCard(lateCard, "4111111111111111");
        // With NETOPIA unreachable, the admin refund is only recorded as Requested. The order
        // stays Paid with nothing refunded until NETOPIA's credit notification arrives.
        await shop.Configure(s => s.ApiBaseUrlSandbox = Shop.UnreachableUrl());
        await admin.Post($"/Admin/Orders/{late.Id}/partialrefund", true, ("amountToRefund", "20.00"));
        var waiting = Assert.Single(await shop.Run(s => s.GetRequiredService<INetopiaTransactionService>().GetRefundsByOrderIdAsync(late.Id)));
        Assert.Equal((NetopiaRefundStatus.Requested, 20m), (waiting.Status, waiting.Amount));
        Assert.Equal((PaymentStatus.Paid, 0m), (late.PaymentStatus, late.RefundedAmount));

        await shop.Configure();
        var credit = await shop.NetopiaApi(NetopiaDefaults.CreditPath, $$"""{"ntpID":"{{waiting.NtpId}}","amount":20}""");
        Assert.Equal(HttpStatusCode.OK, credit.Status);
        await Task.Delay(1500); // NETOPIA's credit notification follows the answer
        Assert.Equal((PaymentStatus.PartiallyRefunded, 20m), (late.PaymentStatus, late.RefundedAmount));
        Assert.Equal(20m, (await Single(late)).RefundedAmount);
    }

    /// <summary>
    /// A fake HTTP handler that also serves as the client factory. It replays the given answers in
    /// order and repeats the last one once they run out; Calls counts the requests, so with two
    /// answers the third request gets the second again.
    /// </summary>
    private sealed class Answers(params Func<HttpResponseMessage>[] answers) : HttpMessageHandler, IHttpClientFactory
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(answers[Math.Min(Calls++, answers.Length - 1)]());
        /// <summary>
        /// The handler is passed with disposeHandler false, so disposing a client leaves the shared
        /// handler and its count intact.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false);
    }

    /// <summary>
    /// Returns a factory rather than a message, so every request gets a response object of its own.
    /// </summary>
    private static Func<HttpResponseMessage> Answer(int status, string body, bool retryNow = false) => () =>
    {
        var answer = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) };
        // A zero Retry-After lets a retry follow at once, without slowing the test.
        if (retryNow)
            answer.Headers.RetryAfter = new(TimeSpan.Zero);
        return answer;
    };

    [Fact]
    public async Task NetopiaErrorMapping()
    {
        var settings = new NetopiaPaymentSettings { UseSandbox = true, ApiBaseUrlSandbox = "https://netopia.test", ApiKey = "key", PosSignature = Shop.Pos };
        async Task<(NetopiaException Error, int Calls)> Call(Func<NetopiaApiClient, Task> call, params Func<HttpResponseMessage>[] answers)
        {
            var handler = new Answers(answers);
            // Record.ExceptionAsync captures what the call throws. The cast leaves null when
            // nothing was thrown or the exception was of another type.
            var error = await Record.ExceptionAsync(() => call(new NetopiaApiClient(handler, settings, null)));
            return (error as NetopiaException, handler.Calls);
        }
        Task Start(NetopiaApiClient c) => c.StartAsync(settings, new NtpStartRequest());
        Task Status(NetopiaApiClient c) => c.GetStatusAsync(settings, new NtpStatusRequest { NtpId = "n1" });

        // Validation details may be objects with a JSON path and a detail, or plain strings. The
        // message joins them as "path: detail", separated by semicolons, after the status, title
        // and top-level detail.
        var (error, calls) = await Call(Start, Answer(400,
            """{"title":"Validation failed","detail":"Order invalid","details":[{"jsonPath":"$.order.amount","detail":"must be positive"},"posSignature unknown"]}"""));
        Assert.Equal((400, true, "Validation failed", 1), (error.Status, error.IsValidation, error.Title, calls));
        Assert.Equal("400 Validation failed: Order invalid: $.order.amount: must be positive; posSignature unknown.", error.Message);
        (error, _) = await Call(Start, Answer(422, """{"clientError":{"title":"Bad card","details":["expired"]}}"""));
        Assert.Equal("422 Bad card: expired", error.Message);
        (error, calls) = await Call(c => c.CreditAsync(settings, "n1", 5m), Answer(502, "Bad gateway"));
        Assert.Equal(("502 Bad gateway", 1), (error.Message, calls)); // a credit is never sent twice
        (error, calls) = await Call(Start, Answer(503, "busy"), Answer(200, "{}"));
        Assert.Equal((503, 1), (error.Status, calls));

        (error, calls) = await Call(Status, Answer(503, "busy"), Answer(200, """{"payment":{"status":3}}"""));
        Assert.Equal((null, 2), (error, calls)); // a status question is asked again after a server error
        (error, calls) = await Call(Status, Answer(501, "not here"));
        Assert.Equal((true, 1), (error.IsOperationUnavailable, calls));
        (error, calls) = await Call(Start, Answer(429, "slow down", retryNow: true), Answer(200, "{}"));
        Assert.Equal((null, 2), (error, calls));
        (error, _) = await Call(Status, Answer(404, """{"code":"404","message":"payment not found","detail":"payment not found"}"""));
        Assert.Equal((true, "404 payment not found"), (error.IsNotFound, error.Message));
    }

    [Fact]
    public async Task StartRenewsAnOrderIdNetopiaAlreadyHas()
    {
        await shop.Configure();
        using var customer = shop.Customer();
        var (first, _) = await customer.PlaceOrder(Shop.Mug);
        var used = (await Single(first)).NetopiaOrderId;
        // Hands the first order's NETOPIA order ID to the shop, and expects it cleared once the
        // second order's start has met it.
        Shop.ClashWith = used;
        var (second, card) = await customer.PlaceOrder(Shop.Ebook);
        Assert.Null(Shop.ClashWith);
        Assert.StartsWith(shop.SandboxUrl + "/pay/", card.Url.ToString());
        var transaction = await Single(second);
        Assert.NotEqual(used, transaction.NetopiaOrderId);
        // The second start gets a new NETOPIA order ID, made from the shop's order number and a
        // hyphen, and the payment still starts normally.
        Assert.StartsWith(second.CustomOrderNumber + "-", transaction.NetopiaOrderId);
        Assert.Equal(NetopiaTransactionStatus.Started, transaction.Status);
        Assert.Contains($"Order {transaction.NetopiaOrderId}:", card.Text);
    }
}

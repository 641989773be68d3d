using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public class BillingTests
{
    [Fact]
    public async Task CheckoutAnswersTheStandInsAddress()
    {
        var port = FreePort();
        var stub = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        stub.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("stubs", "stripe", "bin")), "StripeStandIn.dll"));
        stub.ArgumentList.Add("--urls");
        stub.ArgumentList.Add($"http://127.0.0.1:{port}");
        using var process = Process.Start(stub)!;
        try
        {
            using var cloud = new Cloud();
            var (_, code) = await cloud.NewCompany("Acme", "billing@acme.test");
            var (status, answer) = await cloud.Call(HttpMethod.Post, "/api/checkout/session", null, ("X-Company-Code", code));
            Assert.Equal((HttpStatusCode.BadRequest, "Stripe is not configured yet."), (status, answer.GetProperty("error").GetString()));

            Environment.SetEnvironmentVariable("STRIPE_SECRET_KEY", "sk_test_key");
            Environment.SetEnvironmentVariable("STRIPE_PRICE_2", "price_two");
            Environment.SetEnvironmentVariable("STRIPE_API_URL", $"http://127.0.0.1:{port}/");
            for (var tries = 0; tries < 100 && !CanConnect(port); tries++) await Task.Delay(100);
            (status, answer) = await cloud.Call(HttpMethod.Post, "/api/checkout/session", null, ("X-Company-Code", code));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Matches($@"^http://127\.0\.0\.1:{port}/c/pay/cs_test_\w+$", answer.GetProperty("url").GetString());
        }
        finally { process.Kill(); }
    }

    [Fact]
    public async Task SignedWebhookEventsSetTheCompanysBilling()
    {
        using var cloud = new Cloud(("STRIPE_WEBHOOK_SECRET", "whsec_test"));
        var (id, code) = await cloud.NewCompany("Acme");
        var completed = Event("checkout.session.completed", new { id = "cs_1", status = "complete", client_reference_id = id, customer = "cus_1", subscription = "sub_1" });
        Assert.Equal(HttpStatusCode.Unauthorized, await Webhook(cloud, completed, "whsec_other"));

        Assert.Equal(HttpStatusCode.OK, await Webhook(cloud, completed, "whsec_test"));
        var company = await Company(cloud, code);
        Assert.Equal(("active", "cus_1", "sub_1"), (company.GetProperty("subscriptionStatus").GetString(),
            company.GetProperty("stripeCustomerId").GetString(), company.GetProperty("stripeSubscriptionId").GetString()));

        await Webhook(cloud, Event("customer.subscription.updated", new { id = "sub_1", status = "canceled", customer = "cus_1" }), "whsec_test");
        Assert.Equal("paused", (await Company(cloud, code)).GetProperty("subscriptionStatus").GetString());
        await Webhook(cloud, Event("invoice.paid", new { id = "in_1", status = "paid", customer = "cus_1", subscription = "sub_1" }), "whsec_test");
        Assert.Equal("active", (await Company(cloud, code)).GetProperty("subscriptionStatus").GetString());
    }

    private static string Event(string type, object data) => JsonSerializer.Serialize(new { type, data = new { @object = data } });

    private static async Task<HttpStatusCode> Webhook(Cloud cloud, string payload, string secret)
    {
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{time}.{payload}"))).ToLowerInvariant();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/stripe/webhook") { Content = new StringContent(payload) };
        request.Headers.Add("Stripe-Signature", $"t={time},v1={signature}");
        using var response = await cloud.Client.SendAsync(request);
        return response.StatusCode;
    }

    private static async Task<JsonElement> Company(Cloud cloud, string code) =>
        (await cloud.Call(HttpMethod.Get, "/api/data", null, ("X-Company-Code", code))).json.GetProperty("company");

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool CanConnect(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }
}

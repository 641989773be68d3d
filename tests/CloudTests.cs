using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

public class CloudTests
{
    private static readonly HttpMethod Post = HttpMethod.Post, Put = HttpMethod.Put, Get = HttpMethod.Get;
    private static (string, string) Code(string code) => ("X-Company-Code", code);
    private static (string, string) Token(string token) => ("X-Company-Token", token);

    [Fact]
    public void UserToolCreatesChecksResetsAndListsUsers()
    {
        using var cloud = new Cloud();
        // The address is stored lowercase, and the trailing words are joined into the company name
        // "My fleet".
        Assert.Equal(0, cloud.User("create", "Owner@Fleet.test", "secret1", "My", "fleet").exitCode);
        Assert.Contains("OK: login works for owner@fleet.test", cloud.User("check", "owner@fleet.test", "secret1").output);
        Assert.Contains("FAILED: Wrong password.", cloud.User("check", "owner@fleet.test", "secret2").output);
        Assert.Equal(0, cloud.User("reset", "owner@fleet.test", "secret2").exitCode);
        Assert.Contains("OK:", cloud.User("check", "owner@fleet.test", "secret2").output);
        Assert.Matches("owner@fleet.test  approved=yes  My fleet", cloud.User("list").output);

        var (exitCode, output) = cloud.User("reset", "owner@fleet.test", "short");
        // Passwords under 6 characters are refused with exit code 1.
        Assert.Equal((1, "Error: Password must be at least 6 characters."), (exitCode, output.Trim()));
        Assert.Equal(1, cloud.User("reset", "nobody@fleet.test", "secret3").exitCode);
        // Creating an existing user fails.
        Assert.Equal(1, cloud.User("create", "owner@fleet.test", "secret3").exitCode);
    }

    [Fact]
    public async Task SignInByMailedCodeOpensTheCompanysData()
    {
        // Port 0 lets the system pick a free port, which is then handed to the service through
        // SMTP_PORT.
        var smtp = new TcpListener(IPAddress.Loopback, 0);
        smtp.Start();
        // The receiving task starts before any request, so the listener is already accepting when
        // the service connects; it is awaited only after both sign-in requests.
        var mail = ReceiveMail(smtp);
        using var cloud = new Cloud();
        cloud.User("create", "owner@fleet.test", "secret1", "My fleet");

        var (status, answer) = await cloud.Call(Post, "/api/auth/request", new { email = "owner@fleet.test" });
        // Without SMTP_HOST the service refuses to send a code and says so, rather than failing on
        // a connection.
        Assert.Equal((HttpStatusCode.BadRequest, "Email is not configured yet."), (status, answer.GetProperty("error").GetString()));

        Environment.SetEnvironmentVariable("SMTP_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("SMTP_PORT", ((IPEndPoint)smtp.LocalEndpoint).Port.ToString());
        // Unknown and known addresses must get identical answers, so the response does not reveal
        // which addresses have accounts.
        var (_, unknown) = await cloud.Call(Post, "/api/auth/request", new { email = "stranger@fleet.test" });
        // The mixed-case address still reaches the lowercase account, as the To line of the mail
        // shows. The mock server takes one message only, so the mail read below must be this one.
        var (_, known) = await cloud.Call(Post, "/api/auth/request", new { email = "Owner@fleet.test" });
        Assert.Equal(unknown.ToString(), known.ToString());
        var text = await mail;
        Assert.Contains("To: owner@fleet.test", text);
        var code = Regex.Match(text, @"\b\d{6}\b").Value;

        (status, _) = await cloud.Call(Post, "/api/auth/verify", new { email = "owner@fleet.test", code = "12345x" });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        var (_, verified) = await cloud.Call(Post, "/api/auth/verify", new { email = "owner@fleet.test", code });
        var token = verified.GetProperty("token").GetString()!;
        Assert.Equal("My fleet", verified.GetProperty("company").GetProperty("name").GetString());
        (status, _) = await cloud.Call(Post, "/api/auth/verify", new { email = "owner@fleet.test", code });
        Assert.Equal(HttpStatusCode.BadRequest, status);

        var (_, data) = await cloud.Call(Get, "/api/data", null, ("X-Company-Token", token));
        Assert.Equal("My fleet", data.GetProperty("company").GetProperty("name").GetString());
        // Turning on the company login requirement does not block a sign-in token, even one passed
        // in the query string.
        Environment.SetEnvironmentVariable("REQUIRE_COMPANY_LOGIN", "true");
        (_, data) = await cloud.Call(Get, "/api/data?company_token=" + token);
        Assert.True(data.GetProperty("ok").GetBoolean());
    }

    /// <summary>A one-message SMTP server: answers each command and returns the message text.</summary>
    private static async Task<string> ReceiveMail(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream);
        // SMTP lines end in CRLF. AutoFlush sends each reply before the next read, or the client
        // would wait forever.
        using var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        var message = new StringBuilder();
        var inData = false;
        // The client waits for the 220 greeting before sending anything.
        await writer.WriteLineAsync("220 test");
        while (await reader.ReadLineAsync() is string line)
        {
            // Everything between DATA and a lone "." is the message; the "." itself is not kept.
            if (inData && line != ".") message.AppendLine(line);
            else if (inData) { inData = false; await writer.WriteLineAsync("250 queued"); }
            else if (line.StartsWith("DATA")) { inData = true; await writer.WriteLineAsync("354 go on"); }
            else if (line.StartsWith("QUIT")) break;
            else await writer.WriteLineAsync("250 ok");
        }
        // Stopping after QUIT or a closed connection means a second message would find no server.
        listener.Stop();
        return message.ToString();
    }

    [Fact]
    public async Task AdminCreatesCompaniesAndRotatesTheirCodes()
    {
        using var cloud = new Cloud();
        var (status, _) = await cloud.Call(Post, "/api/companies", new { name = "Acme" });
        Assert.Equal(HttpStatusCode.Unauthorized, status);
        (status, _) = await cloud.Call(Post, "/api/companies/rotate-code", new { companyId = "x" }, ("X-Admin-Token", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, status);

        var (id, code) = await cloud.NewCompany("Acme", "ops@acme.test");
        Assert.Matches(@"^\d{6}$", code);
        var (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        Assert.Equal(id, data.GetProperty("company").GetProperty("id").GetString());
        Assert.Equal("active", data.GetProperty("company").GetProperty("subscriptionStatus").GetString());
        // A new company allows one vehicle, which the device test below relies on.
        Assert.Equal(1, data.GetProperty("company").GetProperty("vehicleLimit").GetInt32());

        // The admin token is also accepted as a query parameter.
        var (_, rotated) = await cloud.Call(Post, "/api/companies/rotate-code?admin_token=" + Cloud.AdminToken, new { companyId = id });
        Assert.NotEqual(code, rotated.GetProperty("connectionCode").GetString());
        (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        // After rotation the old code no longer opens the company's data.
        Assert.False(data.GetProperty("ok").GetBoolean());
        (status, _) = await cloud.Call(Post, "/api/companies/rotate-code", new { companyId = "no-such-company" }, ("X-Admin-Token", Cloud.AdminToken));
        Assert.Equal(HttpStatusCode.NotFound, status);
    }

    [Fact]
    public async Task DevicesStayWithinThePlanAndTheirCompany()
    {
        using var cloud = new Cloud();
        var (acme, code) = await cloud.NewCompany("Acme");
        var (otherId, _) = await cloud.NewCompany("Other");
        var (token, other) = (Token(cloud.Token(acme)), Token(cloud.Token(otherId)));
        // A connection code can read data but not add devices; that needs the company token.
        var (_, byCode) = await cloud.Call(Post, "/api/devices", new { phone = "600111222" }, Code(code));
        Assert.Equal("Company login required.", byCode.GetProperty("error").GetString());
        // The phone is trimmed before it is stored, as the later check of "600111222" shows.
        var (_, added) = await cloud.Call(Post, "/api/devices", new { phone = " 600111222 ", driverName = "Ana", vehicle = "V-1", vehicleType = "van", maxSpeedKmh = 90 }, token);
        var id = added.GetProperty("id").GetString()!;
        // With a limit of one vehicle, a second device is refused.
        var (status, refused) = await cloud.Call(Post, "/api/devices", new { phone = "600333444" }, token);
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("vehicle limit", refused.GetProperty("error").GetString());

        var change = new { id, phone = "600999888", driverName = " Eva ", vehicle = "V-2", vehicleType = "truck", maxSpeedKmh = 70 };
        (status, _) = await cloud.Call(Put, "/api/devices", change, other);
        Assert.Equal(HttpStatusCode.NotFound, status);
        (status, _) = await cloud.Call(Post, "/api/devices/delete", new { id }, other);
        Assert.Equal(HttpStatusCode.NotFound, status);
        var (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        var device = data.GetProperty("devices")[0];
        // A new device is unpaired and gets a six-digit pairing code.
        Assert.Equal(("600111222", "Ana", "unpaired"), (device.GetProperty("phone").GetString(), device.GetProperty("driverName").GetString(), device.GetProperty("effectiveStatus").GetString()));
        Assert.Matches(@"^\d{6}$", device.GetProperty("pairCode").GetString());
        // The vehicle entry shares the device's id.
        Assert.Equal(id, data.GetProperty("vehicles")[0].GetProperty("id").GetString());

        (status, _) = await cloud.Call(Put, "/api/devices", change, token);
        Assert.Equal(HttpStatusCode.OK, status);
        (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        device = data.GetProperty("devices")[0];
        Assert.Equal(("Eva", "truck", 70), (device.GetProperty("driverName").GetString(), device.GetProperty("vehicleType").GetString(), device.GetProperty("maxSpeedKmh").GetInt32()));

        (status, _) = await cloud.Call(Post, "/api/devices/delete", new { id }, token);
        Assert.Equal(HttpStatusCode.OK, status);
        (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        Assert.Equal(0, data.GetProperty("devices").GetArrayLength());
        (status, _) = await cloud.Call(Post, "/api/devices", new { phone = "600333444" }, token);
        Assert.Equal(HttpStatusCode.OK, status);
    }

    [Fact]
    public async Task CompanyDetailsAreSaved()
    {
        using var cloud = new Cloud();
        var (id, code) = await cloud.NewCompany("Acme");
        // A connection code cannot change company details.
        var (_, byCode) = await cloud.Call(Put, "/api/company", new { name = "Other name" }, Code(code));
        Assert.False(byCode.GetProperty("ok").GetBoolean());
        var (status, _) = await cloud.Call(Put, "/api/company", new { name = " Acme Freight ", email = "ops@acme.test" }, Token(cloud.Token(id)));
        Assert.Equal(HttpStatusCode.OK, status);
        var (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        Assert.Equal("Acme Freight", data.GetProperty("company").GetProperty("name").GetString());
        Assert.Equal("ops@acme.test", data.GetProperty("company").GetProperty("email").GetString());
    }

    [Fact]
    public async Task DriverPhonePairsAndSendsHeartbeats()
    {
        using var cloud = new Cloud();
        var (id, code) = await cloud.NewCompany("Acme");
        await cloud.Call(Post, "/api/devices", new { phone = "600111222", driverName = "Ana", vehicle = "V-1" }, Token(cloud.Token(id)));
        var (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        var pairCode = data.GetProperty("devices")[0].GetProperty("pairCode").GetString();

        async Task<string?> PairError(string phone, string? pair, string company)
        {
            var (status, answer) = await cloud.Call(Post, "/api/pair", new { phone, pairCode = pair, companyCode = company, browserDeviceId = "phone-1" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            return answer.GetProperty("error").GetString();
        }
        // Checks run in this order: company code, then pairing code, then phone; each call breaks
        // only one of them.
        Assert.Equal("Wrong company code.", await PairError("600111222", pairCode, "000000"));
        Assert.Equal("Pairing code not found.", await PairError("600111222", "000000", code));
        Assert.Equal("The phone does not match the registered one.", await PairError("699", pairCode, code));

        // The phone is trimmed before it is compared with the registered one.
        var (_, paired) = await cloud.Call(Post, "/api/pair", new { phone = " 600111222 ", pairCode, companyCode = code, browserDeviceId = "phone-1" });
        Assert.Equal((id, "Acme", "phone-1"), (paired.GetProperty("companyId").GetString(), paired.GetProperty("companyName").GetString(),
            paired.GetProperty("device").GetProperty("browserDeviceId").GetString()));
        (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        // Pairing alone leaves the device offline until a heartbeat arrives.
        Assert.Equal("offline", data.GetProperty("devices")[0].GetProperty("effectiveStatus").GetString());

        // Only the browser id recorded at pairing may send heartbeats.
        var (_, beat) = await cloud.Call(Post, "/api/driver/heartbeat", new { browserDeviceId = "phone-2" }, Code(code));
        Assert.False(beat.GetProperty("ok").GetBoolean());
        (_, beat) = await cloud.Call(Post, "/api/driver/heartbeat", new { browserDeviceId = "phone-1" }, Code(code));
        Assert.Equal("Ana", beat.GetProperty("device").GetProperty("driverName").GetString());
        (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        Assert.Equal("online", data.GetProperty("devices")[0].GetProperty("effectiveStatus").GetString());
    }

    [Fact]
    public async Task CompanyCodeLoginFollowsItsSettings()
    {
        using var cloud = new Cloud();
        var (_, code) = await cloud.NewCompany("Acme");
        // The connection code is also accepted as a query parameter.
        var (_, data) = await cloud.Call(Get, "/api/data?company_code=" + code);
        Assert.Equal("Acme", data.GetProperty("company").GetProperty("name").GetString());
        (_, data) = await cloud.Call(Get, "/api/data", null, Code("fleet7"));
        Assert.Equal("Company login required.", data.GetProperty("error").GetString());

        Environment.SetEnvironmentVariable("AUTO_CREATE_COMPANY", "true");
        (_, data) = await cloud.Call(Get, "/api/data", null, Code(" fleet7 "));
        Assert.Equal("FLEET7", data.GetProperty("company").GetProperty("connectionCode").GetString());
        (_, data) = await cloud.Call(Get, "/api/data", null, Code("Fleet7"));
        Assert.Equal("Driver fleet", data.GetProperty("company").GetProperty("name").GetString());

        Environment.SetEnvironmentVariable("REQUIRE_COMPANY_LOGIN", "true");
        (_, data) = await cloud.Call(Get, "/api/data", null, Code(code));
        Assert.False(data.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task ServesTheDashboardTheSignInPageAndTheIcon()
    {
        using var cloud = new Cloud();
        Assert.Contains("<tbody id=\"entries\">", await cloud.Client.GetStringAsync("/"));
        using var page = await cloud.Client.GetAsync("/login.html");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        Assert.Contains("/api/auth/verify", await page.Content.ReadAsStringAsync());
        using var icon = await cloud.Client.GetAsync("/icon.png");
        Assert.Equal("image/png", icon.Content.Headers.ContentType?.MediaType);
        // Every PNG file begins with byte 0x89 followed by "PNG".
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await icon.Content.ReadAsByteArrayAsync())[..4]);
    }
}

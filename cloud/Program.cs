/*
 * Runs either a web server for a live fleet dashboard or, when the first argument is "user", a
 * command-line tool for user accounts. Both work through a SqliteLiveStore. On the web path, a
 * middleware marks every response as non-cacheable. The routes then serve the icon, the two HTML
 * pages, email-code login, company data, admin-only company creation and code rotation, device
 * changes, Stripe checkout and its webhook, and driver pairing and heartbeats. Most routes find
 * the calling company through GetCompanyContext, which tries a company token first and may fall
 * back to a company code. All handlers share one store instance, and settings come from
 * environment variables read on each request.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

// 5x-control cloud dashboard
// SQLite database at DB_PATH keeps company and device records.
// App displays connect with company code only.

if (args.Length > 0 && args[0] == "user")
{
    // The user tool runs before any web host is built, so no port is bound, and the top-level code
    // returns as soon as the command finishes.
    RunUserTool(args.Skip(1).ToArray());
    return;
}

// PORT overrides the default 5004 only when it parses as an int. For example, PORT="8080" gives
// 8080, while an unset PORT or PORT="abc" keeps 5004.
var portRaw = Environment.GetEnvironmentVariable("PORT");
var port = 5004;
if (!string.IsNullOrWhiteSpace(portRaw) && int.TryParse(portRaw, out var parsedPort))
    port = parsedPort;

var builder = WebApplication.CreateBuilder(args);
// Listens on every IPv4 interface over plain HTTP on the chosen port.
builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
// Registered as a singleton, so the instance fetched after Build is the same one every handler
// below captures.
builder.Services.AddSingleton<SqliteLiveStore>();

var app = builder.Build();

var store = app.Services.GetRequiredService<SqliteLiveStore>();

// Camel-case property names with indented output. Only the Results.Json calls that pass these
// options use them; Results.Ok and Results.BadRequest use the host's default serializer settings.
var jsonOptions = new JsonSerializerOptions
{
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true
};

// Registered before the routes, so every response, including both HTML pages and the polled
// /api/data JSON, tells browsers and proxies not to store or reuse it.
app.Use(async (context, next) =>
{
    context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
    context.Response.Headers["Pragma"] = "no-cache";
    context.Response.Headers["Expires"] = "0";
    // The headers are set before next() runs, while the response has not started; ASP.NET Core
    // does not allow header changes once the body has begun.
    await next();
});

app.MapGet("/icon.png", () =>
{
    // Three candidate locations: the build output folder, the working directory, and four levels
    // above the output folder.
    var paths = new[]
    {
        Path.Combine(AppContext.BaseDirectory, "5X_Control_tray_icon.png"),
        Path.Combine(Directory.GetCurrentDirectory(), "5X_Control_tray_icon.png"),
        Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "5X_Control_tray_icon.png")
    };
    // The first path that exists wins, so the order of the array decides which copy is served when
    // several exist.
    foreach (var path in paths)
    {
        // GetFullPath collapses the ".." segments into an absolute path before the existence check
        // and the file result.
        var full = Path.GetFullPath(path);
        if (System.IO.File.Exists(full)) return Results.File(full, "image/png");
    }
    // Returns 404 when none of the candidates exists.
    return Results.NotFound();
});

// First step of email login. The reply message is the same fixed text whatever email was given;
// only the store's ok flag passes through.
app.MapPost("/api/auth/request", async (HttpRequest request) =>
{
    try
    {
        // ReadFromJsonAsync throws on malformed JSON or a non-JSON content type, and the catch
        // turns that into a 400 carrying the exception message. A literal JSON null body gives
        // null instead and is handled on the next line.
        var input = await request.ReadFromJsonAsync<AuthRequestInput>();
        if (input == null) return Results.BadRequest(new { ok = false, error = "Email required." });
        // A missing email becomes an empty string before trimming, so the store never receives
        // null.
        var result = store.RequestLoginCode((input.Email ?? "").Trim());
        return Results.Ok(new { result.ok, message = "If that email has an account, a login code has been sent. Check your inbox." });
    }
    catch (Exception ex) { return Results.BadRequest(new { ok = false, error = ex.Message }); }
});

// Second step of email login: exchanges the email and code for a company token. The login page
// saves that token as tlc_token, and the dashboard sends it back as X-Company-Token.
app.MapPost("/api/auth/verify", async (HttpRequest request) =>
{
    try
    {
        var input = await request.ReadFromJsonAsync<AuthVerifyInput>();
        if (input == null) return Results.BadRequest(new { ok = false, error = "Email and code required." });
        // Both values are trimmed, so stray spaces pasted around the code do not change the
        // result.
        var result = store.VerifyLoginCode((input.Email ?? "").Trim(), (input.Code ?? "").Trim());
        // A failure returns 400 with the store's error text. Success returns the company record
        // and the token together.
        if (!result.ok) return Results.BadRequest(new { result.ok, result.error });
        return Results.Ok(new { result.ok, result.company, result.token });
    }
    catch (Exception ex) { return Results.BadRequest(new { ok = false, error = ex.Message }); }
});

// Both pages come from in-code string constants rather than static files, so editing them means
// rebuilding.
app.MapGet("/", () => Results.Content(DashboardHtml(), "text/html"));

app.MapGet("/login.html", () => Results.Content(LoginHtml(), "text/html"));

// A fixed one-item menu. The dashboard script turns any item whose label contains "logout" into a
// link that calls logout().
app.MapGet("/api/menu", () => Results.Json(new[] { new { label = "Logout" } }));

app.MapGet("/api/data", (HttpRequest request) =>
{
    // The default allowCode of true lets either a token or, where permitted, a company code
    // identify the caller.
    var (company, companyError) = GetCompanyContext(store, request);
    // A failed lookup still answers with status 200, carrying ok=false and the error in the JSON
    // body rather than using a 4xx status.
    if (company == null) return Results.Json(new { ok = false, error = companyError }, jsonOptions);
    // The snapshot is requested for the resolved company's id only.
    return Results.Json(store.Snapshot(company.Id), jsonOptions);
});

// Admin creates a company.
app.MapPost("/api/companies", async (HttpRequest request) =>
{
    // The admin secret is read on every request. When it is unset or empty, every call gets 401,
    // because the IsNullOrEmpty test short-circuits before any comparison.
    var admin = Environment.GetEnvironmentVariable("ADMIN_TOKEN");
    {
        // The header takes precedence. The admin_token query value is used only when the
        // X-Admin-Token header is absent altogether, and a missing query value becomes an empty
        // string.
        var supplied =
            request.Headers.TryGetValue("X-Admin-Token", out var h) ? h.ToString() : request.Query["admin_token"].ToString();
        // Plain ordinal string equality. For example, a header of "abc" passes against ADMIN_TOKEN
        // "abc", but "ABC" does not.
        if (string.IsNullOrEmpty(admin) || supplied != admin) return Results.StatusCode(401);
    }

    try
    {
        // A JSON null body becomes an empty CompanyInput, so the store receives an empty name and
        // email and the plan "free".
        var input = await request.ReadFromJsonAsync<CompanyInput>() ?? new CompanyInput();
        var id = store.CreateCompany(input.Name ?? "", input.Email ?? "", input.Plan ?? "free");
        // Returns the id the store generated for the new company.
        return Results.Json(new { ok = true, id }, jsonOptions);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/companies/rotate-code", async (HttpRequest request) =>
{
    // Same admin check as company creation: an unset secret or a mismatching header or query value
    // gives 401 before the body is read.
    var admin = Environment.GetEnvironmentVariable("ADMIN_TOKEN");
    {
        var supplied =
            request.Headers.TryGetValue("X-Admin-Token", out var h) ? h.ToString() : request.Query["admin_token"].ToString();
        if (string.IsNullOrEmpty(admin) || supplied != admin) return Results.StatusCode(401);
    }

    try
    {
        // The company id comes from the JSON body first. The company_id query value is used only
        // when the body field is null.
        var input = await request.ReadFromJsonAsync<RotateCodeInput>() ?? new RotateCodeInput();
        var companyId = input.CompanyId
            ?? request.Query["company_id"].ToString();

        // An empty or whitespace id is rejected before the store is touched.
        if (string.IsNullOrWhiteSpace(companyId))
            return Results.BadRequest(new { ok = false, error = "CompanyId is required." });

        // The id is trimmed before the lookup, and a null result from the store is reported as
        // 404.
        var newCode = store.RotateCompanyCode(companyId.Trim());
        if (newCode is null)
            return Results.NotFound(new { ok = false, error = "Company not found." });

        // The new code is returned as connectionCode; the dashboard's New Code button shows it in
        // an alert and then reloads.
        return Results.Json(new { ok = true, connectionCode = newCode }, jsonOptions);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { ok = false, error = ex.Message });
    }
});

// Browser dashboard saving a device after pairing.
app.MapPost("/api/devices", async (HttpRequest request) =>
{
    // allowCode: false means only a valid token can authorise this change. A company code alone is
    // rejected here even when REQUIRE_COMPANY_LOGIN is off.
    var (company, companyError) = GetCompanyContext(store, request, allowCode: false);
    if (company == null) return Results.Json(new { ok = false, error = companyError }, jsonOptions);

    try
    {
        var input = await request.ReadFromJsonAsync<DeviceInput>() ?? new DeviceInput();
        // Fields go to the store as received, nulls included. Any exception the store throws comes
        // back as a 400 with its message.
        var id = store.AddDevice(company.Id, input.Phone, input.DriverName, input.Vehicle, input.VehicleType, input.MaxSpeedKmh);
        // The dashboard looks up this id in the next /api/data snapshot to show that device's
        // pairCode to the user.
        return Results.Json(new { ok = true, id }, jsonOptions);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPut("/api/devices", async (HttpRequest request) =>
{
    // Token only, as for device creation.
    var (company, companyError) = GetCompanyContext(store, request, allowCode: false);
    if (company == null) return Results.Json(new { ok = false, error = companyError }, jsonOptions);

    try
    {
        var input = await request.ReadFromJsonAsync<DeviceUpdate>() ?? new DeviceUpdate();
        // The store gets the caller's company id alongside the device id. A false result is
        // reported as 404.
        var ok = store.UpdateDevice(company.Id, input.Id, input.Phone, input.DriverName, input.Vehicle, input.VehicleType, input.MaxSpeedKmh);
        return ok ? Results.Json(new { ok = true }, jsonOptions) : Results.NotFound(new { error = "Device not found." });
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/devices/delete", async (HttpRequest request) =>
{
    // Deletion uses POST with a JSON body rather than the DELETE verb, and also requires a token.
    var (company, companyError) = GetCompanyContext(store, request, allowCode: false);
    if (company == null) return Results.Json(new { ok = false, error = companyError }, jsonOptions);

    try
    {
        var input = await request.ReadFromJsonAsync<DeviceDelete>() ?? new DeviceDelete();
        // A false result from the store is reported as 404 "Device not found."
        var ok = store.DeleteDevice(company.Id, input.Id);
        return ok ? Results.Json(new { ok = true }, jsonOptions) : Results.NotFound(new { error = "Device not found." });
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPut("/api/company", async (HttpRequest request) =>
{
    // Token only; a company code cannot rename the company.
    var (company, companyError) = GetCompanyContext(store, request, allowCode: false);
    if (company == null) return Results.Json(new { ok = false, error = companyError }, jsonOptions);
    try
    {
        var input = await request.ReadFromJsonAsync<CompanyUpdate>() ?? new CompanyUpdate();
        // Only Name and Email are read from the input, and missing values become empty strings
        // before reaching the store.
        store.UpdateCompanyName(company.Id, input.Name ?? "", input.Email ?? "");
        return Results.Json(new { ok = true }, jsonOptions);
    }
    catch (Exception ex) { return Results.BadRequest(new { ok = false, error = ex.Message }); }
});

app.MapPost("/api/checkout/session", async (HttpRequest request) =>
{
    // Either a token or a permitted company code identifies the company being billed.
    var (company, companyError) = GetCompanyContext(store, request);
    if (company == null) return Results.Json(new { ok = false, error = companyError }, jsonOptions);
    // The Stripe key is checked before any outbound call. An empty or whitespace key counts as not
    // configured.
    var stripeKey = Environment.GetEnvironmentVariable("STRIPE_SECRET_KEY") ?? "";
    if (string.IsNullOrWhiteSpace(stripeKey))
        return Results.BadRequest(new { ok = false, error = "Stripe is not configured yet." });
    // Picks the smallest tier that covers the company's vehicle limit. For example, a limit of 1
    // or 2 maps to STRIPE_PRICE_2, 4 to STRIPE_PRICE_5, 12 to STRIPE_PRICE_15, and 25 to
    // STRIPE_PRICE_20. Zero and negative limits land in the first arm.
    var priceKey = company.VehicleLimit switch { <= 2 => "STRIPE_PRICE_2", <= 3 => "STRIPE_PRICE_3", <= 5 => "STRIPE_PRICE_5", <= 10 => "STRIPE_PRICE_10", <= 15 => "STRIPE_PRICE_15", _ => "STRIPE_PRICE_20" };
    // The price id is read from whichever environment variable the tier names. An unset variable
    // stops the request with a 400.
    var priceId = Environment.GetEnvironmentVariable(priceKey) ?? "";
    if (string.IsNullOrWhiteSpace(priceId))
        return Results.BadRequest(new { ok = false, error = "Stripe PriceID not configured for this plan." });
    try
    {
        // A new HttpClient is created for this call and disposed when the handler returns.
        using var http = new HttpClient();
        // Stripe takes the secret key as a bearer token.
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", stripeKey);
        // The redirect URLs are built from the incoming request's scheme and host, so they lead
        // back to whichever address the browser used.
        var baseUrl = $"{request.Scheme}://{request.Host}";
        // Form-encoded fields, with bracketed keys for the single line item. client_reference_id
        // carries the company id, which lets the webhook find the company when no stored customer
        // or subscription id matches.
        var form = new List<KeyValuePair<string, string>>
        {
            new("mode","subscription"), new("customer_email",company.Email),
            new("client_reference_id",company.Id),
            new("success_url",$"{baseUrl}/?checkout=success"),
            new("cancel_url",$"{baseUrl}/?checkout=cancel"),
            new("line_items[0][price]",priceId), new("line_items[0][quantity]","1")
        };
        // STRIPE_API_URL can replace the base address. A trailing slash is trimmed so that exactly
        // one slash precedes v1.
        var stripeApi = Environment.GetEnvironmentVariable("STRIPE_API_URL") ?? "https://api.stripe.com";
        var response = await http.PostAsync($"{stripeApi.TrimEnd('/')}/v1/checkout/sessions",
            new FormUrlEncodedContent(form));
        var body = await response.Content.ReadAsStringAsync();
        // A non-success reply from Stripe is passed back verbatim as the error text.
        if (!response.IsSuccessStatusCode) return Results.BadRequest(new { ok = false, error = body });
        using var doc = JsonDocument.Parse(body);
        // GetProperty throws if the reply lacks "url", and the catch turns that into a 400.
        var url = doc.RootElement.GetProperty("url").GetString();
        return Results.Json(new { ok = true, url }, jsonOptions);
    }
    catch (Exception ex) { return Results.BadRequest(new { ok = false, error = ex.Message }); }
});

app.MapPost("/api/stripe/webhook", async (HttpRequest request) =>
{
    // The secret is read on each call; an empty value means the webhook is not configured.
    var webhookSecret = Environment.GetEnvironmentVariable("STRIPE_WEBHOOK_SECRET") ?? "";
    using var reader = new System.IO.StreamReader(request.Body);
    // The whole body is read as text first, because the signature covers this exact payload, and
    // parsing happens only after verification.
    var raw = await reader.ReadToEndAsync();
    // Without a secret, every event is refused with a 400, after the body has been consumed.
    if (string.IsNullOrWhiteSpace(webhookSecret))
        return Results.BadRequest(new { ok = false, error = "Stripe webhook is not configured yet." });
    {
        var sig = request.Headers["Stripe-Signature"].ToString();
        // A missing Stripe-Signature header gives 400, while a bad or stale signature gives 401.
        if (string.IsNullOrWhiteSpace(sig)) return Results.BadRequest(new { ok = false, error = "Missing signature." });
        if (!VerifyStripeSignature(raw, sig, webhookSecret)) return Results.Unauthorized();
    }
    try
    {
        using var doc = JsonDocument.Parse(raw);
        // data.object is required; if it is absent, GetProperty throws and the event gets a 400.
        var obj = doc.RootElement.GetProperty("data").GetProperty("object");
        // The customer id is used only when it is a JSON string; a null or missing value yields an
        // empty string.
        var customerId = obj.TryGetProperty("customer", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
        // For the subscription id, "subscription" is preferred when it is a string. Otherwise the
        // object's own "id" is used, and if neither exists the result is empty.
        var subscriptionId = obj.TryGetProperty("subscription", out var s) && s.ValueKind == JsonValueKind.String
            ? s.GetString() ?? "" : obj.TryGetProperty("id", out var sid) ? sid.GetString() ?? "" : "";
        // The status defaults to "active" when it is missing or not a string.
        var rawStatus = obj.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String
            ? st.GetString() ?? "" : "active";
        // active, trialing, complete and paid all collapse to "active". Every other value, such as
        // "canceled" or "past_due", becomes "paused".
        var status = rawStatus is "active" or "trialing" or "complete" or "paid" ? "active" : "paused";
        // Events without a customer id are acknowledged but change no billing data.
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            // Lookup order is the stored customer id, then the stored subscription id, then the
            // client_reference_id that checkout attached.
            var company = store.FindCompanyByStripeCustomerId(customerId)
                          ?? store.FindCompanyByStripeSubscriptionId(subscriptionId);
            var companyId = company?.Id ?? (obj.TryGetProperty("client_reference_id", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null);
            // Billing is updated only when some company id was found; the customer id is stored
            // along with the subscription and status.
            if (companyId != null) store.UpdateBilling(companyId, subscriptionId, status, customerId);
        }
        // Returns 200 for every verified event that parsed, whether or not any company was
        // updated.
        return Results.Ok(new { ok = true });
    }
    catch (Exception ex) { return Results.BadRequest(new { ok = false, error = ex.Message }); }
});

// Driver pairing call: phone verifies company code + pairing code.
app.MapPost("/api/pair", async (HttpRequest request) =>
{
    try
    {
        var input = await request.ReadFromJsonAsync<PairInput>() ?? new PairInput();
        // The phone, pairing code, company code and browser device id go to the store together. No
        // token is needed on this route.
        var result = store.Pair(input.Phone, input.PairCode, input.CompanyCode, input.BrowserDeviceId);
        // A failure returns 400 with the store's error text.
        if (!result.ok) return Results.BadRequest(new { result.ok, result.error });
        // On success, the whole store result is returned, serialised with camel case.
        return Results.Json(result, jsonOptions);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

app.MapPost("/api/driver/heartbeat", async (HttpRequest request) =>
{
    try
    {
        // The body is read before the company check, so malformed JSON gives a 400 even when the
        // caller has no company.
        var input = await request.ReadFromJsonAsync<HeartbeatInput>() ?? new HeartbeatInput();
        // Either a token or a permitted company code identifies the company, as for /api/data.
        var (company, error) = GetCompanyContext(store, request);
        if (company == null) return Results.Json(new { ok = false, error }, jsonOptions);
        // The store receives the browser device id together with the resolved company id.
        var ok = store.Heartbeat(input.BrowserDeviceId, company.Id);
        // When the heartbeat fails, the reply is still 200, with ok=false and a null device. On
        // success, the device is read back after the heartbeat so the reply shows its stored
        // state.
        return Results.Json(new { ok, device = ok ? store.GetDeviceByBrowser(input.BrowserDeviceId) : null }, jsonOptions);
    }
    catch (Exception ex)
    {
        return Results.BadRequest(new { error = ex.Message });
    }
});

Console.WriteLine($"5x-control cloud dashboard running on port {port}");
// Run blocks until shutdown. The local functions below come after it in the file but are still in
// scope for the top-level statements above.
app.Run();

(Company company, string error) GetCompanyContext(SqliteLiveStore store, HttpRequest request, bool allowCode = true)
{
    // The token comes from the X-Company-Token header, or from company_token in the query when
    // that header is absent. A header that is present but empty blocks the query fallback.
    var token = request.Headers.TryGetValue("X-Company-Token", out var tokenHeader)
        ? tokenHeader.ToString()
        : request.Query["company_token"].ToString();

    // A token that matches no company does not fail here; control falls through to the
    // company-code path.
    if (!string.IsNullOrWhiteSpace(token))
    {
        var company = store.FindCompanyByToken(token);
        if (company != null) return (company, "");
    }

    // The company code is read the same way, with the header taking precedence over company_code
    // in the query.
    var legacyCode = request.Headers.TryGetValue("X-Company-Code", out var codeHeader)
        ? codeHeader.ToString()
        : request.Query["company_code"].ToString();

    // REQUIRE_COMPANY_LOGIN set to "true", in any letter case, turns off codes completely. Any
    // other value, including unset, allows them wherever allowCode is true.
    var requireLogin = string.Equals(Environment.GetEnvironmentVariable("REQUIRE_COMPANY_LOGIN"), "true", StringComparison.OrdinalIgnoreCase);
    // Worked cases: with no valid token, the flag unset, allowCode true and a code given, the code
    // is looked up. With allowCode false, the same request goes straight to the error.
    if (!requireLogin && allowCode && !string.IsNullOrWhiteSpace(legacyCode))
    {
        var company = store.FindCompanyByCode(legacyCode);
        if (company != null) return (company, "");
        // Only auto-create when explicitly enabled (for initial setup)
        var autoCreate = string.Equals(Environment.GetEnvironmentVariable("AUTO_CREATE_COMPANY"), "true", StringComparison.OrdinalIgnoreCase);
        if (autoCreate)
        {
            // The new company stores the trimmed, upper-cased code, so " ab12cd " becomes
            // "AB12CD". The lookups pass the code exactly as received.
            store.CreateCompanyWithCode("Driver fleet", legacyCode.Trim().ToUpperInvariant());
            var created = store.FindCompanyByCode(legacyCode);
            // If the second lookup still finds nothing, the function falls through to the error.
            if (created != null) return (created, "");
        }
    }

    // null! satisfies the non-nullable tuple type. Every caller tests company for null before
    // using it.
    return (null!, "Company login required.");
}

static void RunUserTool(string[] args)
{
    // DATA_ROOT defaults to /data and is used only to build the fallback database path.
    var dataRoot = Environment.GetEnvironmentVariable("DATA_ROOT") ?? "/data";
    // DB_PATH, when set, is used as is. Otherwise the database sits at
    // transport-live-control/transport-live-control.db under the data root.
    var dbPath = Environment.GetEnvironmentVariable("DB_PATH") ?? Path.Combine(dataRoot, "transport-live-control", "transport-live-control.db");
    // The store is constructed before the arguments are checked, so even the help command opens
    // it.
    var store = new SqliteLiveStore(dbPath);
    // No arguments, or "help", prints the usage text and returns normally with exit code 0.
    if (args.Length == 0 || args[0] == "help")
    {
        Console.WriteLine("Usage:");
        Console.WriteLine("  user create <email> <password> [company]");
        Console.WriteLine("  user reset <email> <password>");
        Console.WriteLine("  user check <email> <password>");
        Console.WriteLine("  user list");
        return;
    }
    // Every failure, including usage errors raised as exceptions, prints "Error: ..." to stderr
    // and exits with code 1.
    try
    {
        switch (args[0])
        {
            case "create":
            {
                // args[0] is the command itself, so an email and a password need at least three
                // entries.
                if (args.Length < 3) throw new Exception("Usage: user create <email> <password> [company]");
                var email = CleanCliEmail(args[1]);
                var password = CleanCliPassword(args[2]);
                // A duplicate email is refused before the company is created, so no company row is
                // made for a rejected user.
                if (store.FindUserByEmail(email) != null) throw new Exception("That email already exists.");
                var name = args.Length >= 4 ? string.Join(' ', args.Skip(3)).Trim() : email.Split('@')[0];
                // A name that trims to empty falls back to the whole email. CLI-created companies
                // get the plan "web".
                var companyId = store.CreateCompany(name.Length == 0 ? email : name, email, "web");
                // The new user is linked to the company created just above.
                var userId = store.CreateUser(email, password, companyId);
                Console.WriteLine($"Created user {email}");
                Console.WriteLine($"Company: {(name.Length == 0 ? email : name)}");
                Console.WriteLine($"User ID: {userId}");
                break;
            }
            case "reset":
            {
                if (args.Length < 3) throw new Exception("Usage: user reset <email> <password>");
                var email = CleanCliEmail(args[1]);
                var password = CleanCliPassword(args[2]);
                // The new password passes the same six-character minimum as create before the
                // store is called.
                store.ResetUserPassword(email, password);
                Console.WriteLine($"Password reset for {email}");
                break;
            }
            case "check":
            {
                if (args.Length < 3) throw new Exception("Usage: user check <email> <password>");
                var email = CleanCliEmail(args[1]);
                // The raw password is passed without CleanCliPassword, so a short password is
                // tested against the account rather than rejected by the tool.
                var result = store.Login(email, args[2]);
                Console.WriteLine(result.ok ? $"OK: login works for {email}" : $"FAILED: {result.error}");
                break;
            }
            case "list":
            {
                // The listing reads the database over its own connection instead of going through
                // the store.
                using var conn = OpenReadConnection(dbPath);
                using var cmd = conn.CreateCommand();
                // The left join keeps users whose company row is missing. coalesce turns the
                // missing name into an empty string, so the GetString call below does not meet a
                // NULL.
                cmd.CommandText = @"select users.id, users.email, users.approved, coalesce(companies.name, '')
                                    from users left join companies on companies.id = users.company_id
                                    order by users.email";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // approved is read as an integer: 1 prints "yes" and any other value prints
                    // "no".
                    Console.WriteLine($"{reader.GetString(0)}  {reader.GetString(1)}  approved={(reader.GetInt64(2) == 1 ? "yes" : "no")}  {reader.GetString(3)}");
                }
                break;
            }
            default:
                // An unknown command becomes an exception, so it exits with code 1 through the
                // shared catch.
                throw new Exception("Unknown command. Use user help.");
        }
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"Error: {ex.Message}");
        Environment.Exit(1);
    }
}

static string CleanCliEmail(string email)
{
    email = (email ?? "").Trim().ToLowerInvariant();
    if (!email.Contains('@') || !email.Contains('.')) throw new Exception("Use a real email address.");
    return email;
}

static string CleanCliPassword(string password)
{
    // A null password becomes empty and then fails the length check. Length counts UTF-16
    // characters, with six as the minimum.
    password = password ?? "";
    if (password.Length < 6) throw new Exception("Password must be at least 6 characters.");
    return password;
}

// Checks a Stripe-style header such as "t=123,v1=abc" in three steps: it parses the header,
// rejects timestamps outside a five-minute window, and compares an HMAC-SHA256 over
// "timestamp.payload" with each v1 value.
static bool VerifyStripeSignature(string payload, string sigHeader, string secret)
{
    long? timestamp = null;
    var signatures = new List<string>();
    foreach (var part in sigHeader.Split(','))
    {
        // Splitting into at most two parts keeps any "=" that appears inside a value.
        var parts = part.Trim().Split('=', 2);
        if (parts.Length != 2) continue;
        // A later t entry overrides an earlier one. Every v1 entry is kept, and a match with any
        // one of them is enough. Other keys are ignored.
        if (parts[0] == "t" && long.TryParse(parts[1], out var t)) timestamp = t;
        if (parts[0] == "v1") signatures.Add(parts[1]);
    }
    // A header without a parseable timestamp, or without any v1 entry, fails at once.
    if (timestamp is not long ts || signatures.Count == 0) return false;
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // The tolerance is 300 seconds either side of the server clock. For example, ts 1000 passes at
    // now 1300 but fails at now 1301.
    if (Math.Abs(now - ts) > 300) return false;
    // The signed text is the timestamp, a dot, and the raw body exactly as read.
    var signedPayload = $"{ts}.{payload}";
    using var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(secret));
    // The hex digest is lower-cased, and each candidate is lower-cased below, so upper- and
    // lower-case hex both match.
    var expected = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(signedPayload))).ToLowerInvariant();
    return signatures.Any(sig => expected == sig.ToLowerInvariant());
}

// The caller owns the returned open connection and must dispose it. Cache=Shared lets connections
// in this process share one SQLite cache.
static Microsoft.Data.Sqlite.SqliteConnection OpenReadConnection(string dbPath)
{
    var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Cache=Shared");
    conn.Open();
    return conn;
}

// Builds the dashboard page with inline CSS and script. The script redirects to login.html when
// localStorage has no tlc_token, and sends that token as X-Company-Token. It polls /api/data every
// five seconds and retries after three seconds on error. It fills the connect code, the plan line
// and two device tables split by each device's active flag. Server values go through esc() before
// being placed into table HTML.
static string DashboardHtml()
{
    // In the page, typing in the company name or email fields sets a userEdited flag, so later
    // polls stop overwriting those inputs. Save Device posts only vehicleType and maxSpeedKmh,
    // then reloads and shows the new device's pairCode. New Code prompts for the admin token and
    // calls the rotate endpoint with the current company id. Logout clears the four tlc_ keys and
    // sends the top window to login.html.
    return """
<!doctype html>
<html>
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<meta name="color-scheme" content="light">
<title>5x-control Cloud</title>
<link rel="icon" type="image/png" href="/icon.png">
<link rel="preconnect" href="https://fonts.googleapis.com">
<link rel="preconnect" href="https://fonts.gstatic.com" crossorigin>
<link href="https://fonts.googleapis.com/css2?family=Inter:wght@800;900&display=swap" rel="stylesheet">
<style>
:root{
  --brand:#ff6a00;
  --brand2:#ff3f00;
  --brand-dark:#FF5603;
  --brand-dim:#fff6ec;
  --brand-border:#ffd6b5;
  --ink:#43413f;
  --muted:#7a756f;
  --faint:#aaa49c;
  --bg:#efeeea;
  --page:#f5f4f0;
  --panel:#fffdf9;
  --panel2:#f8f7f2;
  --line:#d9d6cd;
  --ok:#3f754d;
  --warn:#b06b1e;
  --danger:#b04f3a;
  --shadow:0 10px 28px rgba(67,65,63,.13);
  --shadow2:0 3px 12px rgba(67,65,63,.08);
}
*{box-sizing:border-box}
html,body{margin:0;padding:0;min-height:100vh;background:
  radial-gradient(circle at 15% -10%, rgba(255,104,0,.12), transparent 34%),
  radial-gradient(circle at 92% 8%, rgba(122,117,109,.14), transparent 40%),
  linear-gradient(180deg,#f2f1ed 0,#eeeee9 50%,#e9e8e3 100%);
  background-attachment:fixed;
  color:var(--ink);
  font:15px system-ui,-apple-system,Segoe UI,Arial,sans-serif}
body::before{
  content:"";position:fixed;inset:0;
  background:repeating-linear-gradient(0deg,rgba(67,65,63,.035) 0,rgba(67,65,63,.035) 1px,transparent 1px,transparent 26px);
  pointer-events:none;z-index:0;
}
body::after{
  content:"";position:fixed;top:0;left:0;right:0;height:3px;
  background:linear-gradient(90deg,var(--brand),var(--brand2));
  opacity:.85;pointer-events:none;z-index:1;
}
.wrap{position:relative;z-index:2;width:min(1180px,calc(100% - 28px));margin:0 auto;padding:20px 0 56px}
header{display:flex;justify-content:space-between;align-items:flex-start;gap:16px;margin-bottom:18px}
.header-left{display:flex;flex-direction:column;gap:12px}
.logo-block{display:flex;align-items:center;gap:10px;color:var(--ink);text-decoration:none}
.logo-block img{width:44px;height:44px;border-radius:12px;box-shadow:var(--shadow2)}
.logo-text{font-weight:950;font-size:36px;line-height:1;letter-spacing:-.4px;color:var(--ink)}
.logo-text .five{color:var(--brand)}
.logo-text .x{color:#43413f}
.logo-text .control{color:#43413f}
.header-sub{color:var(--muted);font-size:13px}
.top-actions{display:flex;align-items:center;gap:12px}
.menu-wrap{position:relative}
.menu-btn{background:var(--panel);border:1px solid var(--line);border-radius:999px;width:42px;height:42px;padding:0;font-size:22px;color:var(--ink);display:grid;place-items:center;cursor:pointer;box-shadow:var(--shadow2)}
.menu-btn:hover{border-color:var(--brand);color:var(--brand)}
.menu-panel{display:none;position:absolute;right:0;top:50px;z-index:50;min-width:210px;background:var(--panel);border:1px solid var(--line);border-radius:12px;box-shadow:var(--shadow);overflow:hidden}
.menu-panel.open{display:block}
.menu-panel button{display:block;width:100%;text-align:left;padding:13px 16px;background:none;border:none;border-bottom:1px solid #f1eee7;border-radius:0;font-size:14px;color:var(--ink);cursor:pointer;font-weight:800}
.menu-panel button:last-child{border-bottom:none}
.menu-panel button:hover{background:var(--panel2);color:var(--brand)}
.menu-panel button.danger{color:var(--danger)}
.menu-panel button.danger:hover{background:#fff7f3}
.menu-empty{padding:14px 16px;font-size:13px;color:var(--muted);font-weight:700}
a{color:var(--brand);text-decoration:none;font-weight:900}
a:hover{text-decoration:underline}
.company-line{color:var(--muted);font-size:13px;margin-top:5px;font-weight:800}
.company-line strong{color:var(--brand);font-weight:950}
.pill{display:inline-flex;align-items:center;gap:8px;border:1px solid var(--line);border-radius:999px;padding:8px 12px;background:rgba(255,253,249,.9);color:var(--ink);font-size:13px;font-weight:800}
.dot{width:9px;height:9px;border-radius:999px;background:var(--ok);box-shadow:inset 0 1px 0 rgba(255,255,255,.7),0 0 0 2px rgba(63,117,77,.15)}
.grid{display:grid;grid-template-columns:1fr 1fr;gap:16px;align-items:start}
.card{background:var(--panel);border:1px solid var(--line);border-radius:18px;padding:20px;box-shadow:var(--shadow);position:relative;overflow:hidden}
.card::before{content:"";position:absolute;inset:0 auto auto 0;width:100%;height:4px;background:linear-gradient(90deg,var(--brand),var(--brand2));opacity:.9}
.card.full{grid-column:1/-1}
h2{font-size:19px;margin:0 0 14px;letter-spacing:-.3px;font-weight:950;color:var(--ink)}
.label{font-size:12px;text-transform:uppercase;letter-spacing:.08em;color:var(--muted);margin-bottom:8px;font-weight:950}
button.primary{background:var(--brand);color:#fff;border:1px solid var(--brand-dark);border-radius:12px;padding:12px 14px;font-weight:900;cursor:pointer;box-shadow:0 2px 8px rgba(67,65,63,.12),inset 0 1px 0 rgba(255,255,255,.22)}
button.primary:hover{background:var(--brand-dark)}
button.ghost{background:var(--panel);color:var(--ink);border:1px solid var(--line);border-radius:12px;padding:12px 14px;font-weight:900;cursor:pointer;box-shadow:var(--shadow2)}
button.ghost:hover{border-color:var(--brand);color:var(--brand)}
button.danger{background:#fff7f3;color:var(--danger);border:1px solid #e9b6aa;border-radius:12px;padding:12px 14px;font-weight:900;cursor:pointer}
button.danger:hover{background:#ffece5}
.connect{font-size:36px;letter-spacing:8px;font-weight:950;color:var(--brand);border:2px solid var(--brand);border-radius:14px;display:inline-block;padding:10px 18px;margin:6px 0;background:linear-gradient(180deg,#fffdf9,#fff6ec)}
.coderow{display:flex;gap:10px;align-items:center;flex-wrap:wrap;margin-top:10px}
.code{font:18px ui-monospace,SFMono-Regular,Menlo,Consolas,monospace;background:#fffdf9;border:1px solid var(--line);border-radius:10px;padding:10px 12px;color:var(--brand);font-weight:950;letter-spacing:2px;box-shadow:inset 0 1px 0 rgba(67,65,63,.04);cursor:pointer;user-select:all;-webkit-user-select:all}
input{width:100%;border:1px solid var(--line);border-radius:10px;padding:11px 14px;background:var(--panel);color:var(--ink);font-size:14px}
input:focus{outline:none;border-color:var(--brand);background:#fffaf4;box-shadow:0 0 0 3px rgba(255,106,0,.12)}
.form-grid{display:grid;grid-template-columns:1fr 1fr;gap:12px;margin-top:12px}
.form-grid label,.field label{display:block;margin-bottom:6px;font-size:12px;text-transform:uppercase;letter-spacing:.08em;color:var(--muted);font-weight:950}
.field{margin-top:12px}
table{width:100%;border-collapse:collapse}
th,td{padding:12px 12px;border-bottom:1px solid #edeae2;text-align:left;font-size:13px}
th{color:var(--muted);font-size:12px;text-transform:uppercase;letter-spacing:.1em;font-weight:950;background:#faf9f4}
td strong{color:var(--brand);font-weight:950}
.table-wrap{overflow-x:auto;border:1px solid var(--line);border-radius:14px;box-shadow:var(--shadow2);background:#fffdf9}
.muted{color:var(--muted);font-size:12px}
.status{display:inline-flex;border:1px solid var(--line);border-radius:999px;padding:4px 10px;font-size:12px;font-weight:900}
.status.online{border-color:var(--ok);color:var(--ok);background:#eef8ef}
.status.gps_off{border-color:var(--danger);color:var(--danger);background:#fff3ef}
.status.stale{border-color:var(--warn);color:var(--warn);background:#fff7ea}
.status.offline,.status.unpaired{color:var(--muted)}
.actions{display:flex;gap:6px;flex-wrap:wrap}
.actions button{padding:8px 10px;border-radius:10px;font-size:12px}
@media(max-width:820px){.grid{grid-template-columns:1fr}.form-grid{grid-template-columns:1fr}.wrap{width:min(100% - 20px,1180px)}}
</style>
</head>
<body>
<div class="wrap">
  <header>
    <div class="header-left">
      <a class="logo-block" href="https://fleet-dashboard.example">
        <img src="icon.png" alt="">
        <span class="logo-text"><span class="five">5</span><span class="x">x</span>-<span class="control">control</span></span>
      </a>
      <div class="header-sub">Live transport dashboard</div>
      <div id="companyInfo"></div>
    </div>
    <div class="top-actions">
      <div id="billingInfo"></div>
      <div class="menu-wrap">
        <button class="menu-btn" type="button" onclick="toggleMenu()" aria-label="Driver menu">☰</button>
        <div class="menu-panel" id="menuPanel"></div>
      </div>
    </div>
  </header>
  <div class="grid">
    <div class="card">
      <div class="label">Driver connect code</div>
      <div>Use this 6 digit company code in the Android app. No phone needed.</div>
      <div class="connect" id="code">LOADING</div>
      <div class="coderow">
        <button class="ghost" type="button" onclick="copyCode()">Copy</button>
        <button class="ghost" type="button" onclick="rotateCode()">New Code</button>
        <a class="ghost" href="login.html?edit=profile">Profile &amp; Password</a>
        <a class="ghost" href="login.html?edit=business">Edit Company</a>
      </div>
      <div class="muted" id="plan" style="margin-top:12px"></div>
    </div>
    <div class="card full">
      <h2>Devices</h2>
      <div class="muted" id="devices">Loading...</div>
      <div class="table-wrap" style="margin-top:12px">
        <table>
          <thead>
            <tr><th>Phone</th><th>Driver</th><th>Vehicle</th><th>Type</th><th>Status</th><th>Last seen</th><th>Latitude</th><th>Longitude</th><th>Speed</th></tr>
          </thead>
          <tbody id="entries"></tbody>
        </table>
      </div>
      <div class="field">
        <label>Vehicle type</label>
        <select id="vehicleType" style="width:100%;border:1px solid var(--line);border-radius:10px;padding:11px 14px;background:var(--panel);color:var(--ink);font-size:14px">
          <option value="car">Car</option>
          <option value="van" selected>Van</option>
          <option value="coach">Coach</option>
          <option value="bus">Bus</option>
          <option value="motorbike">Motorbike / Scooter</option>
          <option value="moped">Moped</option>
          <option value="bicycle">Bicycle</option>
          <option value="eletricbike">Electric Bike</option>
          <option value="eletriccar">Electric Car</option>
          <option value="eletricscooter">Electric Scooter</option>
          <option value="truck">Truck</option>
          <option value="lorry">Lorry</option>
          <option value="taxi">Taxi</option>
          <option value="tuktuk">Tuk-tuk</option>
          <option value="cablecar">Cable Car</option>
        </select>
      </div>
      <div class="form-grid">
        <div>
          <label>Max allowed speed (km/h)</label>
          <input id="maxSpeed" type="number" min="1" max="300" value="80">
        </div>
      </div>
      <div style="margin-top:12px">
        <button class="primary" onclick="saveDevice()">Save Device</button>
      </div>
    </div>
    <div class="card full">
      <h2>Company Settings</h2>
      <p class="muted" style="font-size:12px;color:var(--muted);margin-bottom:14px">Edit your company name and email address. These details are used across your whole account.</p>
      <div class="form-grid">
        <div>
          <label>Company Name</label>
          <input id="coName" type="text" placeholder="e.g. Transport Design">
        </div>
        <div>
          <label>Vehicle Type (business default)</label>
          <select id="coVehicleType" style="width:100%;border:1px solid var(--line);border-radius:10px;padding:11px 14px;background:var(--panel);color:var(--ink);font-size:14px">
            <option value="car">Car</option>
            <option value="van" selected>Van</option>
            <option value="coach">Coach</option>
            <option value="bus">Bus</option>
            <option value="motorbike">Motorbike / Scooter</option>
            <option value="moped">Moped</option>
            <option value="bicycle">Bicycle</option>
            <option value="eletricbike">Electric Bike</option>
            <option value="eletriccar">Electric Car</option>
            <option value="eletricscooter">Electric Scooter</option>
            <option value="truck">Truck</option>
            <option value="lorry">Lorry</option>
            <option value="taxi">Taxi</option>
            <option value="tuktuk">Tuk-tuk</option>
            <option value="cablecar">Cable Car</option>
          </select>
        </div>
        <div>
          <label>Email Address</label>
          <input id="coEmail" type="email" placeholder="e.g. hello@company.example">
        </div>
      </div>
      <div style="margin-top:12px">
        <button class="primary" onclick="saveCompanySettings()">Save Company Settings</button>
      </div>
    </div>
    <div class="card full">
      <h2>Paused Vehicles</h2>
      <p class="muted" style="font-size:12px;color:var(--muted);margin-bottom:14px">
        Vehicles removed from your plan. Upgrade to reactivate them.
      </p>
      <div class="table-wrap">
        <table>
          <thead>
            <tr><th>Phone</th><th>Driver</th><th>Vehicle</th><th>Type</th><th>Status</th><th>Last seen</th><th>Latitude</th><th>Longitude</th><th>Speed</th></tr>
          </thead>
          <tbody id="pausedEntries"></tbody>
        </table>
      </div>
      <div class="muted" id="pausedEntriesEmpty" style="padding:12px;display:none">No paused vehicles.</div>
    </div>
  </div>
</div>
<script>
if (!localStorage.getItem('tlc_token')) location.href='login.html';
function auth(headers){ return {...headers, 'X-Company-Token': localStorage.getItem('tlc_token') || ''}; }
let lastData = null;
let deviceOptions = [];
let menuOpen=false;
const companyMenuInitialSearch = new URLSearchParams(location.search);
const companyMenuIsEmbedded = companyMenuInitialSearch.get('embedded') === '1' || window !== window.top;
async function load() {
  try {
    const results = await Promise.allSettled([
      fetch('/api/data',{headers:auth()}),
      fetch('/api/devices/used')
    ]);
    if (results[0].status !== 'fulfilled') throw results[0].reason || new Error('No data');
    const res = results[0].value;
    if (!res.ok) throw new Error(await res.text());
    const data = await res.json();
    const usedVehicles = results[1].status === 'fulfilled' && results[1].value.ok ? await results[1].value.json() : data.vehicles || [];
    const pricing = calculatePricing(data);
    lastData = {...data, pricing, usedVehicles};
    if (document.getElementById('code')) document.getElementById('code').textContent = data.company.connectionCode || '-';
    if (document.getElementById('companyInfo')) document.getElementById('companyInfo').innerHTML = '<strong>'+esc(data.company.name)+'</strong> ('+esc(data.company.id)+')';
    if (document.getElementById('plan')) document.getElementById('plan').textContent = 'Plan: '+data.company.plan+', vehicles allowed: '+usedVehicles.length+' / '+data.company.vehicleLimit;
    if (document.getElementById('billingInfo')) document.getElementById('billingInfo').innerHTML = billingHtml(lastData);
    refreshCompanyNameMenu(data.company.name);
    if (document.getElementById('devices')) document.getElementById('devices').textContent = 'Devices: '+data.devices.length;
    // Pre-fill Company Settings form
    const coName = document.getElementById('coName');
    const coEmail = document.getElementById('coEmail');
    if (coName && !coName.dataset.userEdited) coName.value = data.company.name || '';
    if (coEmail && !coEmail.dataset.userEdited) coEmail.value = data.company.email || '';
    if (!deviceOptions.length) {
      const [typesRes, makesRes] = await Promise.all([fetch('/api/devices/vehicle-types'), fetch('/api/devices/vehicle-makes')]);
      const types = typesRes.ok ? await typesRes.json() : {};
      const makes = makesRes.ok ? await makesRes.json() : {};
      deviceOptions = {types, makes};
      fillSelect(document.getElementById('vehicleType'), deviceOptions.types);
    }
    const statusNames = {online:'Online',gps_off:'GPS Off',stale:'No GPS',offline:'Offline',unpaired:'Waiting'};
    function deviceRow(d){
      const profile = d.profile || {name:'Custom unknown vehicle',type:d.vehicleType||'van'};
      const gpsOff = d.locationDisabled ? ' <span class="status gps_off">GPS Off</span>' : '';
      return '<tr>' +
        '<td>'+esc(d.phone||'-')+'</td>' +
        '<td>'+esc(d.driverName||'-')+'</td>' +
        '<td>'+esc(profile.name)+'<div class="muted">'+esc(d.vehicle||'')+'</div></td>' +
        '<td>'+esc(profile.type)+'</td>' +
        '<td><span class="status '+esc(d.effectiveStatus)+'">'+esc(statusNames[d.effectiveStatus]||d.effectiveStatus)+'</span>'+gpsOff+'</td>' +
        '<td>'+esc(d.lastSeen||'-')+'</td>' +
        '<td>'+esc(d.latitude)+'</td>' +
        '<td>'+esc(d.longitude)+'</td>' +
        '<td>'+esc(d.speedKmh)+'</td>' +
        '</tr>';
    }
    if (document.getElementById('entries')) document.getElementById('entries').innerHTML = data.devices.filter(d=>d.active).map(d=>deviceRow(d)).join('') || '<tr><td colspan="9" class="muted">No active devices.</td></tr>';
    if (document.getElementById('pausedEntries')) {
      document.getElementById('pausedEntries').innerHTML = data.devices.filter(d=>!d.active).map(d=>deviceRow(d)).join('');
      const pausedDevices = data.devices.filter(d=>!d.active);
      if (document.getElementById('pausedEntriesEmpty')) document.getElementById('pausedEntriesEmpty').style.display = pausedDevices.length ? 'none' : '';
    }
  } catch(err) {
    console.log(err);
    setTimeout(load,3000);
  }
}
load();
refreshMenu();
id('vehicleType')?.addEventListener('change',()=>fillSelect(document.getElementById('vehicleType'), deviceOptions.types||{}));
id('coName')?.addEventListener('input',()=>id('coName').dataset.userEdited='1');
id('coEmail')?.addEventListener('input',()=>id('coEmail').dataset.userEdited='1');
function id(v){ return document.getElementById(v); }
function session(){ try { return JSON.parse(localStorage.getItem('tlc_session')||'null'); } catch(e){ return null; } }
async function refreshMenu(){
  const context = session();
  if (!context) return;
  try {
    const res = await fetch('/api/menu');
    if (!res.ok) return;
    const menu = await res.json();
    id('menuPanel').innerHTML = Array.isArray(menu) && menu.length ? menu.map(item => { const type = item.type || 'link'; const value = item.value || item.url || item.href || ''; const label = item.label || item.title || value || type; const styles = []; if (item.backgroundColor) styles.push('background:' + item.backgroundColor); if (item.color) styles.push('color:' + item.color); if (item.fontSize) styles.push('font-size:' + item.fontSize + (String(item.fontSize).match(/\d$/) ? 'px' : '')); const style = styles.length ? ' style="' + styles.join(';') + '"' : ''; if (type === 'clipboard') return '<a onclick="copyMenuValue(' + JSON.stringify(value) + ')">Copy ' + label + '</a>'; if (label.toLowerCase().includes('logout')) return '<a' + style + ' data-title="' + (item.title || label) + '" onclick="logout(' + JSON.stringify(item.title || label) + ');return false;" href="#">' + label + '</a>'; if (type === 'custom') return '<a' + style + (item.newTab ? ' href="' + value + '" target="_blank" rel="noopener noreferrer"' : ' href="' + value + '"') + '>' + label + '</a>'; if (type === 'navigation') return '<a' + style + (item.newTab ? ' href="' + value + '" target="_blank" rel="noopener noreferrer"' : ' href="' + value + '"') + '>' + label + '</a>'; return '<a' + style + ' href="' + value + '">' + label + '</a>'; }).join('') : '<div class="menu-empty">No menu items available.</div>';
  } catch(err) { console.error(err); }
}
function toggleMenu(){
  menuOpen=!menuOpen;
  document.getElementById('menuPanel').classList.toggle('open',menuOpen);
}
function refreshCompanyNameMenu(name) {
  refreshMenu();
  if (document.getElementById('coName') && !document.getElementById('coName').dataset.userEdited) document.getElementById('coName').value = name;
}
if (!companyMenuIsEmbedded) {
  if (id('menuPanel')) id('menuPanel').addEventListener('click',e=>{
    if(e.target.textContent.trim()==='Logout'){toggleMenu();logout();return;}
    if(e.target.tagName==='BUTTON'){toggleMenu();setTimeout(()=>location.href='login.html',0);}
  });
  document.addEventListener('click',e=>{
    if(!e.target.closest('.menu-wrap')&&menuOpen){menuOpen=false;document.getElementById('menuPanel').classList.remove('open');}
  });
}
function logout(title){
  if(!confirm('Are you sure you want to logout?')) return;
  localStorage.removeItem('tlc_token');
  localStorage.removeItem('tlc_company_id');
  localStorage.removeItem('tlc_company');
  localStorage.removeItem('tlc_session');
  alert(title || 'You have been logged out.');
  if (window.top !== window.self) window.top.location.href='login.html';
  else location.href='login.html';
}
function copyCode(){ if(!lastData?.company?.connectionCode) return; navigator.clipboard.writeText(lastData.company.connectionCode).then(()=>alert('Copied')); }
function copyMenuValue(value){ if(!value) return; navigator.clipboard.writeText(value).then(()=>alert('Copied')); }
function esc(v){return String(v??'').replace(/[&<>"']/g,s=>({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[s]))}
function fillSelect(select,map){
  const node=typeof select==='string'?document.getElementById(select):select;
  const val=node.value;
  map = Object.assign({car:"Car",van:"Van",coach:"Coach",bus:"Bus","motor-bike":"Motorbike",boat:"Boat",truck:"Truck",lorry:"Lorry","stretchy-lorry":"Stretchy Lorry",train:"Train",airplane:"Airplane",taxi:"Taxi",rickshaw:"Rickshaw","auto-rickshaw":"Auto-rickshaw",transformer:"Transformer"}, map || {});
  node.innerHTML=Object.keys(map).map(k=>'<option value="'+k+'">'+map[k]+'</option>').join('');
  if(val && map[val]) node.value=val;
}
function billingHtml(data){
  return '';
}
function calculatePricing(data){
  const plans = [{plan:'free',price:0,limit:1},{plan:'starter2',price:9.99,limit:2},{plan:'starter3',price:14.99,limit:3},{plan:'pro5',price:24.99,limit:5},{plan:'pro10',price:39.99,limit:10},{plan:'pro15',price:54.99,limit:15},{plan:'pro20',price:79.99,limit:20},{plan:'business30',price:99.99,limit:30}];
  const current = plans.find(p=>p.plan===data.company?.plan) || plans[0];
  return {current, plan:current, price:current.price, billedByUsage:current.price, savings:0, status:'plan'};
}
async function saveCompanySettings(){
  const name=(id('coName')?.value||'').trim();
  const email=(id('coEmail')?.value||'').trim();
  const vehicleType=(id('coVehicleType')?.value||'').trim();
  if(!name){ alert('Company name is required.'); return; }
  const res=await fetch('/api/company',{method:'PUT',headers:auth({'Content-Type':'application/json'}),body:JSON.stringify({name,email,vehicleType})});
  const result=await res.json().catch(()=>({}));
  if(!res.ok){ alert(result.error||'Could not save.'); return; }
  alert('Company settings saved.');
  load();
}
async function saveDevice(){
  const vehicleType=(id('vehicleType')?.value||'').trim();
  const maxSpeedKmh=Number(id('maxSpeed')?.value)||80;
  const res=await fetch('/api/devices',{method:'POST',headers:auth({'Content-Type':'application/json'}),body:JSON.stringify({vehicleType,maxSpeedKmh})});
  const result=await res.json().catch(()=>({}));
  if(!res.ok||!result.ok){ alert(result.error||'Could not save the device.'); return; }
  await load();
  const device=(lastData?.devices||[]).find(d=>d.id===result.id);
  alert('Device saved. Pairing code for the driver\'s phone: '+(device?.pairCode||'-'));
}
async function rotateCode(){
  if(!lastData?.company?.id) return;
  const admin=prompt('Admin token');
  if(!admin) return;
  const res=await fetch('/api/companies/rotate-code',{method:'POST',headers:{'Content-Type':'application/json','X-Admin-Token':admin},body:JSON.stringify({companyId:lastData.company.id})});
  const result=await res.json().catch(()=>({}));
  if(!res.ok){ alert(result.error||'Could not make a new code ('+res.status+').'); return; }
  alert('New company code: '+result.connectionCode);
  load();
}
load();
setInterval(load,5000);
</script>
</body>
</html>
""";
}

// Builds the sign-in page: one card with an email field, a code field and a button for each step.
// Its script posts JSON to /api/auth/request and /api/auth/verify and shows the result or error
// text below the form.
static string LoginHtml()
{
    // The page's post() throws when either the HTTP status is not OK or result.ok is falsy, so a
    // 200 reply with ok=false still shows as an error. After verification it stores the token,
    // company id, company JSON and a session object under the tlc_ keys the dashboard reads, then
    // goes to "/".
    return """
<!doctype html>
<html>
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width,initial-scale=1">
<meta name="color-scheme" content="light">
<title>5x-control Cloud - Sign in</title>
<link rel="icon" type="image/png" href="/icon.png">
<style>
:root{--brand:#ff6a00;--brand-dark:#FF5603;--ink:#43413f;--muted:#7a756f;--panel:#fffdf9;--line:#d9d6cd;--danger:#b04f3a;--shadow:0 10px 28px rgba(67,65,63,.13)}
*{box-sizing:border-box}
body{margin:0;min-height:100vh;display:grid;place-items:center;background:linear-gradient(180deg,#f2f1ed 0,#eeeee9 50%,#e9e8e3 100%);color:var(--ink);font:15px system-ui,-apple-system,Segoe UI,Arial,sans-serif}
.card{width:min(420px,calc(100% - 28px));background:var(--panel);border:1px solid var(--line);border-top:4px solid var(--brand);border-radius:18px;padding:24px;box-shadow:var(--shadow)}
h1{font-size:22px;margin:0 0 6px;font-weight:950}
label{display:block;margin:14px 0 6px;font-size:12px;text-transform:uppercase;letter-spacing:.08em;color:var(--muted);font-weight:950}
input{width:100%;border:1px solid var(--line);border-radius:10px;padding:11px 14px;background:var(--panel);color:var(--ink);font-size:14px}
button{margin-top:10px;width:100%;background:var(--brand);color:#fff;border:1px solid var(--brand-dark);border-radius:12px;padding:12px 14px;font-weight:900;cursor:pointer}
#message{margin-top:14px;font-size:13px;color:var(--muted)}
#message.error{color:var(--danger)}
</style>
</head>
<body>
<div class="card">
  <h1>Sign in</h1>
  <label for="email">Email</label>
  <input id="email" type="email" autocomplete="email">
  <button type="button" onclick="requestCode()">Email me a login code</button>
  <label for="code">Login code</label>
  <input id="code" inputmode="numeric" autocomplete="one-time-code">
  <button type="button" onclick="verifyCode()">Sign in</button>
  <div id="message"></div>
</div>
<script>
function value(name){ return document.getElementById(name).value.trim(); }
function show(text, error){ const node=document.getElementById('message'); node.textContent=text; node.className=error?'error':''; }
async function post(path, body){
  const res=await fetch(path,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});
  const result=await res.json().catch(()=>({}));
  if(!res.ok||!result.ok) throw new Error(result.error||'Request failed ('+res.status+').');
  return result;
}
async function requestCode(){
  try { show((await post('/api/auth/request',{email:value('email')})).message); } catch(err) { show(err.message,true); }
}
async function verifyCode(){
  try {
    const result=await post('/api/auth/verify',{email:value('email'),code:value('code')});
    localStorage.setItem('tlc_token',result.token);
    localStorage.setItem('tlc_company_id',result.company.id);
    localStorage.setItem('tlc_company',JSON.stringify(result.company));
    localStorage.setItem('tlc_session',JSON.stringify({token:result.token,companyId:result.company.id}));
    location.href='/';
  } catch(err) { show(err.message,true); }
}
</script>
</body>
</html>
""";
}

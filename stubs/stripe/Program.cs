// A stand-in for Stripe's checkout API, so that the cloud's billing can be tried on a machine that
// cannot reach Stripe. It only opens checkout sessions: it takes no payment and never reports one.
// Start: dotnet run --project stubs/stripe -- --urls http://127.0.0.1:12111
var app = WebApplication.Create(args);

app.MapPost("/v1/checkout/sessions", async (HttpRequest request) =>
{
    var key = request.Headers.Authorization.ToString();
    if (!key.StartsWith("Bearer ") || string.IsNullOrWhiteSpace(key[7..]))
        return Results.Json(new { error = new { type = "invalid_request_error", message = "You did not provide an API key." } }, statusCode: 401);
    var form = await request.ReadFormAsync();
    if (string.IsNullOrWhiteSpace(form["line_items[0][price]"]))
        return Results.Json(new { error = new { type = "invalid_request_error", message = "Missing required param: line_items[0][price]." } }, statusCode: 400);
    var id = "cs_test_" + Guid.NewGuid().ToString("N");
    return Results.Json(new
    {
        id,
        @object = "checkout.session",
        url = $"{request.Scheme}://{request.Host}/c/pay/{id}",
        status = "open",
        payment_status = "unpaid",
        client_reference_id = form["client_reference_id"].ToString(),
        customer_email = form["customer_email"].ToString(),
        mode = form["mode"].ToString()
    });
});

app.Run();

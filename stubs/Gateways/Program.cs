// Stand-in for SalesForce's lead API, Razorpay's API and Paytm's transaction-status API (not the real
// products): one HTTP server on 127.0.0.1:8090 (or --urls), state in memory. Nothing is paid unless a
// test registered it through the /razorpay/test/... or /paytm/test/... endpoints.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:8090");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var tokens = new ConcurrentDictionary<string, bool>();
var leads = new ConcurrentDictionary<string, JsonObject>();
var orders = new ConcurrentDictionary<string, JsonObject>();
var payments = new ConcurrentDictionary<string, JsonObject>();
var paytmPaid = new ConcurrentDictionary<string, string>();

string NewId(string prefix, int bytes = 7) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
async Task<JsonNode> ReadJson(HttpRequest r)
{
    using var reader = new StreamReader(r.Body, Encoding.UTF8);
    string text = await reader.ReadToEndAsync();
    try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch (JsonException) { return null; }
}
string Str(JsonNode n) => n == null ? null : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();
var jsonOpts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
IResult Json(object o, int status = 200) => Results.Text(o is JsonNode n ? n.ToJsonString(jsonOpts) : JsonSerializer.Serialize(o, jsonOpts), "application/json", Encoding.UTF8, status);

// ---- SalesForce lead API ----
app.MapPost("/salesforce/token", () =>
{
    // This stub issues a token to any request, while Salesforce issues one only for valid
    // credentials.
    string token = NewId("00D", 24);
    tokens[token] = true;
    return Json(new { access_token = token, token_type = "Bearer" });
});

app.MapPost("/salesforce/lead/step{n:int}", async (int n, HttpRequest req) =>
{
    string auth = req.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth.Substring(7).Trim()))
        return Json(new { message = "Session expired or invalid" }, 401);
    if (n < 1 || n > 4) return Results.NotFound();
    if ((await ReadJson(req) as JsonObject)?["data"] is not JsonObject data)
        return Json(new { id = (string)null, message = "Request body is not JSON of the form {\"data\":{...}}" }, 400);
    if (n == 1)
    {
        data.Remove("id");
        string id = NewId("00Q", 8);
        leads[id] = data;
        return Json(new { id });
    }
    string leadId = Str(data["id"]);
    if (string.IsNullOrEmpty(leadId) || !leads.TryGetValue(leadId, out var lead))
        return Json(new { message = "No lead with id '" + leadId + "'" });
    lock (lead)
        foreach (var kv in data.ToList()) if (kv.Key != "id") lead[kv.Key] = kv.Value?.DeepClone();
    return Json(new { id = leadId });
});

// ---- Razorpay API ----
bool BasicAuth(HttpRequest r)
{
    string a = r.Headers.Authorization.ToString();
    try { return a.StartsWith("Basic ") && Encoding.UTF8.GetString(Convert.FromBase64String(a.Substring(6).Trim())).Contains(':'); }
    catch (FormatException) { return false; }
}
IResult RzpError(string desc, int status) => Json(new { error = new { code = "BAD_REQUEST_ERROR", description = desc } }, status);

app.MapPost("/razorpay/v1/orders", async (HttpRequest req) =>
{
    // This stub accepts any Basic header whose decoded value contains a colon, while Razorpay
    // rejects keys it did not issue.
    if (!BasicAuth(req)) return RzpError("The api key provided is invalid", 401);
    var body = await ReadJson(req) as JsonObject;
    if (body == null || !long.TryParse(Str(body["amount"]), out long amount) || amount < 0)
        return RzpError("The amount must be an integer.", 400);
    if (amount < 100) return RzpError("Order amount less than minimum amount allowed", 400);
    string id = NewId("order_");
    var order = new JsonObject
    {
        ["id"] = id, ["entity"] = "order", ["amount"] = amount, ["amount_paid"] = 0, ["amount_due"] = amount,
        ["currency"] = Str(body["currency"]) ?? "INR", ["receipt"] = Str(body["receipt"]), ["status"] = "created",
        ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    };
    orders[id] = order;
    return Json(order);
});

app.MapGet("/razorpay/v1/payments/{id}", (string id, HttpRequest req) =>
{
    if (!BasicAuth(req)) return RzpError("The api key provided is invalid", 401);
    // This stub answers an unknown payment id with 200 and status "failed", while Razorpay answers
    // with a 400 error.
    if (payments.TryGetValue(id, out var p)) return Json(p);
    var unpaid = new JsonObject
    {
        ["id"] = id, ["entity"] = "payment", ["amount"] = 0, ["currency"] = "INR", ["status"] = "failed",
        ["order_id"] = "", ["method"] = "", ["captured"] = false, ["bank"] = null,
        ["error_description"] = "Payment not found or not completed",
    };
    return Json(unpaid);
});

// for tests: register a captured payment
app.MapPost("/razorpay/test/payments", async (HttpRequest req) =>
{
    var b = await ReadJson(req) as JsonObject;
    string id = Str(b?["id"]);
    if (string.IsNullOrEmpty(id)) return Json(new { message = "id required" }, 400);
    long.TryParse(Str(b["amount"]), out long amount);
    var p = new JsonObject
    {
        ["id"] = id, ["entity"] = "payment", ["amount"] = amount, ["currency"] = Str(b["currency"]) ?? "INR",
        ["status"] = "captured", ["order_id"] = Str(b["order_id"]) ?? "", ["method"] = Str(b["method"]) ?? "netbanking",
        ["captured"] = true, ["bank"] = Str(b["bank"]) ?? "HDFC", ["created_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    };
    payments[id] = p;
    if (orders.TryGetValue(p["order_id"].GetValue<string>(), out var o)) lock (o) { o["status"] = "paid"; o["amount_paid"] = amount; o["amount_due"] = 0; }
    return Json(p);
});

// ---- Paytm transaction-status API ----
// The app POSTs to RESP_URL_PTM + "?JsonData=" + json, with the same json as body ({"MID","ORDERID","CHECKSUMHASH"}).
app.MapMethods("/paytm/status", new[] { "GET", "POST" }, async (HttpRequest req) =>
{
    var q = req.Method == "POST" ? await ReadJson(req) as JsonObject : null;
    if (q == null && req.Query.TryGetValue("JsonData", out var jd))
        try { q = JsonNode.Parse(jd.ToString()) as JsonObject; } catch (JsonException) { }
    string orderId = Str(q?["ORDERID"]) ?? "", mid = Str(q?["MID"]) ?? "";
    // This stub checks neither CHECKSUMHASH nor MID, while Paytm's status API rejects a request
    // whose checksum does not match.
    bool paid = paytmPaid.TryGetValue(orderId, out string amount);
    return Json(new Dictionary<string, string>
    {
        ["MID"] = mid, ["ORDERID"] = orderId, ["TXNAMOUNT"] = paid ? amount : "",
        ["STATUS"] = paid ? "TXN_SUCCESS" : "TXN_FAILURE",
        ["RESPCODE"] = paid ? "01" : "334", ["RESPMSG"] = paid ? "Txn Success" : "Invalid Order Id / not paid",
        ["TXNID"] = paid ? "TXN" + orderId : "",
    });
});

// for tests: mark a Paytm order paid
app.MapPost("/paytm/test/paid", async (HttpRequest req) =>
{
    var b = await ReadJson(req) as JsonObject;
    string orderId = Str(b?["ORDERID"]);
    if (string.IsNullOrEmpty(orderId)) return Json(new { message = "ORDERID required" }, 400);
    paytmPaid[orderId] = Str(b["TXNAMOUNT"]) ?? "";
    return Json(new { ORDERID = orderId, STATUS = "TXN_SUCCESS" });
});

app.Run();

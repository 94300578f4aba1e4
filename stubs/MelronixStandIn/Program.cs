// Stand-in for the melroNix REST API that the TwoFactorDll pages call, because the real service
// can't be had here. It answers the calls that ../shared/STANDIN.md lists, as the pages' code calls
// them, checks the signature headers against CustomerID and ApiKey in Pages/web.config, keeps its
// users and customer from users.json in memory, and "sends" SMS, email, push and QR messages by
// writing one line each to its outbox (a file and the console). Links in the outbox are GETs on
// this stand-in that stand for the user's click or phone.
// Usage: dotnet MelronixStandIn.dll <Pages/web.config> <users.json> <outbox file>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using OtpNet;
using QRCoder;

string configPath = args.Length > 0 ? args[0] : "Pages/web.config";
string dataPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "users.json");
string outboxPath = args.Length > 2 ? args[2] : "outbox.log";

var settings = XDocument.Load(configPath).Descendants("appSettings").Elements("add")
    .ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));
string customerId = settings["CustomerID"];
string apiKey = settings["ApiKey"];
string origin = new Uri(settings["BaseUrl"]).GetLeftPart(UriPartial.Authority);

var data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
var users = data["users"].AsArray().Select(u => u.AsObject()).ToList();
var customer = data["customer"].AsObject();
var transactions = new ConcurrentDictionary<string, Tx>();
var latestMobileTx = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
object gate = new object();

// methodName and methodDisplayName that policy/get gives each configured authType.
var policyPairs = new Dictionary<string, (string Name, string Display)>
{
    ["SMS"] = ("OTP OVER SMS", "SMS"),
    ["EMAIL"] = ("OTP OVER EMAIL", "EMAIL"),
    ["SMS AND EMAIL"] = ("OTP OVER SMS AND EMAIL", "SMS AND EMAIL"),
    ["OUT OF BAND SMS"] = ("SMS LINK", "SMS LINK"),
    ["OUT OF BAND EMAIL"] = ("EMAIL LINK", "OUT OF BAND EMAIL"),
    ["MOBILE AUTHENTICATION"] = ("QR CODE AUTHENTICATION", "MOBILE AUTHENTICATION"),
    ["SECURITY QUESTIONS"] = ("SECURITY QUESTIONS", "SECURITY QUESTIONS"),
};

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(origin);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

// Every API call carries Customer-Key, Timestamp and Authorization = SHA-512(CustomerID + Timestamp + ApiKey).
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api") || ctx.Request.Path.StartsWithSegments("/rest"))
    {
        string key = ctx.Request.Headers["Customer-Key"];
        string timestamp = ctx.Request.Headers["Timestamp"];
        string authorization = ctx.Request.Headers["Authorization"];
        string expected = Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(customerId + timestamp + apiKey)));
        if (key != customerId || string.IsNullOrEmpty(timestamp) || authorization != expected)
        {
            ctx.Response.StatusCode = 401;
            return;
        }
    }
    await next();
});

app.MapPost("/api/admin/users/get", (JsonObject body) =>
{
    var user = FindUser(Str(body, "username"));
    if (user == null) return Results.Json(new { status = "FAILED", message = "User not found." });
    return Results.Json(new
    {
        status = "SUCCESS",
        username = Str(user, "username"),
        email = Str(user, "email"),
        phone = Str(user, "phone"),
        alternateEmail = Str(user, "alternateEmail"),
        users = new[] { new { username = Str(user, "username"), email = Str(user, "email"), phone = Str(user, "phone"), enforce_2faOnNextLogin = Flag(user, "enforce2faOnNextLogin") } }
    });
});

app.MapPost("/api/admin/policy/get", (JsonObject body) =>
{
    var user = FindUser(Str(body, "username"));
    if (user == null) return Results.Json(new { status = "FAILED", message = "User not found." });
    var methods = Methods(user).Select(m => policyPairs.TryGetValue(m, out var pair) ? pair : (m, m))
        .Select(p => new { methodName = p.Item1, methodDisplayName = p.Item2 });
    return Results.Json(new { status = "SUCCESS", secondFactorEnabled = Flag(user, "secondFactorEnabled"), user2FAMethods = methods });
});

app.MapPost("/api/admin/users/update", (JsonObject body) =>
{
    var user = FindUser(Str(body, "username"));
    string authType = Str(body, "authType");
    if (user == null || string.IsNullOrEmpty(authType)) return Results.Json(new { status = "FAILED", message = "User not found." });
    lock (gate)
    {
        if (!Methods(user).Contains(authType)) user["methods"].AsArray().Add(authType);
        if (!string.IsNullOrEmpty(Str(body, "phone"))) user["phone"] = Str(body, "phone");
        if (!string.IsNullOrEmpty(Str(body, "email"))) user["email"] = Str(body, "email");
        user["enforce2faOnNextLogin"] = Str(body, "enforce2faOnNextLogin") == "true";
    }
    return Results.Json(new { status = "SUCCESS", message = "User updated." });
});

app.MapGet("/api/admin/customer-options/getall", (string customerKey) =>
{
    if (customerKey != customerId) return Results.Json(new { status = "FAILED", message = "Unknown customer." });
    return Results.Json(new Dictionary<string, object>
    {
        ["ENDUSER_DEFAULT_2FA_AUTH_METHOD"] = Str(customer, "ENDUSER_DEFAULT_2FA_AUTH_METHOD"),
        ["ENDUSER_2FA_ENABLED_METHODS"] = customer["ENDUSER_2FA_ENABLED_METHODS"].ToJsonString(),
    });
});

app.MapPost("/api/auth/challenge", (JsonObject body) =>
{
    string authType = Str(body, "authType");
    string username = Str(body, "username");
    var tx = new Tx();
    string message;
    switch (authType)
    {
        case "SMS":
        case "EMAIL":
        case "SMS AND EMAIL":
        case "SOFT TOKEN":
            var recipients = new List<string>();
            var user = FindUser(username);
            if (authType == "SMS") recipients.Add(Str(body, "phone"));
            else if (authType == "EMAIL") recipients.Add(Str(body, "email"));
            else if (authType == "SOFT TOKEN" && user != null) recipients.Add("melroNix Authenticator of " + Str(user, "username"));
            else if (authType == "SMS AND EMAIL") recipients.AddRange(user != null ? new[] { Str(user, "phone"), Str(user, "email") } : new[] { username });
            recipients.RemoveAll(string.IsNullOrEmpty);
            if (recipients.Count == 0) return Failed("No recipient for " + authType + ".");
            tx.Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            foreach (var to in recipients) Send(authType, to, "Your melroNix one-time code is " + tx.Code);
            message = "A one-time code has been sent to " + string.Join(" and ", recipients) + ".";
            break;
        case "KBA":
            var kbaUser = FindUser(username);
            var registered = kbaUser?["securityQuestions"]?.AsArray().Select(q => Str(q.AsObject(), "question")).ToList();
            if (registered == null || registered.Count < 2) return Failed("No security questions are registered.");
            tx.Questions = registered.OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).Take(2).ToList();
            message = "Please answer your security questions.";
            break;
        case "OUT OF BAND SMS":
        case "OUT OF BAND EMAIL":
        case "PUSH NOTIFICATIONS":
        case "MOBILE AUTHENTICATION":
            string target = authType == "OUT OF BAND SMS" ? Str(body, "phone") : authType == "OUT OF BAND EMAIL" ? Str(body, "email") : username;
            bool needsUser = authType == "PUSH NOTIFICATIONS" || authType == "MOBILE AUTHENTICATION";
            if (string.IsNullOrEmpty(target) || needsUser && FindUser(target) == null)
                return Failed("No recipient for " + authType + ".");
            Send(authType, target, "accept " + Link(tx, "accept") + " deny " + Link(tx, "deny"));
            message = authType == "MOBILE AUTHENTICATION" ? "Scan the QR code with the melroNix Authenticator app."
                : authType == "PUSH NOTIFICATIONS" ? "A push notification has been sent to your melroNix Authenticator app. Please ACCEPT or DENY it."
                : "A link has been sent to " + target + ". Please click it to ACCEPT or DENY the sign-in.";
            if (authType == "MOBILE AUTHENTICATION") latestMobileTx[target] = tx.Id;
            break;
        default:
            return Failed("The method " + authType + " is not supported.");
    }
    transactions[tx.Id] = tx;
    return Results.Json(new
    {
        status = "SUCCESS",
        txId = tx.Id,
        authType,
        message,
        questions = tx.Questions?.Select(q => new { question = q }),
        qrCode = authType == "MOBILE AUTHENTICATION" ? QrPng(Link(tx, "accept")) : null
    });
});

app.MapPost("/api/auth/validate", (JsonObject body) =>
{
    string token = Str(body, "token");
    transactions.TryGetValue(Str(body, "txId") ?? "", out var tx);
    bool ok;
    if (Str(body, "authType") == "KBA")
    {
        var user = FindUser(Str(body, "username"));
        var registered = user?["securityQuestions"]?.AsArray().ToDictionary(q => Str(q.AsObject(), "question"), q => Str(q.AsObject(), "answer")) ?? new Dictionary<string, string>();
        var answers = (body["answers"] as JsonArray)?.Select(a => a.AsObject()).ToList() ?? new List<JsonObject>();
        ok = tx != null && tx.Questions != null && tx.State == "IN_PROGRESS"
            && tx.Questions.All(q => answers.Any(a => Str(a, "question") == q
                && registered.TryGetValue(q, out var answer) && string.Equals(answer.Trim(), (Str(a, "answer") ?? "").Trim(), StringComparison.OrdinalIgnoreCase)));
    }
    else if (body["secretRequired"]?.GetValue<bool>() == true)
    {
        string secret = Str(FindUser(Str(body, "username")), "authenticatorSecret");
        ok = !string.IsNullOrEmpty(secret) && VerifyTotp(secret, token);
    }
    else
    {
        ok = tx != null && tx.Code != null && tx.State == "IN_PROGRESS" && tx.Code == token;
    }
    if (ok && tx != null) tx.State = "SUCCESS";
    return Results.Json(new { status = ok ? "SUCCESS" : "FAILED", message = ok ? "Validated." : "Validation failed." });
});

app.MapPost("/api/auth/auth-status", (JsonObject body) =>
{
    if (!transactions.TryGetValue(Str(body, "txId") ?? "", out var tx)) return Failed("Unknown transaction.");
    string state = tx.CurrentState();
    return Results.Json(new { status = state, message = "The request is " + state + "." });
});

app.MapPost("/rest/mobile/poll", (JsonObject body) =>
{
    string state = latestMobileTx.TryGetValue(Str(body, "userKey") ?? "", out var id) && transactions.TryGetValue(id, out var tx) ? tx.CurrentState() : "FAILED";
    return Results.Json(new { statusCode = state, message = "The request is " + state + "." });
});

app.MapPost("/api/auth/google-auth-secret", (JsonObject body) =>
{
    string email = Str(body, "username");
    if (FindUser(email) == null) return Failed("User not found.");
    string secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
    string uri = "otpauth://totp/melroNix:" + Uri.EscapeDataString(email) + "?secret=" + secret + "&issuer=melroNix";
    return Results.Json(new { status = "SUCCESS", secret, qrCodeData = QrPng(uri) });
});

app.MapPost("/api/auth/validate-google-auth-secret", (JsonObject body) =>
{
    var user = FindUser(Str(body, "username"));
    string secret = Str(body, "secret");
    if (user == null || string.IsNullOrEmpty(secret) || !VerifyTotp(secret, Str(body, "otpToken"))) return Failed("Invalid passcode.");
    lock (gate) user["authenticatorSecret"] = secret;
    return Results.Json(new { status = "SUCCESS", message = "The authenticator is registered." });
});

app.MapPost("/api/auth/register", (JsonObject body) =>
{
    var user = FindUser(Str(body, "username"));
    var list = body["questionAnswerList"] as JsonArray;
    if (user == null || list == null || list.Count == 0) return Failed("Nothing to register.");
    lock (gate) user["securityQuestions"] = JsonNode.Parse(list.ToJsonString());
    return Results.Json(new { status = "SUCCESS", message = "The security questions are registered." });
});

app.MapPost("/api/auth/register-mobile", (JsonObject body) =>
{
    string email = Str(body, "username");
    if (FindUser(email) == null) return Failed("User not found.");
    var tx = new Tx();
    transactions[tx.Id] = tx;
    Send("REGISTER MOBILE", email, "accept " + Link(tx, "accept"));
    return Results.Json(new { status = "IN_PROGRESS", txId = tx.Id, qrCode = QrPng(Link(tx, "accept")), message = "Scan the QR code with the melroNix Authenticator app." });
});

app.MapPost("/api/auth/registration-status", (JsonObject body) =>
{
    bool done = transactions.TryGetValue(Str(body, "txId") ?? "", out var tx) && tx.State == "SUCCESS";
    return Results.Json(new { status = done ? "SUCCESS" : "IN_PROGRESS", message = done ? "The app is registered." : "Waiting for the app." });
});

// The user's click on a link, or the phone's answer.
app.MapGet("/standin/{answer}/{txId}", (string answer, string txId) =>
{
    if (!transactions.TryGetValue(txId, out var tx) || tx.CurrentState() != "IN_PROGRESS" || (answer != "accept" && answer != "deny"))
        return Results.Content("This request is no longer open.", "text/plain");
    tx.State = answer == "accept" ? "SUCCESS" : "DENIED";
    return Results.Content(answer == "accept" ? "Accepted." : "Denied.", "text/plain");
});

app.Run();

JsonObject FindUser(string name) =>
    string.IsNullOrEmpty(name) ? null : users.FirstOrDefault(u =>
        string.Equals(Str(u, "username"), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Str(u, "email"), name, StringComparison.OrdinalIgnoreCase));

static string Str(JsonObject o, string key) => o?[key] == null ? null : o[key].ToString();

static bool Flag(JsonObject o, string key) => o[key]?.GetValue<bool>() == true;

static List<string> Methods(JsonObject user) => user["methods"].AsArray().Select(m => m.ToString()).ToList();

static IResult Failed(string message) => Results.Json(new { status = "FAILED", message });

static bool VerifyTotp(string secret, string token) =>
    !string.IsNullOrEmpty(token) && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(token, out _, VerificationWindow.RfcSpecifiedNetworkDelay);

static string QrPng(string text) =>
    Convert.ToBase64String(new PngByteQRCode(new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.Q)).GetGraphic(5));

string Link(Tx tx, string answer) => origin + "/standin/" + answer + "/" + tx.Id;

void Send(string channel, string to, string text)
{
    string line = DateTime.UtcNow.ToString("s") + " " + channel + " to " + to + ": " + text;
    lock (gate) File.AppendAllText(outboxPath, line + "\n");
    Console.WriteLine(line);
}

class Tx
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Code;
    public List<string> Questions;
    public string State = "IN_PROGRESS";
    public DateTime Created = DateTime.UtcNow;

    // An unanswered request expires after five minutes.
    public string CurrentState() => State == "IN_PROGRESS" && DateTime.UtcNow - Created > TimeSpan.FromMinutes(5) ? "FAILED" : State;
}

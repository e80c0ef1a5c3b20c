// Stand-in for the soltevan dynamic-DNS server (https://localhost:8443): the calls the Windows
// client makes (/api/v1/client, /nic/status, /nic/update, /nic/password, /nic/certificate, /ha/…),
// with the accounts of data.json. It checks Basic auth, keeps addresses, times and passwords in
// memory and issues certificates signed by its own CA (made by stubs/setup).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string here = Directory.GetCurrentDirectory();   // stubs/server, where stubs/setup starts it
string state = Environment.GetEnvironmentVariable("STUB_STATE") ?? "/var/lib/soltevan-stubs";
JsonNode data = JsonNode.Parse(File.ReadAllText(Path.Combine(here, "data.json")));
var accounts = data["accounts"].AsArray().Select(a => new Account
{
    Hostname = (string)a["hostname"], Username = (string)a["username"],
    Password = (string)a["password"], State = (string)a["state"],
}).ToList();
X509Certificate2 ca = X509Certificate2.CreateFromPemFile(Path.Combine(state, "ca.crt"), Path.Combine(state, "ca.key"));

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders().AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(8443, o => o.UseHttps(
    X509Certificate2.CreateFromPemFile(Path.Combine(state, "localhost.crt"), Path.Combine(state, "localhost.key")))));
var app = builder.Build();

IResult Error(int status, string error, string message) =>
    Results.Json(new { error, message }, statusCode: status);

// The account of the request's Basic auth, or null.
Account Login(HttpRequest req)
{
    string h = req.Headers.Authorization;
    if (h == null || !h.StartsWith("Basic ")) return null;
    string pair;
    try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6))); } catch (FormatException) { return null; }
    int colon = pair.IndexOf(':');
    if (colon < 0) return null;
    string user = pair.Substring(0, colon), pass = pair.Substring(colon + 1);
    lock (accounts)
        return accounts.FirstOrDefault(a => string.Equals(a.Username, user, StringComparison.OrdinalIgnoreCase) && a.Password == pass);
}

string Caller(HttpContext ctx)
{
    IPAddress ip = ctx.Connection.RemoteIpAddress;
    return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
}

string Iso(DateTime? t) => t?.ToString("yyyy-MM-ddTHH:mm:ssZ") ?? "";

app.MapGet("/api/v1/client", () => Results.Json(new
{
    version = (string)data["client"]["version"], page = (string)data["client"]["page"],
}));

app.MapGet("/nic/status", (HttpContext ctx) =>
{
    Account a = Login(ctx.Request);
    if (a == null) return Error(401, "auth", "Benutzername oder Passwort ist falsch.");
    if (a.State == "disabled") return Error(403, "disabled", "");
    lock (a) return Results.Json(new
    {
        hostname = a.Hostname, enabled = true, pending = a.State == "pending",
        ipv4 = a.IPv4, ipv6 = a.IPv6, last_update = Iso(a.LastUpdate), last_seen = Iso(a.LastSeen),
        certificate_valid_until = a.Certificate == null ? "" : Iso(a.Certificate.NotAfter.ToUniversalTime()),
        your_ip = Caller(ctx),
    });
});

// dyndns2: plain-text answers.
app.MapGet("/nic/update", (HttpContext ctx, string hostname, string myip) =>
{
    Account a = Login(ctx.Request);
    if (a == null) return Results.Text("badauth", statusCode: 401);
    if (a.State == "disabled") return Results.Text("abuse");
    if (!string.Equals(hostname, a.Hostname, StringComparison.OrdinalIgnoreCase)) return Results.Text("nohost");
    if (a.State == "pending") return Results.Text("!active");
    string v4 = "", v6 = "";
    foreach (string part in (string.IsNullOrEmpty(myip) ? Caller(ctx) : myip).Split(','))
    {
        if (!IPAddress.TryParse(part.Trim(), out IPAddress ip)) return Results.Text("dnserr");
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) v4 = ip.ToString(); else v6 = ip.ToString();
    }
    lock (a)
    {
        a.LastSeen = DateTime.UtcNow;
        string shown = string.Join(",", new[] { v4, v6 }.Where(s => s.Length > 0));
        if (v4 == a.IPv4 && v6 == a.IPv6) return Results.Text("nochg " + shown);
        a.IPv4 = v4; a.IPv6 = v6; a.LastUpdate = DateTime.UtcNow;
        return Results.Text("good " + shown);
    }
});

app.MapPost("/nic/password", async (HttpContext ctx) =>
{
    Account a = Login(ctx.Request);
    if (a == null) return Error(401, "auth", "Benutzername oder Passwort ist falsch.");
    if (a.State == "disabled") return Error(403, "disabled", "");
    string pw = ctx.Request.HasFormContentType ? (string)(await ctx.Request.ReadFormAsync())["new_password"] : null;
    if (pw == null || pw.Length < 10)
        return Error(400, "weak_password", "Das neue Passwort muss mindestens 10 Zeichen lang sein.");
    lock (accounts) a.Password = pw;
    return Results.Json(new { ok = true });
});

app.MapGet("/nic/certificate", (HttpContext ctx) =>
{
    Account a = Login(ctx.Request);
    if (a == null) return Error(401, "auth", "Benutzername oder Passwort ist falsch.");
    if (a.State != "active") return Error(403, a.State, "Für dieses Konto wird kein Zertifikat ausgestellt.");
    lock (a)
    {
        a.Certificate ??= Issue(a.Hostname);
        return Results.Json(new
        {
            fullchain = a.Certificate.ExportCertificatePem() + "\n" + ca.ExportCertificatePem() + "\n",
            privkey = a.Certificate.GetRSAPrivateKey().ExportPkcs8PrivateKeyPem() + "\n",
            // Triple-DES/SHA1, the PKCS#12 form that every Windows (and Mono) reads.
            pfx = Convert.ToBase64String(a.Certificate.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, "")),
            valid_until = Iso(a.Certificate.NotAfter.ToUniversalTime()),
        });
    }
});

X509Certificate2 Issue(string hostname)
{
    RSA key = RSA.Create(2048);   // stays with the certificate
    var req = new CertificateRequest("CN=" + hostname, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName(hostname);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    DateTimeOffset now = DateTimeOffset.UtcNow;
    DateTimeOffset from = new[] { now.AddMinutes(-5), new DateTimeOffset(ca.NotBefore) }.Max();
    using X509Certificate2 cert = req.Create(ca, from, now.AddDays(90), RandomNumberGenerator.GetBytes(12));
    return cert.CopyWithPrivateKey(key);
}

// The integration's files, listed from the folder.
string integration = Path.Combine(here, "integration");
IResult Manifest() => Results.Json(new
{
    domain = "soltevan", version = "1.0.0",
    files = Directory.GetFiles(integration, "*", SearchOption.AllDirectories).OrderBy(f => f)
        .Select(f => new { path = Path.GetRelativePath(integration, f).Replace('\\', '/') }),
});
app.MapGet("/ha/manifest2.json", Manifest);

// Written in two parts without a length, so the answer goes out chunked.
app.MapGet("/ha/install-script.yaml", async (HttpContext ctx) =>
{
    string[] lines = File.ReadAllLines(Path.Combine(here, "install-script.yaml"));
    ctx.Response.ContentType = "text/yaml; charset=utf-8";
    await ctx.Response.WriteAsync(string.Join("\n", lines.Take(lines.Length / 2)) + "\n");
    await ctx.Response.WriteAsync(string.Join("\n", lines.Skip(lines.Length / 2)) + "\n");
});

app.MapGet("/ha/files/{**path}", (string path) =>
{
    string full = Path.GetFullPath(Path.Combine(integration, path));
    if (!full.StartsWith(integration + "/") || !File.Exists(full)) return Error(404, "not_found", "Datei nicht gefunden.");
    return Results.File(full, "application/octet-stream");
});

app.Run();

class Account
{
    public string Hostname, Username, Password, State, IPv4 = "", IPv6 = "";
    public DateTime? LastUpdate, LastSeen;
    public X509Certificate2 Certificate;
}

/*
 * Runs the client's Api, Http and Engine calls against the server at Server and checks the answer
 * codes, the status file and the written PEM files. Account builds a Config for a label, and Code
 * turns the outcome of Api.Status into "ok" or the ApiError code, so that expected failures
 * compare as plain strings. Tests that save a config or write status and certificate files run
 * inside a KeptDataFolder block. The Collection attribute keeps these tests from running in
 * parallel with other classes in the "data folder" collection.
 */
using System.IO;
using SolteVan;
using Xunit;

/// <summary>Api, Http and Engine against the server stand-in (started by stubs/setup).</summary>
[Collection("data folder")]
public class ServerTests
{
    const string Server = "https://localhost:8443";

    /// <summary>
    /// Hostname and Username are both the label plus ".ddns.example", so Account("kunde1", …) logs
    /// in as kunde1.ddns.example.
    /// </summary>
    static Config Account(string label, string password)
    {
        return new Config { Server = Server, Hostname = label + ".ddns.example", Username = label + ".ddns.example",
            Password = password, Mode = "pc" };
    }

    /// <summary>
    /// Any exception other than ApiError is not caught here and fails the test.
    /// </summary>
    static string Code(Config c)
    {
        try { Api.Status(c); return "ok"; }
        catch (ApiError e) { return e.Code; }
    }

    [Fact]
    public void StatusChecksTheAccount()
    {
        Config c = Account("kunde1", "Sommer-Garten-42");
        Assert.Equal("ok", Code(c));
        // The server is reached over localhost, so the address it reports back is the loopback
        // address.
        Assert.Equal("127.0.0.1", Api.Status(c).YourIp);
        Assert.Equal("auth", Code(Account("kunde1", "falsch-falsch")));
        // This keeps kunde1's credentials but asks for kunde2's host, which the server refuses
        // with "nohost".
        c.Hostname = "kunde2.ddns.example";
        Assert.Equal("nohost", Code(c));
        Assert.Equal("disabled", Code(Account("gesperrt", "Herbst-Wind-99")));
        Assert.True(Api.Status(Account("neukunde", "Fruehling-2026")).Pending);
    }

    [Fact]
    public void ClientCallsUseTheStoredServer()
    {
        using (new KeptDataFolder())
        {
            // The Api calls below take no server or credentials of their own, so a config must be
            // saved first for them to read.
            Account("kunde2", "Winter-Abend-17").Save();
            string page;
            Assert.Equal("4.5.0", Api.LatestClient(out page));
            Assert.Equal("https://ddns-service.example/download", page);

            // A new password that is too short is refused, with a message naming the 10-character
            // minimum.
            var e = Assert.Throws<ApiError>(() => Api.ChangePassword("kunde2.ddns.example", "Winter-Abend-17", "kurz"));
            Assert.Contains("10 Zeichen", e.Message);
            Api.ChangePassword("kunde2.ddns.example", "Winter-Abend-17", "Neues-Passwort-1");
            Assert.Equal("auth", Code(Account("kunde2", "Winter-Abend-17")));
            // Setting the old password back leaves the account as it was, so later runs can still
            // log in.
            Api.ChangePassword("kunde2.ddns.example", "Neues-Passwort-1", "Winter-Abend-17");

            var manifest = Api.HaManifest();
            Assert.Equal("soltevan", Json.Str(manifest, "domain"));
            Assert.Equal(3, Json.List(manifest, "files").Count);

            string script = Api.HaInstallScript();
            // Every line must end in CRLF: there is no doubled CR, and no bare LF is left once the
            // CRLF pairs are removed.
            Assert.StartsWith("alias: soltevan installieren\r\nsequence:\r\n", script);
            Assert.DoesNotContain("\r\r", script);
            Assert.DoesNotContain("\n", script.Replace("\r\n", ""));
        }
    }

    [Fact]
    public void ChunkedAnswersAreJoined()
    {
        // The server sends this file chunked, so the body only matches the file if the chunks are
        // joined without their size lines.
        HttpResult r = Http.Get(Server, "/ha/install-script.yaml", null, null);
        Assert.Equal("chunked", r.Headers["Transfer-Encoding"]);
        Assert.Equal(File.ReadAllText("../../../../stubs/server/install-script.yaml").Trim(), r.Body);
    }

    [Fact]
    public void CycleReportsTheAddressAndWritesTheStatus()
    {
        using (new KeptDataFolder())
        {
            Config c = Account("kunde1", "Sommer-Garten-42");
            // Depending on whether the server already holds the address, a forced cycle answers
            // "good" or "nochg".
            UpdateResult r = Engine.Cycle(c, true);
            Assert.True(r.Success, r.Message);
            Assert.Contains(r.Code, new[] { "good", "nochg" });
            var state = Util.ReadKv(Const.StatusFile);
            Assert.Equal("127.0.0.1", Util.Get(state, "PublicIPv4"));
            Assert.Equal("1", Util.Get(state, "LastOk"));
            Assert.Equal("127.0.0.1", Api.Status(c).IPv4);

            // An unforced cycle right after the first one is skipped and still counts as a
            // success.
            r = Engine.Cycle(c, false);
            Assert.True(r.Success && r.Skipped);

            Assert.True(Engine.Cycle(Account("neukunde", "Fruehling-2026"), true).Pending);
            // A wrong password is flagged as an auth problem and rewrites LastOk in the status
            // file to "0".
            r = Engine.Cycle(Account("kunde1", "falsch-falsch"), true);
            Assert.True(r.AuthProblem && !r.Success);
            Assert.Equal("0", Util.Get(Util.ReadKv(Const.StatusFile), "LastOk"));
        }
    }

    [Fact]
    public void CertCycleWritesThePemFiles()
    {
        using (new KeptDataFolder())
        {
            Engine.CertCycle(Account("kunde1", "Sommer-Garten-42"));
            var state = Util.ReadKv(Const.StatusFile);
            Assert.Equal("1", Util.Get(state, "CertOk"));
            Assert.StartsWith("Gültig bis ", Util.Get(state, "CertMessage"));
            Assert.Contains("BEGIN CERTIFICATE", File.ReadAllText(Path.Combine(Const.CertDir, "fullchain.pem")));
            Assert.Contains("PRIVATE KEY", File.ReadAllText(Path.Combine(Const.CertDir, "privkey.pem")));

            // A failed certificate run sets CertOk back to "0".
            Engine.CertCycle(Account("kunde1", "falsch-falsch"));
            Assert.Equal("0", Util.Get(Util.ReadKv(Const.StatusFile), "CertOk"));
        }
    }
}

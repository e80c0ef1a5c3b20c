/*
 * Runs HaClient and HaSocket against the Home Assistant stub: logins with and without a code step,
 * recovery from an unknown access token, revoking, and a WebSocket download whose event must
 * outlive the command that waited for its result. Each test logs in on its own client, and the
 * download test removes its downloader entry and its login in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SolteVan;
using Xunit;

/// <summary>HaClient and HaSocket against the Home Assistant stand-in (started by stubs/setup).</summary>
public class HaTests
{
    /// <summary>
    /// The stub serves its routes only at the root, so the logins below succeed only if HaClient
    /// drops this path.
    /// </summary>
    static HaClient Client() { return new HaClient(new Uri("http://127.0.0.1:8123/some/path")); }

    [Fact]
    public void LoginAsksForTheCodeWhereNeeded()
    {
        HaClient ha = Client();
        // The code callback throws, so this login passes only if no code step is asked for this
        // user.
        ha.Login("admin", "ha-admin-pass", delegate { throw new Exception("no code step expected"); });
        Assert.Equal(200, ha.Api("GET", "/api/", null).Status);

        int asked = 0;
        HaClient mfa = Client();
        mfa.Login("admin2fa", "ha-admin-pass", delegate { asked++; return asked == 1 ? "000000" : " 123456 "; });
        Assert.Equal(2, asked);   // a wrong code brings the step back
        Assert.Equal(200, mfa.Api("GET", "/api/", null).Status);

        Assert.Throws<HaError>(() => Client().Login("admin2fa", "ha-admin-pass", delegate { return null; }));
        var e = Assert.Throws<HaError>(() => Client().Login("admin", "falsch", null));
        Assert.Contains("falsch", e.Message);
    }

    [Fact]
    public void ExpiredTokenIsRefreshedAndRevokeEndsTheLogin()
    {
        HaClient ha = Client();
        ha.Login("admin", "ha-admin-pass", null);
        // The stub never issued this token, so the call first gets 401; the 200 and the changed
        // token show that HaClient refreshed with its refresh token and retried.
        ha.AccessToken = "abgelaufen";
        Assert.Equal(200, ha.Api("GET", "/api/config", null).Status);
        Assert.NotEqual("abgelaufen", ha.AccessToken);

        string access = ha.AccessToken;
        // Revoking on the stub removes the refresh token and every access token issued from it, so
        // the saved access token then gets 401 and no refresh is possible.
        ha.Revoke();
        Assert.Equal("", ha.RefreshToken);
        ha.AccessToken = access;
        Assert.Equal(401, ha.Api("GET", "/api/", null).Status);
    }

    [Fact]
    public void CommandResultComesWithTheEventItWaitedPast()
    {
        HaClient ha = Client();
        ha.Login("admin", "ha-admin-pass", null);
        string configDir = Json.Str(ha.Api("GET", "/api/config", null).Json, "config_dir");
        var flow = ha.Api("POST", "/api/config/config_entries/flow", Json.D("handler", "downloader")).Json;
        // download_dir is absolute, and Path.Combine returns an absolute second part unchanged, so
        // both the stub's folder check and the download target use configDir itself.
        var entry = Json.Obj(ha.Api("POST", "/api/config/config_entries/flow/" + Json.Str(flow, "flow_id"),
            Json.D("download_dir", configDir)).Json, "result");
        try
        {
            using (var ws = new HaSocket())
            {
                ws.Connect(ha);
                Assert.True(Json.Bool(Json.Obj(ws.Command(Json.D("type", "auth/current_user"), 5000), "result"), "is_admin"));
                ws.Command(Json.D("type", "subscribe_events", "event_type", "downloader_download_completed"), 5000);
                string url = "https://localhost:8443/ha/files/manifest.json";
                var result = ws.Command(Json.D("type", "call_service", "domain", "downloader", "service", "download_file",
                    "service_data", Json.D("url", url, "subdir", "test", "filename", "m.json", "overwrite", true)), 30000);
                Assert.True(Json.Bool(result, "success"));
                // The stub sends the event before the result, so Command must have kept the event
                // it read while waiting, and NextEvent returns it within 100 ms.
                Dictionary<string, object> ev = ws.NextEvent(100);
                Assert.Equal(url, Json.Str(Json.Obj(Json.Obj(ev, "event"), "data"), "url"));
                Assert.Contains("\"soltevan\"", File.ReadAllText(Path.Combine(configDir, "test", "m.json")));
                Directory.Delete(Path.Combine(configDir, "test"), true);
                Assert.Null(ws.NextEvent(300));   // no event in time: null, and the socket stays usable
                var e = Assert.Throws<HaError>(() => ws.Command(Json.D("type", "call_service", "domain", "x", "service", "y"), 5000));
                Assert.Contains("service_not_found", e.Message);
            }
        }
        finally { ha.Api("DELETE", "/api/config/config_entries/entry/" + Json.Str(entry, "entry_id"), null); ha.Revoke(); }
    }
}

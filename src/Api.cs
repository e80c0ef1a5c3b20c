using System;
using System.Collections.Generic;

namespace SolteVan
{
    /// <summary>Fehler mit einer klaren deutschen Erklärung fuer den Benutzer.</summary>
    internal class ApiError : Exception
    {
        /// <summary>Fehlerkennung (z. B. "auth", "http").</summary>
        public readonly string Code;
        public ApiError(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    internal class ServerStatus
    {
        public string Hostname;
        public string IPv4;
        public string IPv6;
        public string LastUpdate;
        public string LastSeen;
        public string CertValidUntil;
        public string YourIp;      // IP, von der die Status-Anfrage kommt
        public bool Enabled;
        public bool Pending;
    }

    /// <summary>
    /// Aufrufe der soltevan-Server-API. Jeder Fehler wird als
    /// ApiError mit klarer Erklaerung geliefert.
    /// </summary>
    internal static class Api
    {
        /// <summary>Aktuelle Server-Adresse aus der Konfiguration.</summary>
        private static string Server { get { return Config.Load().Server; } }

        /// <summary>
        /// Prüft die Antwort auf einen erwarteten HTTP-Status; sonst ApiError mit Erklärung.
        /// </summary>
        private static Dictionary<string, object> Expect(HttpResult r, params int[] okStatus)
        {
            // The body is parsed before the status check so that the server's "message" and
            // "error" fields can be used in the error.
            Dictionary<string, object> data = Json.Parse(r.Body);
            foreach (int s in okStatus)
            {
                if (r.Status == s) return data;
            }

            string msg = Json.Str(data, "message");
            string err = Json.Str(data, "error");

            // A plain-text body starting with "badauth" counts as an auth error whatever the
            // status; a 401 always overrides the server's message.
            if (r.Status == 401 || r.Body.StartsWith("badauth"))
                throw new ApiError("auth", "Benutzername oder Passwort ist falsch.");
            // 403 and 429 get fixed texts only when the server gave no message of its own.
            if (r.Status == 403 && msg.Length == 0)
                throw new ApiError("disabled", "Dieser Zugang ist auf dem Server deaktiviert.");
            if (r.Status == 429 && msg.Length == 0)
                throw new ApiError("rate_limited", "Zu viele Versuche – bitte 15 Minuten warten.");
            if (msg.Length == 0) msg = "Server antwortet mit HTTP " + r.Status + ".";
            // The server's "error" field becomes the ApiError code; without it the code is "http".
            throw new ApiError(err.Length > 0 ? err : "http", msg);
        }

        /// <summary>
        /// Neueste Client-Version (leer, falls ungültig) und die zugehörige Download-Seite.
        /// </summary>
        public static string LatestClient(out string page)
        {
            HttpResult r = Http.Get(Server, "/api/v1/client", null, null);
            Dictionary<string, object> data = Expect(r, 200);
            page = Json.Str(data, "page");
            string version = Json.Str(data, "version");
            // A version that fails validation is returned as "", while page is still set.
            return Util.ValidVersion(version) ? version : "";
        }

        /// <summary>Passwort des Zugangs ändern (POST /nic/password).</summary>
        public static void ChangePassword(string user, string oldPassword, string newPassword)
        {
            var form = new Dictionary<string, string>();
            form["new_password"] = newPassword;
            Expect(Http.PostForm(Server, "/nic/password", user, oldPassword, form), 200);
        }

        /// <summary>GET /nic/status</summary>
        public static ServerStatus Status(Config c)
        {
            HttpResult r = Http.Get(c.Server, "/nic/status", c.Username, c.Password);
            Dictionary<string, object> d = Expect(r, 200);

            var st = new ServerStatus();
            st.Hostname = Json.Str(d, "hostname");
            st.Enabled = Json.Bool(d, "enabled");
            st.Pending = Json.Bool(d, "pending");
            st.IPv4 = Json.Str(d, "ipv4");
            st.IPv6 = Json.Str(d, "ipv6");
            st.LastUpdate = Json.Str(d, "last_update");
            st.LastSeen = Json.Str(d, "last_seen");
            st.CertValidUntil = Json.Str(d, "certificate_valid_until");
            st.YourIp = Json.Str(d, "your_ip");

            // The server's hostname must match the configured one (case-insensitive); otherwise
            // the account is rejected even with valid credentials.
            if (!string.Equals(st.Hostname, c.Hostname, StringComparison.OrdinalIgnoreCase))
                throw new ApiError("nohost", "Der Domainname gehört nicht zu diesem Benutzernamen (Server meldet "
                    + st.Hostname + ").");
            return st;
        }

        /// <summary>
        /// GET /nic/update (dyndns2): die Textantwort des Servers, z. B. "good 203.0.113.7".
        /// </summary>
        public static string Update(Config c, string myip)
        {
            HttpResult r = Http.Get(c.Server, "/nic/update?hostname=" + Uri.EscapeDataString(c.Hostname)
                + "&myip=" + Uri.EscapeDataString(myip).Replace("%2C", ","), c.Username, c.Password);
            Expect(r, 200);
            return r.Body;
        }

        /// <summary>GET /nic/certificate → fullchain, privkey, pfx (base64 PKCS#12), valid_until.</summary>
        public static Dictionary<string, object> Certificate(Config c)
        {
            return Expect(Http.Get(c.Server, "/nic/certificate", c.Username, c.Password), 200);
        }

        /// <summary>
        /// HA-Manifest von /ha/manifest2.json (öffentlich, ohne Login); bei 404 /ha/manifest.json.
        /// </summary>
        public static Dictionary<string, object> HaManifest()
        {
            HttpResult r = Http.Get(Server, "/ha/manifest2.json", null, null);
            // Only a 404 triggers the fallback; other failures of the first request are reported
            // directly.
            if (r.Status == 404)
                r = Http.Get(Server, "/ha/manifest.json", null, null);
            return Expect(r, 200);
        }

        /// <summary>
        /// Das Installationsskript "ha/install-script.yaml", mit Windows-Zeilenenden.
        /// </summary>
        public static string HaInstallScript()
        {
            HttpResult r = Http.Get(Server, "/ha/install-script.yaml", null, null);
            if (r.Status != 200)
                throw new ApiError("http", "Server antwortet mit HTTP " + r.Status + ".");
            // Line endings are first normalized to LF and then converted to CRLF, so mixed input
            // does not become "\r\r\n"; a final CRLF is appended because Body was trimmed.
            return r.Body.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
        }
    }
}

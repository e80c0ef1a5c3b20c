/*
 * Talks to one Home Assistant origin over HTTP and WebSocket. HaClient.Send makes one request and
 * turns connection failures into HaError, but returns error statuses such as 404 as an ordinary
 * HaResponse. Api adds the bearer token and retries once after Refresh on a 401. Login runs the
 * login flow and fills AccessToken and RefreshToken, which Refresh renews and Revoke clears.
 * HaSocket.Connect takes the scheme, authority and access token from a logged-in HaClient, so
 * Login must come first. Command and NextEvent share one receive buffer, a queue of buffered
 * events and a receive that may still be in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolteVan {
    // Anmeldung bei Home Assistant über den mehrstufigen Anmelde-Ablauf: POST /auth/login_flow
    // liefert eine flow_id; POST /auth/login_flow/<flow_id> mit Benutzername und Passwort
    // (ggf. Schritt mfa mit Code) liefert im Erfolgsfall einen Autorisierungscode, der unter
    // /auth/token gegen Zugangs-Token getauscht wird. Widerruf unter /auth/revoke.
    // API-Aufrufe danach mit Bearer-Token.
    class HaError : Exception {
        /// <summary>
        /// Set only for a failed TLS trust check, so callers can tell a certificate problem apart
        /// from other failures.
        /// </summary>
        public readonly bool Certificate;
        /// <summary>
        /// Set when an https base got no TLS connection, meaning the server probably speaks plain
        /// HTTP.
        /// </summary>
        public readonly bool NoTls;
        public HaError(string message) : base(message) { }
        public HaError(string message, bool certificate) : base(message) { Certificate = certificate; }
        public HaError(string message, bool certificate, bool noTls) : base(message) { Certificate = certificate; NoTls = noTls; }
    }

    class HaResponse {
        public int Status;
        public string Body;
        /// <summary>
        /// Parses Body again on every access, so callers that need several fields keep the result
        /// in a local variable.
        /// </summary>
        public Dictionary<string, object> Json { get { return SolteVan.Json.Parse(Body); } }
    }

    class HaClient {
        public readonly Uri Base;
        public bool Encrypted { get { return Base.Scheme == Uri.UriSchemeHttps; } }
        /// <summary>
        /// The base URL with its trailing slash, sent as both client_id and redirect_uri. Login,
        /// Refresh and the token exchange must all send this same value.
        /// </summary>
        string ClientId { get { return Base.ToString(); } }
        /// <summary>
        /// These start as empty strings rather than null, so the Length checks in Api, Login and
        /// Revoke work before any login.
        /// </summary>
        public string AccessToken = "", RefreshToken = "";

        public HaClient(Uri address) {
            if (address.Scheme != Uri.UriSchemeHttps && address.Scheme != Uri.UriSchemeHttp) throw new HaError("Ungültige Adresse.");
            Base = new Uri(address.GetLeftPart(UriPartial.Authority) + "/");
        }

        public HaResponse Send(string method, string path, string contentType, string body, bool auth, int timeoutMs) {
            Uri url = new Uri(Base, path);
            // An absolute or protocol-relative path would resolve to another origin. Refusing it
            // keeps requests, and the bearer token, on Base.
            if (url.Scheme != Base.Scheme || url.Authority != Base.Authority) throw new HaError("Ungültige Adresse.");

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // Redirects are not followed, so a 3xx comes back to the caller as its status code.
            req.AllowAutoRedirect = false;
            req.Timeout = timeoutMs;
            // Timeout limits getting the response or request stream; ReadWriteTimeout limits each
            // read and write on those streams.
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "soltevan-Client/4.4.1";
            req.Accept = "application/json";
            if (auth) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessToken;

            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = contentType;
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            } else if (method == "POST" || method == "DELETE") {
                // A POST or DELETE without a body still declares a length of zero.
                req.ContentLength = 0;
            }

            HttpWebResponse resp;
            try {
                resp = (HttpWebResponse)req.GetResponse();
            } catch (WebException ex) {
                // No response object means no HTTP answer arrived at all. The transport status
                // then decides which message and flags the HaError carries.
                if (ex.Response == null) {
                    // Checked first because a certificate failure also occurs on https bases and
                    // must not be reported as missing TLS.
                    if (ex.Status == WebExceptionStatus.TrustFailure)
                        throw new HaError("Das HTTPS-Zertifikat von Home Assistant ist ungültig oder passt nicht zur Adresse " + Base.Host + ".", true);
                    if (Encrypted && (ex.Status == WebExceptionStatus.SecureChannelFailure || ex.Status == WebExceptionStatus.SendFailure || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.ReceiveFailure))
                        throw new HaError("Home Assistant hat unter " + Base + " keine HTTPS-Verbindung aufgebaut – vermutlich läuft es (noch) ohne HTTPS.", false, true);
                    // On an http base these statuses suggest the server expects TLS.
                    if (!Encrypted && (ex.Status == WebExceptionStatus.ServerProtocolViolation || ex.Status == WebExceptionStatus.ConnectionClosed || ex.Status == WebExceptionStatus.ReceiveFailure))
                        throw new HaError("Unter " + Base + " antwortet Home Assistant nicht per HTTP – vermutlich ist HTTPS eingeschaltet. Bitte https:// verwenden.");
                    if (ex.Status == WebExceptionStatus.Timeout)
                        throw new HaError("Home Assistant antwortet nicht (Zeitüberschreitung).");
                    throw new HaError("Home Assistant ist unter " + Base + " nicht erreichbar (" + ex.Message + ").");
                }
                resp = (HttpWebResponse)ex.Response; // auch Fehlerantworten (404, 4xx) mit JSON-Text
            }

            using (resp) {
                HaResponse r = new HaResponse();
                r.Status = (int)resp.StatusCode;
                // Reads in 8 KiB chunks. The size check runs after each write, so up to 4 MiB plus
                // one chunk is buffered before it throws. A null stream gives an empty body. The
                // body is always decoded as UTF-8.
                using (Stream s = resp.GetResponseStream()) using (MemoryStream ms = new MemoryStream()) {
                    byte[] buf = new byte[8192];
                    int n;
                    while (s != null && (n = s.Read(buf, 0, buf.Length)) > 0) { ms.Write(buf, 0, n); if (ms.Length > 4 * 1024 * 1024) throw new HaError("Antwort von Home Assistant ist zu groß."); }
                    r.Body = Encoding.UTF8.GetString(ms.ToArray());
                }
                return r;
            }
        }

        public HaResponse Api(string method, string path, object json) {
            // A JSON value is serialized; a POST without one sends "{}", and other methods send no
            // body.
            string body = json != null ? Json.Write(json) : (method == "POST" ? "{}" : null);
            HaResponse r = Send(method, path, "application/json", body, true, 30000);
            // Retries exactly once after a 401, with the same body. Refresh keeps the old token if
            // renewal fails, so the retry can return 401 again, and that response goes back to the
            // caller.
            if (r.Status == 401 && RefreshToken.Length > 0) { Refresh(); r = Send(method, path, "application/json", body, true, 30000); }
            return r;
        }

        /// <summary>
        /// Builds a form body of percent-encoded key=value pairs joined by '&amp;', in dictionary
        /// order; an empty dictionary gives an empty string.
        /// </summary>
        static string Form(Dictionary<string, string> d) {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in d) {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
            }
            return sb.ToString();
        }

        // askMfa: liefert den Zwei-Faktor-Code; null oder leer = abbrechen
        public void Login(string user, string password, Func<string> askMfa) {
            // Starts the flow with the built-in handler; only HTTP 200 is accepted.
            HaResponse r = Send("POST", "/auth/login_flow", "application/json",
                Json.Write(Json.D("client_id", ClientId, "handler", new object[] { "homeassistant", null }, "redirect_uri", ClientId)), false, 20000);
            if (r.Status != 200) throw new HaError("Anmeldung bei Home Assistant nicht möglich (HTTP " + r.Status + ").");
            string flow = Json.Str(r.Json, "flow_id");
            // The flow id becomes part of the next URL path, so only letters, digits, '_' and '-'
            // are allowed; slashes or query characters are rejected.
            if (flow.Length == 0 || !Regex.IsMatch(flow, "^[A-Za-z0-9_-]+$")) throw new HaError("Unerwartete Antwort von Home Assistant.");

            Dictionary<string, object> creds = Json.D("username", user, "password", password, "client_id", ClientId);
            string code = null;
            // At most four POSTs: one with the credentials, then one per two-factor code. With the
            // mfa step every time, the user is asked for a code three times. If none succeeds,
            // code is still null after the loop.
            for (int step = 0; step < 4 && code == null; step++) {
                r = Send("POST", "/auth/login_flow/" + flow, "application/json", Json.Write(creds), false, 20000);
                // These statuses are checked before the body is parsed.
                if (r.Status == 429 || r.Status == 403) throw new HaError("Home Assistant hat die Anmeldung vorübergehend gesperrt (zu viele Fehlversuche).");
                Dictionary<string, object> j = r.Json;
                string type = Json.Str(j, "type");
                // An empty result still leaves the loop, and the check after the loop reports it.
                if (type == "create_entry") { code = Json.Str(j, "result"); break; }
                Dictionary<string, object> errors = Json.Obj(j, "errors");
                string baseError = Json.Str(errors, "base");
                // An mfa form wins over any base error, so a rejected code simply prompts again.
                // The next POST sends only the code and client id.
                if (type == "form" && Json.Str(j, "step_id") == "mfa") {
                    string mfa = askMfa();
                    if (string.IsNullOrEmpty(mfa)) throw new HaError("Abgebrochen.");
                    creds = Json.D("code", mfa.Trim(), "client_id", ClientId);
                    continue;
                }
                // Order matters: a wrong password is reported before an abort reason, and the HTTP
                // status is the last resort.
                if (baseError == "invalid_auth") throw new HaError("Benutzername oder Passwort für Home Assistant ist falsch.");
                if (type == "abort") throw new HaError("Anmeldung abgebrochen (" + Json.Str(j, "reason") + ").");
                throw new HaError("Anmeldung bei Home Assistant fehlgeschlagen (HTTP " + r.Status + ").");
            }
            if (string.IsNullOrEmpty(code)) throw new HaError("Der Bestätigungscode wurde mehrfach nicht akzeptiert.");

            Dictionary<string, string> f = new Dictionary<string, string>();
            f["grant_type"] = "authorization_code"; f["code"] = code; f["client_id"] = ClientId;
            // Exchanges the one-time code for tokens, as a form-encoded POST rather than JSON.
            r = Send("POST", "/auth/token", "application/x-www-form-urlencoded", Form(f), false, 20000);
            if (r.Status != 200) throw new HaError("Home Assistant hat keine Anmeldung ausgestellt (HTTP " + r.Status + ").");
            AccessToken = Json.Str(r.Json, "access_token");
            // May be empty; that turns off the retry in Api and makes Revoke do nothing.
            RefreshToken = Json.Str(r.Json, "refresh_token");
            if (AccessToken.Length == 0) throw new HaError("Home Assistant hat keine Anmeldung ausgestellt.");
        }

        /// <summary>
        /// Reports no HTTP failure: a non-200 answer or a missing access_token leaves AccessToken
        /// as it was. Only errors from Send itself escape. RefreshToken is not replaced.
        /// </summary>
        public void Refresh() {
            Dictionary<string, string> f = new Dictionary<string, string>();
            f["grant_type"] = "refresh_token"; f["refresh_token"] = RefreshToken; f["client_id"] = ClientId;
            HaResponse r = Send("POST", "/auth/token", "application/x-www-form-urlencoded", Form(f), false, 20000);
            if (r.Status == 200) { string a = Json.Str(r.Json, "access_token"); if (a.Length > 0) AccessToken = a; }
        }

        public void Revoke() {
            if (RefreshToken.Length == 0) return;
            try {
                Dictionary<string, string> f = new Dictionary<string, string>();
                f["token"] = RefreshToken;
                Send("POST", "/auth/revoke", "application/x-www-form-urlencoded", Form(f), false, 15000);
            } catch (Exception) { }
            RefreshToken = ""; AccessToken = "";
        }
    }

    // WebSocket zu Home Assistant für Befehle über das WebSocket-Protokoll.
    // Ereignisse, die während eines Befehls eintreffen, werden zwischengespeichert.
    class HaSocket : IDisposable {
        /// <summary>
        /// The socket, buffer, queue and pending receive are shared by all methods below without
        /// locking.
        /// </summary>
        readonly ClientWebSocket ws = new ClientWebSocket();
        /// <summary>
        /// Events that arrive while Command waits for its result; NextEvent hands them out first,
        /// in arrival order.
        /// </summary>
        readonly Queue<Dictionary<string, object>> events = new Queue<Dictionary<string, object>>();
        /// <summary>
        /// Each Command takes the next id starting at 1; the auth message sent by Connect carries
        /// none.
        /// </summary>
        int nextId = 1;
        // A receive that NextEvent stopped waiting for. It is not cancelled, since a cancelled
        // receive aborts the socket; the next Receive takes up its result from buf.
        System.Threading.Tasks.Task<WebSocketReceiveResult> pending;
        /// <summary>
        /// Every receive writes here, including one left in pending. Receive copies from this
        /// buffer only after that receive has completed.
        /// </summary>
        readonly byte[] buf = new byte[16384];

        static T Wait<T>(System.Threading.Tasks.Task<T> t, CancellationToken token) {
            // A cancelled token makes Wait throw OperationCanceledException, while a faulted task
            // throws AggregateException. GetBaseException unwraps either before it is mapped to a
            // timeout or disconnect HaError.
            try { t.Wait(token); return t.Result; }
            catch (Exception ex) {
                Exception e = ex.GetBaseException();
                if (e is OperationCanceledException) throw new HaError("Home Assistant antwortet nicht (Zeitüberschreitung).");
                throw new HaError("Verbindung zu Home Assistant unterbrochen (" + e.Message + ").");
            }
        }
        static void Wait(System.Threading.Tasks.Task t) {
            // Cancellation must come from the token given to the task itself; its fault arrives
            // wrapped in an AggregateException.
            try { t.Wait(); }
            catch (AggregateException ex) {
                Exception e = ex.GetBaseException();
                if (e is OperationCanceledException) throw new HaError("Home Assistant antwortet nicht (Zeitüberschreitung).");
                throw new HaError("Verbindung zu Home Assistant unterbrochen (" + e.Message + ").");
            }
        }

        public void Connect(HaClient client) {
            // Uses ws or wss to match the client's scheme, with the same host and port.
            Uri url = new Uri((client.Encrypted ? "wss://" : "ws://") + client.Base.Authority + "/api/websocket");
            using (CancellationTokenSource cts = new CancellationTokenSource(20000)) Wait(ws.ConnectAsync(url, cts.Token));
            Dictionary<string, object> first = Receive(20000);
            if (Json.Str(first, "type") != "auth_required") throw new HaError("Unerwartete Antwort von Home Assistant (WebSocket).");
            // Sends the access token as it is now; the socket never refreshes it, so Login must
            // have succeeded beforehand.
            SendRaw(Json.D("type", "auth", "access_token", client.AccessToken));
            Dictionary<string, object> result = Receive(20000);
            // The handshake must be exactly auth_required, auth, auth_ok, each reply within 20
            // seconds.
            if (Json.Str(result, "type") != "auth_ok") throw new HaError("Home Assistant hat die Anmeldung (WebSocket) abgelehnt.");
        }

        void SendRaw(Dictionary<string, object> msg) {
            byte[] data = Encoding.UTF8.GetBytes(Json.Write(msg));
            // Each message goes out as a single complete text frame.
            using (CancellationTokenSource cts = new CancellationTokenSource(20000)) Wait(ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cts.Token));
        }

        Dictionary<string, object> Receive(int timeoutMs) {
            // Waits at least one second even when less is asked, so Command with 300 ms left can
            // still wait about 1000 ms for a message.
            using (CancellationTokenSource cts = new CancellationTokenSource(Math.Max(1000, timeoutMs)))
            using (MemoryStream ms = new MemoryStream()) {
                WebSocketReceiveResult res;
                do {
                    // The first fragment may come from a receive NextEvent left behind. If that
                    // wait times out, the exception is thrown before pending is cleared, so the
                    // receive stays available for the next call.
                    res = Wait(pending ?? ws.ReceiveAsync(new ArraySegment<byte>(buf), cts.Token), cts.Token);
                    pending = null;
                    if (res.MessageType == WebSocketMessageType.Close) throw new HaError("Home Assistant hat die Verbindung beendet.");
                    ms.Write(buf, 0, res.Count);
                    if (ms.Length > 8 * 1024 * 1024) throw new HaError("Nachricht von Home Assistant ist zu groß.");
                } while (!res.EndOfMessage);
                return Json.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        // sendet einen Befehl (mit fortlaufender Kennung id) und wartet auf die Antwort
        public Dictionary<string, object> Command(Dictionary<string, object> msg, int timeoutMs) {
            int id = nextId++;
            // Writes the id into the caller's dictionary, replacing any id already there.
            msg["id"] = id;
            SendRaw(msg);
            // A single deadline covers all messages received before the matching result.
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            string want = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            for (;;) {
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) throw new HaError("Home Assistant antwortet nicht (Zeitüberschreitung).");
                Dictionary<string, object> m = Receive(left);
                string t = Json.Str(m, "type");
                // Events are queued for NextEvent. Results with another id and any other message
                // types are dropped, and the loop goes on.
                if (t == "event") { events.Enqueue(m); continue; }
                // The id is compared as invariant-culture text with Json.Str's value for "id".
                if (t == "result" && Json.Str(m, "id") == want) {
                    // A failed result throws with the server's message and code instead of
                    // returning.
                    if (!Json.Bool(m, "success")) {
                        Dictionary<string, object> err = Json.Obj(m, "error");
                        throw new HaError("Home Assistant meldet: " + Json.Str(err, "message") + " (" + Json.Str(err, "code") + ")");
                    }
                    return m;
                }
            }
        }

        // ein Ereignis aus der Warteschlange (oder auf ein Neues warten); null bei Zeitüberschreitung
        public Dictionary<string, object> NextEvent(int timeoutMs) {
            // Queued events come first; with an empty queue and a timeout of zero or less, the
            // result is null.
            if (events.Count > 0) return events.Dequeue();
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            for (;;) {
                int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                if (left <= 0) return null;
                // The first fragment is awaited without cancelling it, so a timeout leaves the
                // socket open.
                if (pending == null) pending = ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                // A timeout returns null and leaves the receive in pending for the next Receive or
                // NextEvent.
                if (System.Threading.Tasks.Task.WaitAny(new System.Threading.Tasks.Task[] { pending }, left) < 0) return null;
                // Takes up the finished fragment and reads the rest of the message. Non-event
                // messages are discarded and waiting continues until the deadline.
                Dictionary<string, object> m = Receive(left);
                if (Json.Str(m, "type") == "event") return m;
            }
        }

        public void Dispose() {
            try {
                // Sends a close handshake only while the socket is open, waits at most three
                // seconds and ignores errors; the socket is disposed afterwards in every case.
                if (ws.State == WebSocketState.Open) using (CancellationTokenSource cts = new CancellationTokenSource(3000)) ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token).Wait();
            } catch (Exception) { }
            ws.Dispose();
        }
    }
}

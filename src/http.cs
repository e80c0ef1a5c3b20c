/*
 * Sends one HTTPS request per call over a raw TCP socket. Request resolves the host to its first
 * IPv4 address, connects, and runs a TLS handshake checked by CheckServerCertificate. It then
 * writes an HTTP/1.1 request with "Connection: close" and reads until the server closes, before
 * Parse splits head from body and undoes chunked encoding. Get, PostJson and PostForm only choose
 * the method, content type and body bytes. The thread-static certProblem is filled by the
 * certificate callback during the handshake and read by the same Request, so rejection reasons
 * reach the exception text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SolteVan
{
    /// <summary>
    /// Minimal HTTP(S)-Client ueber System.Net.Sockets (.NET-Framework-Version, laeuft auf jedem
    /// Windows).
    /// </summary>
    internal static class Http
    {
        /// <summary>
        /// Limit for the raw response including the head (2,097,152 bytes); it is checked after
        /// each read of at most 8192 bytes, so the stream can hold up to one buffer more before the
        /// exception is thrown.
        /// </summary>
        private const int MaxResponse = 2 * 1024 * 1024;

        /// <summary>Details zum letzten Zertifikatsfehler (pro Thread).</summary>
        [ThreadStatic] private static string certProblem;

        public static HttpResult Get(string baseUrl, string pathAndQuery, string user, string pass)
        {
            // A null body and content type make Request send neither Content-Type nor
            // Content-Length.
            return Request("GET", baseUrl, pathAndQuery, user, pass, null, null);
        }

        public static HttpResult PostJson(string baseUrl, string path, string user, string pass, string json)
        {
            // Content-Length is taken from the UTF-8 byte count, so non-ASCII characters count as
            // several bytes.
            return Request("POST", baseUrl, path, user, pass, "application/json", Encoding.UTF8.GetBytes(json));
        }

        /// <summary>Form-post (application/x-www-form-urlencoded) – genutzt von /nic/password.</summary>
        public static HttpResult PostForm(string baseUrl, string path, string user, string pass,
            Dictionary<string, string> form)
        {
            var sb = new StringBuilder();
            // Builds "key=value&key=value" with both sides percent-escaped, e.g. new_password "a
            // b&c" becomes "new_password=a%20b%26c"; a null value is sent as an empty value.
            foreach (var kv in form)
            {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(Uri.EscapeDataString(kv.Key)).Append('=')
                    .Append(Uri.EscapeDataString(kv.Value ?? ""));
            }
            // An empty form still yields a non-null zero-length body, so "Content-Length: 0" is
            // sent.
            return Request("POST", baseUrl, path, user, pass, "application/x-www-form-urlencoded",
                Encoding.UTF8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Führt eine HTTPS-Anfrage über die erste IPv4-Adresse des Servers aus.
        /// </summary>
        public static HttpResult Request(string method, string baseUrl, string pathAndQuery,
            string user, string pass, string contentType, byte[] body)
        {
            Uri uri = new Uri(baseUrl.TrimEnd('/') + pathAndQuery);
            // Plain http is rejected here, before any DNS lookup or socket is opened.
            if (uri.Scheme != Uri.UriSchemeHttps)
                throw new Exception("Unverschlüsselte Verbindungen sind nicht erlaubt (nur https://).");

            IPAddress addr = null;
            // Takes the first IPv4 address in DNS order and skips IPv6 addresses, so a host with
            // only IPv6 addresses fails with the DNS message below.
            foreach (IPAddress ip in Dns.GetHostAddresses(uri.Host))
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    addr = ip;
                    break;
                }
            }
            if (addr == null)
                throw new Exception("Für " + uri.Host + " wurde keine IPv4-Adresse gefunden (DNS).");

            // The socket is IPv4-only to match the address chosen above.
            using (var tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                // These 20-second limits apply to each blocking read and write after connecting;
                // the connect itself uses the separate 15-second wait below.
                tcp.ReceiveTimeout = 20000;
                tcp.SendTimeout = 20000;
                IAsyncResult r = tcp.BeginConnect(addr, uri.Port, null, null);
                if (!r.AsyncWaitHandle.WaitOne(15000))
                    throw new Exception("Keine Verbindung zu " + uri.Host + ":" + uri.Port + " (Zeitüberschreitung).");
                // EndConnect rethrows a refused or failed connect as a SocketException.
                tcp.EndConnect(r);

                // With leaveInnerStreamOpen set to false, disposing the SslStream also closes the
                // network stream; the callback replaces the default certificate decision.
                using (SslStream net = new SslStream(tcp.GetStream(), false, CheckServerCertificate))
                {
                    certProblem = null;
                    try
                    {
                        // uri.Host is the name the certificate must match; no client certificates
                        // are offered and revocation is not checked.
                        net.AuthenticateAsClient(uri.Host, null, TlsVersions(), false);
                    }
                    catch (AuthenticationException e)
                    {
                        // certProblem is null when the handshake failed for a reason other than a
                        // rejected certificate, e.g. no common TLS version, so no details are
                        // appended.
                        throw new Exception("Das Zertifikat des Servers ist ungültig oder nicht vertrauenswürdig ("
                            + e.Message + ")." + (certProblem != null ? "\n\nDetails: " + certProblem : ""));
                    }

                    var head = new StringBuilder();
                    head.Append(method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
                    // Authority carries the port only when it is not the default, e.g. "host:8443"
                    // versus "host".
                    head.Append("Host: ").Append(uri.Authority).Append("\r\n");
                    head.Append("User-Agent: soltevan-Client/").Append("4.4.1").Append(" (Windows)\r\n");
                    if (user != null)
                    {
                        // Example: user "a" and password "b" give "a:b" and the header value
                        // "YTpi"; a null password is joined as empty text, and only a null user
                        // omits the header.
                        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
                        head.Append("Authorization: Basic ").Append(b64).Append("\r\n");
                    }
                    if (body != null)
                    {
                        head.Append("Content-Type: ").Append(contentType).Append("\r\n");
                        // Invariant culture keeps the length as plain ASCII digits.
                        head.Append("Content-Length: ").Append(body.Length.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                    }
                    // "Connection: close" makes the server end the connection after its response,
                    // which the read loop below relies on to detect the end of the message.
                    head.Append("Accept: */*\r\nConnection: close\r\n\r\n");

                    byte[] hb = Encoding.ASCII.GetBytes(head.ToString());
                    net.Write(hb, 0, hb.Length);
                    if (body != null) net.Write(body, 0, body.Length);
                    net.Flush();

                    // Der Server schließt die Verbindung nach jeder Antwort (Connection: close) –
                    // also: alles bis zum Verbindungsende lesen.
                    var all = new MemoryStream();
                    byte[] buf = new byte[8192];
                    try
                    {
                        int n;
                        // Read returns 0 only once the server has closed the connection.
                        while ((n = net.Read(buf, 0, buf.Length)) > 0)
                        {
                            all.Write(buf, 0, n);
                            if (all.Length > MaxResponse)
                                throw new Exception("Antwort des Servers ist zu groß.");
                        }
                    }
                    catch (IOException)
                    {
                        // When some data did arrive, it is still handed to Parse, which throws if
                        // the header terminator is missing.
                        if (all.Length == 0) throw;   // kommt manchmal nach einer fertigen Antwort vor
                    }
                    return Parse(all.ToArray());
                }
            }
        }

        /// <summary>Akzeptiert nur fehlerfreie Zertifikate und merkt sich sonst die Gründe.</summary>
        private static bool CheckServerCertificate(object sender, X509Certificate cert, X509Chain chain,
            SslPolicyErrors errors)
        {
            // Any reported policy error leads to rejection; the rest only collects reasons for the
            // message.
            if (errors == SslPolicyErrors.None) return true;

            var sb = new StringBuilder();
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                sb.Append("Name passt nicht; ");
            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                sb.Append("kein Zertifikat erhalten; ");
            if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                sb.Append("Zertifikatskette nicht vertrauenswürdig; ");
            // The issuer name shows which authority signed the certificate that was presented.
            if (cert != null)
                sb.Append("Aussteller: ").Append(cert.Issuer).Append("; ");
            if (chain != null)
            {
                foreach (X509ChainStatus st in chain.ChainStatus)
                {
                    // Each remaining chain status is written as its enum name plus the optional
                    // status text in parentheses.
                    if (st.Status == X509ChainStatusFlags.NoError) continue;
                    sb.Append(st.Status.ToString());
                    string info = (st.StatusInformation ?? "").Trim();
                    if (info.Length > 0) sb.Append(" (").Append(info).Append(")");
                    sb.Append("; ");
                }
            }
            // Strips the trailing "; ", e.g. "Name passt nicht; Aussteller: CN=X; " becomes "Name
            // passt nicht; Aussteller: CN=X"; returning false makes AuthenticateAsClient throw an
            // AuthenticationException, which Request catches.
            certProblem = sb.ToString().TrimEnd(' ', ';');
            return false;
        }

        /// <summary>TLS 1.2 immer; TLS 1.3 zusätzlich ab Windows-Build 20348.</summary>
        private static SslProtocols TlsVersions()
        {
            SslProtocols p = SslProtocols.Tls12;
            Version v = Environment.OSVersion.Version;
            // Examples: OS version 10.0.19045 gives TLS 1.2 only, 10.0.22631 gives TLS 1.2 and
            // 1.3.
            bool windows11OrNew = v.Major > 10 || (v.Major == 10 && v.Build >= 20348);
            if (windows11OrNew) p |= SslProtocols.Tls13;
            return p;
        }

        // ---------------------------------------------------------------- Parsing

        private static HttpResult Parse(byte[] all)
        {
            int headEnd = IndexOf(all, "\r\n\r\n", 0);
            if (headEnd < 0) throw new Exception("Ungültige Antwort vom Server.");
            string head = Encoding.ASCII.GetString(all, 0, headEnd);
            // The body starts after the four terminator bytes, e.g. 150 bytes in total with
            // headEnd 100 leave 150-100-4 = 46 body bytes.
            byte[] data = new byte[all.Length - headEnd - 4];
            Array.Copy(all, headEnd + 4, data, 0, data.Length);

            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            var res = new HttpResult();
            int code;
            // "HTTP/1.1 200 OK" yields 200; a status line without a numeric second field yields 0,
            // which matches no expected status.
            res.Status = first.Length > 1 && int.TryParse(first[1],
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out code) ? code : 0;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines without a colon, or starting with one, are skipped; a repeated header name
                // keeps its last value.
                if (colon > 0)
                {
                    string name = lines[i].Substring(0, colon).Trim();
                    string value = lines[i].Substring(colon + 1).Trim();
                    res.Headers[name] = value;
                }
            }

            // Matched as literal text in the lowercased head, so it needs exactly one space after
            // the colon.
            if (head.ToLowerInvariant().Contains("transfer-encoding: chunked"))
                data = Dechunk(data);
            res.Data = data;
            // Body is decoded and trimmed, while Data keeps the untrimmed bytes.
            res.Body = Encoding.UTF8.GetString(data).Trim();
            return res;
        }

        private static byte[] Dechunk(byte[] data)
        {
            var result = new MemoryStream();
            int pos = 0;
            // Each chunk is "hex size[;extension]\r\ndata\r\n"; e.g. "5\r\nhello\r\n0\r\n\r\n"
            // writes "hello" and stops at size 0, and any trailers are ignored.
            while (pos < data.Length)
            {
                int eol = IndexOf(data, "\r\n", pos);
                if (eol < 0) break;
                string sizeLine = Encoding.ASCII.GetString(data, pos, eol - pos).Split(';')[0].Trim();
                int size;
                if (!int.TryParse(sizeLine, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out size) || size <= 0) break;
                pos = eol + 2;
                // A truncated last chunk is clamped to the bytes that are left instead of reading
                // past the array.
                if (pos + size > data.Length) size = data.Length - pos;
                result.Write(data, pos, size);
                // The +2 skips the CRLF that follows each chunk's data.
                pos += size + 2;
            }
            return result.ToArray();
        }

        private static int IndexOf(byte[] data, string pattern, int start)
        {
            byte[] p = Encoding.ASCII.GetBytes(pattern);
            // A naive byte search; it returns -1 when the pattern no longer fits between start and
            // the end of the array.
            for (int i = start; i <= data.Length - p.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < p.Length; j++)
                    if (data[i + j] != p[j]) { ok = false; break; }
                if (ok) return i;
            }
            return -1;
        }
    }
}

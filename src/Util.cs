using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SolteVan
{
    /// <summary>Kleine Helfer für Namen, Dateien, Zeiten, Versionen und Adressen.</summary>
    internal static class Util
    {
        public const string Zone = ".ddns.example";
        private static readonly object logLock = new object();

        /// <summary>Input reduced to the bare lower-case label: "Kunde1.ddns.example" → "kunde1".</summary>
        public static string Label(string s)
        {
            string l = (s ?? "").Trim().ToLowerInvariant().TrimEnd('.');
            if (l.EndsWith(Zone)) l = l.Substring(0, l.Length - Zone.Length);
            return l;
        }

        /// <summary>Full host name of the label, "" for empty input.</summary>
        public static string Fqdn(string s)
        {
            string l = Label(s);
            return l.Length == 0 ? "" : l + Zone;
        }

        /// <summary>Reads Key=Value lines; a missing file gives an empty dictionary.</summary>
        public static Dictionary<string, string> ReadKv(string path)
        {
            var d = new Dictionary<string, string>();
            if (!File.Exists(path)) return d;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Split at the first '=' only, so values (passwords) may contain '='.
                int eq = line.IndexOf('=');
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
            return d;
        }

        public static void WriteKv(string path, Dictionary<string, string> d)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var sb = new StringBuilder();
            foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value ?? "").Append("\r\n");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        public static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d != null && d.TryGetValue(key, out v) && v != null ? v : "";
        }

        /// <summary>Server or status-file time (ISO 8601) as local "dd.MM.yyyy HH:mm".</summary>
        public static string Display(string iso)
        {
            return Format(iso, "dd.MM.yyyy HH:mm");
        }

        public static string DisplayDate(string iso)
        {
            return Format(iso, "dd.MM.yyyy");
        }

        private static string Format(string iso, string format)
        {
            DateTime t;
            if (string.IsNullOrEmpty(iso)) return "";
            // A time without zone is taken as UTC, as the server and the status file write it.
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return iso;
            return t.ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
        }

        public static void Log(string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text + "\r\n";
            // The log must never break the job that writes it.
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Const.LogFile));
                    File.AppendAllText(Const.LogFile, line, new UTF8Encoding(false));
                }
            }
            catch (Exception) { }
        }

        public static bool ValidVersion(string v)
        {
            return v != null && Regex.IsMatch(v, @"^[0-9]{1,9}(\.[0-9]{1,9}){0,3}$");
        }

        /// <summary>True when a is a valid version above b; missing parts count as 0.</summary>
        public static bool IsNewer(string a, string b)
        {
            if (!ValidVersion(a)) return false;
            if (!ValidVersion(b)) return true;
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? int.Parse(x[i], CultureInfo.InvariantCulture) : 0;
                int q = i < y.Length ? int.Parse(y[i], CultureInfo.InvariantCulture) : 0;
                if (p != q) return p > q;
            }
            return false;
        }

        /// <summary>An absolute https address on the service's own web host.</summary>
        public static bool IsOwnWebPage(string url, out Uri uri)
        {
            if (Uri.TryCreate(url ?? "", UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps
                && uri.Host == new Uri(Const.RegisterUrl).Host) return true;
            uri = null;
            return false;
        }

        public static bool IsHaUrl(string url, out Uri uri)
        {
            if (Uri.TryCreate(url ?? "", UriKind.Absolute, out uri) && uri.Host.Length > 0
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) return true;
            uri = null;
            return false;
        }

        /// <summary>Host names and addresses of the home network (private, loopback, link-local).</summary>
        public static bool IsLocalHost(string host)
        {
            string h = (host ?? "").Trim('[', ']').TrimEnd('.').ToLowerInvariant();
            IPAddress ip;
            if (IPAddress.TryParse(h, out ip))
            {
                byte[] b = ip.GetAddressBytes();
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return b[0] == 127 || b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16)
                        || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
                return IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || (b[0] & 0xFE) == 0xFC;
            }
            return h == "localhost" || h.EndsWith(".local") || (h.Length > 0 && h.IndexOf('.') < 0);
        }
    }

    internal static class Native
    {
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>Grey hint text shown while the box is empty.</summary>
        public static void SetCue(TextBox box, string text)
        {
            try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text); }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace SolteVan
{
    /// <summary>Der Windows-Dienst „soltevan“, eingerichtet über sc.exe.</summary>
    internal static class Installer
    {
        public const string ServiceName = "soltevan";
        private const int NotInstalled = 1060, AlreadyRunning = 1056, NotStarted = 1062;

        private static int Sc(string args, out string output)
        {
            var psi = new ProcessStartInfo("sc.exe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // sc.exe prints "[SC] … FAILED 1060:"; the printed code is read first, since
                // where exit codes have 8 bits only (Unix) 1060 arrives as 36.
                Match m = Regex.Match(output, @"FAILED (\d+):");
                return m.Success ? int.Parse(m.Groups[1].Value) : p.ExitCode;
            }
        }

        /// <summary>Runs sc.exe and throws a German message unless it ends with one of okCodes (0 always).</summary>
        private static void Run(string what, string args, params int[] okCodes)
        {
            string output;
            int code = Sc(args, out output);
            if (code == 0 || Array.IndexOf(okCodes, code) >= 0) return;
            throw new Exception("Der Dienst konnte nicht " + what + " werden (sc.exe, Fehler " + code + ").\n\n" + output.Trim());
        }

        /// <summary>The STATE word of "sc query", e.g. RUNNING; "" when not installed.</summary>
        private static string State()
        {
            string output;
            if (Sc("query " + ServiceName, out output) == NotInstalled) return "";
            foreach (string line in output.Split('\n'))
            {
                string[] w = line.Trim().Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length >= 3 && w[0] == "STATE") return w[2];
            }
            return "?";
        }

        public static bool IsServiceInstalled()
        {
            return State().Length > 0;
        }

        public static string ServiceStateText()
        {
            switch (State())
            {
                case "": return "nicht eingerichtet";
                case "RUNNING": return "läuft";
                case "STOPPED": return "gestoppt";
                case "START_PENDING": return "startet …";
                case "STOP_PENDING": return "wird beendet …";
                default: return "unbekannt";
            }
        }

        public static void InstallOrUpdate()
        {
            string exe = typeof(Installer).Assembly.Location;
            string bin = "binPath= \"\\\"" + exe + "\\\" /service\" start= auto";
            if (IsServiceInstalled())
            {
                Stop();
                Run("geändert", "config " + ServiceName + " " + bin);
            }
            else Run("eingerichtet", "create " + ServiceName + " " + bin + " DisplayName= soltevan");
            Run("gestartet", "start " + ServiceName, AlreadyRunning);
            Util.Log("Dienst eingerichtet und gestartet.");
        }

        public static void RestartService()
        {
            Stop();
            Run("gestartet", "start " + ServiceName, AlreadyRunning);
            Util.Log("Dienst neu gestartet.");
        }

        public static void RemoveService()
        {
            Stop();
            Run("entfernt", "delete " + ServiceName, NotInstalled);
            Util.Log("Dienst entfernt.");
        }

        /// <summary>Service, imported certificate and the whole data folder.</summary>
        public static void Uninstall()
        {
            if (IsServiceInstalled()) RemoveService();
            Config c = Config.Load();
            if (c.CertStore && c.Hostname.Length > 0) Engine.RemoveFromStore(c.Hostname, null);
            if (Directory.Exists(Const.DataDir)) Directory.Delete(Const.DataDir, true);
        }

        /// <summary>Stops the service and waits up to 30 s until it has stopped.</summary>
        private static void Stop()
        {
            Run("beendet", "stop " + ServiceName, NotStarted, NotInstalled);
            for (int i = 0; i < 60; i++)
            {
                string s = State();
                if (s == "STOPPED" || s == "") return;
                Thread.Sleep(500);
            }
            throw new Exception("Der Dienst lässt sich nicht beenden.");
        }
    }
}

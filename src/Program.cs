using System;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace SolteVan
{
    internal static class Program
    {
        /// <summary>
        /// No arguments: the main window. "/service": run as the Windows service.
        /// "/install /hostname:H /user:U /password:P": silent setup for rollouts.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string first = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (first == "/service")
            {
                ServiceBase.Run(new Service());
                return 0;
            }
            if (first == "/install") return SilentInstall(args);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
            return 0;
        }

        internal static int SilentInstall(string[] args)
        {
            Config c = Config.Load();
            foreach (string a in args)
            {
                if (a.StartsWith("/hostname:", StringComparison.OrdinalIgnoreCase)) c.Hostname = Util.Fqdn(a.Substring(10));
                else if (a.StartsWith("/user:", StringComparison.OrdinalIgnoreCase)) c.Username = a.Substring(6).Trim();
                else if (a.StartsWith("/password:", StringComparison.OrdinalIgnoreCase)) c.Password = a.Substring(10);
            }
            c.Mode = "pc";
            try
            {
                // As in the window: wrong credentials save nothing; an unreachable server is left
                // to the service.
                UpdateResult r = Engine.Cycle(c, true);
                if (r.AuthProblem)
                {
                    Util.Log("Stille Einrichtung abgebrochen: " + r.Message);
                    Console.Error.WriteLine(r.Message);
                    return 1;
                }
                c.Save();
                Installer.InstallOrUpdate();
                Util.Log("Stille Einrichtung für " + c.Hostname + " abgeschlossen.");
                return 0;
            }
            catch (Exception ex)
            {
                Util.Log("FEHLER bei der stillen Einrichtung: " + ex.Message);
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }

    /// <summary>Der Dienst: meldet alle 5 Minuten die Adresse und holt täglich das Zertifikat.</summary>
    internal class Service : ServiceBase
    {
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private Thread worker;

        public Service()
        {
            ServiceName = Installer.ServiceName;
        }

        protected override void OnStart(string[] args)
        {
            stop.Reset();
            worker = new Thread(Work);
            worker.IsBackground = true;
            worker.Start();
        }

        protected override void OnStop()
        {
            stop.Set();
            if (worker != null) worker.Join(30000);
        }

        private void Work()
        {
            Util.Log("Dienst gestartet.");
            DateTime nextCert = DateTime.MinValue;
            do
            {
                Config c = Config.Load();
                if (!c.IsComplete || c.Mode != "pc") continue;
                UpdateResult r = Engine.Cycle(c, false);
                if (r.Success && c.CertEnabled && DateTime.UtcNow >= nextCert)
                {
                    Engine.CertCycle(c);
                    nextCert = DateTime.UtcNow.AddDays(1);
                }
            } while (!stop.WaitOne(TimeSpan.FromMinutes(5)));
            Util.Log("Dienst beendet.");
        }
    }
}

/*
 * Exercises installing, restarting and removing the service, the silent install, certificate
 * import and its removal on uninstall, and two MainForm states, each inside a KeptDataFolder
 * scope. The static constructor puts stubs/bin in front of PATH before the first test of the class
 * runs, so programs that the code starts are looked up there first. Tests that install the service
 * remove it in finally blocks, so a failed assertion leaves none installed.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using SolteVan;
using Xunit;

/// <summary>The service jobs through the sc.exe stand-in (stubs/bin) and mono-service.</summary>
[Collection("data folder")]
public class InstallerTests
{
    static InstallerTests()
    {
        // The path is relative to the working directory, so it finds stubs/bin only when the tests
        // run four levels below the folder that holds stubs.
        string bin = Path.GetFullPath("../../../../stubs/bin");
        // The prefix check keeps the folder from being added again when PATH already starts with
        // it; the ':' separator is the Unix one.
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    [Fact]
    public void ServiceIsInstalledRestartedAndRemoved()
    {
        using (new KeptDataFolder())
        {
            try
            {
                Installer.InstallOrUpdate();
                Assert.Equal("läuft", Installer.ServiceStateText());
                Installer.InstallOrUpdate();   // an existing service is reconfigured
                Installer.RestartService();
                Assert.Equal("läuft", Installer.ServiceStateText());
            }
            finally { Installer.RemoveService(); }
            Assert.False(Installer.IsServiceInstalled());
            Assert.Equal("nicht eingerichtet", Installer.ServiceStateText());
        }
    }

    [Fact]
    public void SilentInstallSavesOnlyAValidAccount()
    {
        using (new KeptDataFolder())
        {
            new Config { Server = "https://localhost:8443" }.Save();
            string[] args = { "/install", "/hostname:kunde1.ddns.example", "/user:kunde1.ddns.example", "/password:falsch-falsch" };
            // With the wrong password SilentInstall returns 1 and leaves neither a host name in
            // the config nor a service behind.
            Assert.Equal(1, Program.SilentInstall(args));
            Assert.Equal("", Config.Load().Hostname);
            Assert.False(Installer.IsServiceInstalled());

            args[3] = "/password:Sommer-Garten-42";
            try
            {
                Assert.Equal(0, Program.SilentInstall(args));
                Config c = Config.Load();
                // The arguments name no mode, yet the saved mode must be pc.
                Assert.Equal("pc", c.Mode);
                Assert.Equal("kunde1.ddns.example", c.Hostname);
                Assert.Equal("läuft", Installer.ServiceStateText());
                // Only the service's own, unforced round can find the address unchanged.
                for (int i = 0; i < 100 && !File.ReadAllText(Const.LogFile).Contains("Adresse unverändert"); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Contains("Adresse unverändert (127.0.0.1)", File.ReadAllText(Const.LogFile));
            }
            finally { Installer.RemoveService(); }
        }
    }

    static int StoredCertificates(string hostname)
    {
        var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        int n = store.Certificates.Find(X509FindType.FindBySubjectName, hostname, false).Count;
        store.Close();
        return n;
    }

    [Fact]
    public void UninstallRemovesTheImportedCertificateAndTheData()
    {
        using (new KeptDataFolder())
        {
            var c = new Config { Server = "https://localhost:8443", Hostname = "kunde1.ddns.example",
                Username = "kunde1.ddns.example", Password = "Sommer-Garten-42", Mode = "pc", CertEnabled = true, CertStore = true };
            c.Save();
            Engine.CertCycle(c);
            Engine.CertCycle(c);   // the same name again replaces, never adds
            Assert.Equal(1, StoredCertificates(c.Hostname));
            Installer.Uninstall();
            Assert.Equal(0, StoredCertificates(c.Hostname));
            Assert.False(Directory.Exists(Const.DataDir));
        }
    }

    [Fact]
    public void MainWindowShowsTheStoredAccountAndTheStatusFile()
    {
        using (new KeptDataFolder())
        {
            new Config { Server = "https://localhost:8443", Hostname = "kunde1.ddns.example",
                Username = "kunde1.ddns.example", Password = "Sommer-Garten-42", Mode = "pc" }.Save();
            // The status lines are key=value pairs separated by CRLF, and the form must show the
            // public address taken from them.
            File.WriteAllText(Const.StatusFile, "PublicIPv4=203.0.113.7\r\nLastMessage=Adresse gemeldet.\r\nLastOk=1\r\n");
            using (var f = new MainForm())
            {
                var texts = new System.Collections.Generic.List<string>();
                // Only the form's direct children are searched, so each expected text must sit on
                // a top-level control.
                foreach (Control c in f.Controls) texts.Add(c.Text);
                // The exact text kunde1, not the full host name, must appear on one control.
                Assert.Contains("kunde1", texts);
                Assert.Contains("Speichern und Dienst starten", texts);
                Assert.Contains("203.0.113.7", texts);
                Assert.Contains("nicht eingerichtet", texts);
                Assert.Contains("wird nicht abgeholt", texts);
            }
        }
    }

    [Fact]
    public void RegistrationStaysOnItsPageOnceANewVersionIsShown()
    {
        using (new KeptDataFolder())
        {
            new Config { Server = "https://localhost:8443" }.Save();
            // The final assertion expects this file, named through STUB_OPENED, to hold the
            // command that opened the register link.
            string opened = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("STUB_OPENED", opened);
            using (var f = new MainForm())
            using (var closer = new Timer { Interval = 300 })
            {
                f.Show();
                Control register = null, update = null;
                // Pumps messages for up to 100 × 50 ms, about five seconds, until the new-version
                // notice is visible; that notice depends on the answer of the server stub's
                // /api/v1/client.
                for (int i = 0; i < 100 && (update == null || !update.Visible); i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                    foreach (Control c in f.Controls)
                    {
                        if (c.Text == "Konto erstellen …") register = c;
                        if (c.Text.StartsWith("Neue Version 4.5.0")) update = c;
                    }
                }
                // The register button is clicked only after the notice appeared, the case the test
                // name covers: the link must still open its own page.
                Assert.True(update.Visible);
                // Closes the message box that follows the click.
                closer.Tick += delegate { if (Application.OpenForms.Count > 1) Application.OpenForms[1].Close(); };
                closer.Start();
                ((Button)register).PerformClick();
            }
            // The file may be filled after the click returns, so the test waits up to about five
            // seconds for it.
            for (int i = 0; i < 100 && new FileInfo(opened).Length == 0; i++) System.Threading.Thread.Sleep(50);
            Assert.Equal("explorer.exe " + Const.RegisterUrl, File.ReadAllText(opened).Trim());
            File.Delete(opened);
            // Clearing the variable keeps later code from writing into the deleted file.
            Environment.SetEnvironmentVariable("STUB_OPENED", null);
        }
    }
}

/*
 * Collects a Home Assistant address and administrator login, checks them on the UI thread, then
 * runs the installation in the background while progress goes to the log box through Log and
 * prompts reach the user through OnUi. The background path fetches and checks the server's file
 * list, probes Home Assistant and logs in, then hands the logged-in client to InstallLoggedIn.
 * InstallLoggedIn adds a temporary Downloader entry and has Home Assistant fetch each file over
 * the websocket, removing that entry again afterwards. It then restarts Home Assistant, waits for
 * it, creates the integration entry and can switch on certificate fetching. The running flag is
 * shared by Start, the completion callback and FormClosing, so a second run cannot start and the
 * form cannot close while one is active. The login is revoked in a finally block once it has
 * succeeded, whatever happens afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace SolteVan
{
    // "Home Assistant einrichten": installs the soltevan integration into a
    // Home Assistant installation using an admin login. A temporary
    // "Downloader" integration lets Home Assistant fetch the integration files
    // itself. Home Assistant is then restarted, the integration is set up and,
    // if wanted, certificate fetching is switched on.
    internal class HaSetupForm : GradientForm
    {
        /// <summary>
        /// Accepts up to three folder levels plus a file name with one of five extensions. There is
        /// no leading slash and no "..", so every listed path stays under
        /// custom_components/soltevan. Example: "translations/de.json" matches; "../x.py" and
        /// "/x.py" do not.
        /// </summary>
        static readonly Regex PathRe = new Regex(@"^(?:[A-Za-z0-9_-]+/){0,3}[A-Za-z0-9_@-]+(?:\.[A-Za-z0-9_@-]+)*\.(?:py|json|md|txt|png)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Supplies hostname, server and credentials for the log text and the integration flow. On
        /// success a freshly loaded Config is saved with HaUrl; this instance is not written to.
        /// </summary>
        private readonly Config cfg;
        private readonly TextBox txtUrl;
        private readonly TextBox txtUser;
        private readonly TextBox txtPass;
        private readonly TextBox txtLog;
        private readonly CheckBox chkCert;
        private readonly Button btnInstall;
        private readonly Button btnClose;
        /// <summary>
        /// Set in Start before the background work and cleared in the completion callback. Start
        /// and FormClosing both check it.
        /// </summary>
        private bool running;

        public HaSetupForm(Config c)
        {
            cfg = c;
            HeaderTitle = "Home Assistant einrichten";
            HeaderSub = c.Hostname;
            Text = "soltevan – Home Assistant einrichten";
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 500);
            SuspendLayout();

            var intro = AddLabel("Home Assistant lädt die Integration selbst per HTTPS von ddns-service.example herunter und wird mit deinem soltevan-Konto eingerichtet. Benötigt wird ein Home-Assistant-Benutzer mit Administratorrechten. Im Heimnetz geht auch http://.", 20, 66, 520, 50);
            intro.ForeColor = Theme.Soft;

            Frames.Add(new Frame(20, 122, 520, 118, "Home Assistant", true));
            AddLabel("Adresse:", 34, 144);
            txtUrl = AddText(150, 140, 375, false);
            Native.SetCue(txtUrl, "Home Assistant URL hier eingeben (z. B. http://192.168.1.50:8123)");
            AddLabel("Benutzername:", 34, 176);
            txtUser = AddText(150, 172, 375, false);
            AddLabel("Passwort:", 34, 208);
            txtPass = AddText(150, 204, 375, true);

            chkCert = AddCheck("HTTPS-Zertifikat in Home Assistant automatisch abholen (nach /config/ssl)", 20, 256, 520);
            chkCert.Checked = true;

            txtLog = new TextBox();
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.BackColor = Color.White;
            txtLog.Font = new Font("Consolas", 8.25f);
            txtLog.SetBounds(20, 284, 520, 150);
            Controls.Add(txtLog);

            var manual = new LinkLabel();
            manual.Text = "Lieber von Hand einrichten?";
            manual.BackColor = Color.Transparent;
            manual.LinkColor = Theme.Link;
            manual.SetBounds(20, 456, 290, 20);
            manual.LinkClicked += delegate
            {
                using (var f = new HaFirstStepsForm(cfg)) f.ShowDialog(this);
            };
            Controls.Add(manual);

            btnInstall = AddButton("Installieren", 330, 450, 110, 32);
            btnInstall.Click += delegate { Start(); };
            btnClose = AddButton("Schließen", 446, 451, 94, 30);
            btnClose.DialogResult = DialogResult.Cancel;
            AcceptButton = btnInstall;
            CancelButton = btnClose;
            ResumeLayout(false);

            // The buttons are disabled during a run, but the form can still be closed in other
            // ways, such as the title-bar button; this handler catches those.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (running)
                {
                    e.Cancel = true;
                    Info("Die Einrichtung läuft noch – bitte warten, bis sie abgeschlossen ist.");
                }
            };
        }

        /// <summary>
        /// Called from the background thread. The timestamp is taken at call time, and the line
        /// goes to the program log right away. The text box append is queued with BeginInvoke so
        /// the worker does not wait for the UI. BeginInvoke throws InvalidOperationException when
        /// the window handle no longer exists; that is swallowed, so the line then reaches only the
        /// program log.
        /// </summary>
        private void Log(string text)
        {
            var line = DateTime.Now.ToString("HH:mm:ss") + "  " + text + Environment.NewLine;
            Util.Log("Home Assistant: " + text);
            try
            {
                BeginInvoke(new MethodInvoker(delegate { txtLog.AppendText(line); }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Lets the worker show a dialog on the UI thread. Invoke blocks the worker until the
        /// delegate returns, so the dialog's value (or null on cancel) comes straight back to the
        /// caller.
        /// </summary>
        private T OnUi<T>(Func<T> f)
        {
            return (T)Invoke(f);
        }

        // ------------------------------------------------------------------
        //  Ablauf
        // ------------------------------------------------------------------

        private void Start()
        {
            // Guards against re-entry, including from the completion callback, which can call
            // Start again.
            if (running) return;
            Uri address;
            var url = txtUrl.Text.Trim().TrimEnd('/');
            if (url.Length == 0)
            {
                Error("Bitte die Adresse von Home Assistant eingeben, z. B. http://192.168.1.50:8123 oder https://" + cfg.Hostname + " – mit dem Port, den Home Assistant verwendet.");
                txtUrl.Focus();
                return;
            }
            // A missing scheme defaults to http, so the local-host rule below then applies to it.
            if (!url.Contains("://")) url = "http://" + url;
            if (!Util.IsHaUrl(url, out address))
            {
                Error("Die Adresse ist ungültig. Beispiele: http://192.168.1.50:8123, http://homeassistant.local:8123 oder https://" + cfg.Hostname + " – den Port so, wie Home Assistant ihn verwendet.");
                return;
            }
            // Plain http is only accepted for hosts that Util.IsLocalHost accepts, so the password
            // never travels unencrypted to any other host.
            if (address.Scheme == "http" && !Util.IsLocalHost(address.Host))
            {
                Error("http:// (unverschlüsselt) ist nur für Adressen im Heimnetz erlaubt – sonst würden Benutzername und Passwort ungeschützt durchs Internet gehen.\n\nBitte die lokale Adresse von Home Assistant verwenden (z. B. http://192.168.1.50:8123) oder https://.");
                return;
            }
            txtUrl.Text = address.GetLeftPart(UriPartial.Authority);

            var user = txtUser.Text.Trim();
            // The password is deliberately not trimmed, because leading or trailing spaces can be
            // part of it.
            var pass = txtPass.Text;
            if (user.Length == 0 || pass.Length == 0)
            {
                Error("Bitte Benutzername und Passwort eines Home-Assistant-Administrators eingeben.");
                return;
            }
            // The checkbox is read here on the UI thread, so the worker receives a plain value
            // instead of touching the control.
            bool cert = chkCert.Checked;

            running = true;
            btnInstall.Enabled = false;
            btnClose.Enabled = false;
            txtLog.Clear();

            // Install runs as the background work. The second delegate receives the exception
            // Install threw, or null when it finished.
            RunBackground(delegate { Install(address, user, pass, cert); },
              delegate(Exception ex)
              {
                  running = false;
                  btnInstall.Enabled = true;
                  btnClose.Enabled = true;
                  // The password box is emptied after every run, whether it succeeded or failed.
                  txtPass.Text = "";
                  if (ex != null)
                  {
                      Log("FEHLER: " + ex.Message);
                      var he = ex as HaError;
                      var plain = "http://" + address.Authority;
                      if (he != null && (he.NoTls || he.Certificate) && Util.IsLocalHost(address.Host))
                      {
                          if (Ask(ex.Message + "\n\nIm Heimnetz kann Home Assistant auch unverschlüsselt angesprochen werden.\n\nMit " + plain + " erneut versuchen?"))
                          {
                              txtUrl.Text = plain;
                              if (txtPass.Text.Length == 0)
                              {
                                  Info("Bitte das Passwort noch einmal eingeben und auf „Installieren“ klicken.");
                                  txtPass.Focus();
                              }
                              else Start();
                          }
                      }
                      else Error("Die Einrichtung ist fehlgeschlagen:\n\n" + ex.Message);
                  }
                  else
                  {
                      try
                      {
                          // Loads the stored configuration afresh and changes only HaUrl. A
                          // failure to save is ignored, so the success message still appears.
                          var c = Config.Load();
                          c.HaUrl = address.GetLeftPart(UriPartial.Authority);
                          c.Save();
                      }
                      catch (Exception) { }
                      Info("Fertig! Home Assistant hält " + cfg.Hostname + " ab jetzt selbst aktuell." + (cert ? "\n\nDas HTTPS-Zertifikat wird nach /config/ssl geholt. Damit Home Assistant es selbst verwendet, erscheint in Home Assistant eine Meldung mit den genauen Schritten (Einstellungen › System › Netzwerk › „HTTP-Server“). Der Port bleibt dabei unverändert." : "") + "\n\nUpdates der Integration erscheinen künftig unter Einstellungen › System › Updates.");
                      // Setting DialogResult closes the modal form with OK.
                      DialogResult = DialogResult.OK;
                  }
              });
        }

        private void Install(Uri address, string user, string pass, bool cert)
        {
            Log("Lade Dateiliste von " + cfg.Server + " …");
            // The whole file list is checked before anything is sent to Home Assistant, so a bad
            // list changes nothing there.
            var manifest = Api.HaManifest();
            var files = new List<string>();
            foreach (var item in Json.List(manifest, "files"))
            {
                var path = Json.Str(item as Dictionary<string, object>, "path");
                // A single path that fails PathRe, or that appears twice, rejects the entire list.
                if (!PathRe.IsMatch(path) || files.Contains(path))
                {
                    throw new HaError("Ungültige Dateiliste vom Server (" + path + ").");
                }
                files.Add(path);
            }
            // The list must name the soltevan domain, hold 1 to 100 files and include both
            // __init__.py and manifest.json.
            if (Json.Str(manifest, "domain") != "soltevan" || files.Count == 0 || files.Count > 100
              || !files.Contains("__init__.py") || !files.Contains("manifest.json"))
            {
                throw new HaError("Ungültige Dateiliste vom Server.");
            }
            var version = Json.Str(manifest, "version");
            Log("Integration soltevan " + version + ": " + files.Count + " Dateien.");

            var ha = new HaClient(address);
            Log("Prüfe Verbindung zu " + ha.Base + " …");
            if (!ha.Encrypted) Log("Hinweis: unverschlüsselte Verbindung (http://) – nur im Heimnetz.");
            // Sends an unauthenticated-style probe with a 15 s timeout. Both 401 and 200 show that
            // Home Assistant's API is there; any other status, such as 404 from another web
            // server, stops the run before the login sends any credentials.
            var probe = ha.Send("GET", "/api/", null, null, false, 15000);
            if (probe.Status != 401 && probe.Status != 200)
            {
                throw new HaError("Unter " + ha.Base + " antwortet kein Home Assistant (HTTP " + probe.Status + ").");
            }

            // The callback supplies a second-factor code when Home Assistant asks for one. It runs
            // on the worker, so it shows the prompt through OnUi and returns null if the prompt is
            // cancelled.
            ha.Login(user, pass, delegate
            {
                return OnUi<string>(delegate
                {
                    using (var f = new PromptForm("Bestätigungscode", "Home Assistant",
                        "Dein Home-Assistant-Konto verlangt einen Bestätigungscode (Zwei-Faktor-Anmeldung):", false))
                    {
                        return f.ShowDialog(this) == DialogResult.OK ? f.Value : null;
                    }
                });
            });
            // Never leave this program's login in Home Assistant behind.
            try
            {
                // Exceptions from InstallLoggedIn pass through to the completion callback, but
                // only after the revoke below has run.
                InstallLoggedIn(ha, user, files, cert);
            }
            finally
            {
                ha.Revoke();
                Log("Anmeldung dieses Programms in Home Assistant wieder gelöscht.");
            }
            Log("Fertig.");
        }

        private void InstallLoggedIn(HaClient ha, string user, List<string> files, bool cert)
        {
            // These stay null until something has actually been created or removed, so the outer
            // finally only undoes steps that really happened.
            string downloaderEntry = null;
            string previousDir = null;
            var configDir = "/config";
            try
            {
                // The websocket is disposed in the inner finally, before the outer finally cleans
                // up over REST. The cleanup therefore does not depend on the socket.
                var ws = new HaSocket();
                try
                {
                    // 1) Admin account and configuration folder.
                    ws.Connect(ha);
                    // Checks for administrator rights before any change, so a non-admin account
                    // fails with a clear message and nothing is left behind.
                    var current = ws.Command(Json.D("type", "auth/current_user"), 20000);
                    var whoami = Json.Obj(current, "result");
                    if (!Json.Bool(whoami, "is_admin"))
                    {
                        throw new HaError("Der Benutzer „" + user + "“ ist in Home Assistant kein Administrator.");
                    }
                    Log("Bei Home Assistant angemeldet (Administrator).");
                    var conf = ha.Api("GET", "/api/config", null);
                    if (conf.Status != 200)
                    {
                        throw new HaError("Home Assistant: Konfiguration nicht lesbar (HTTP " + conf.Status + ").");
                    }
                    // The path must be absolute. It becomes the Downloader's folder, and later the
                    // certificate folder: "/config" gives "/config/ssl".
                    configDir = Json.Str(conf.Json, "config_dir");
                    if (configDir.Length == 0 || !configDir.StartsWith("/"))
                    {
                        throw new HaError("Home Assistant meldet keinen Konfigurationsordner.");
                    }
                    Log("Home Assistant " + Json.Str(conf.Json, "version") + ", Konfiguration in " + configDir + ".");

                    // 2) Temporary "Downloader"; an existing one is removed
                    // and restored afterwards with the folder the user names.
                    var existing = Entries(ha, "downloader");
                    // The existing entry's folder is not read; the user names it instead.
                    // Cancelling, or leaving the prompt empty, aborts before any entry is deleted.
                    if (existing.Count > 0)
                    {
                        var dir = OnUi<string>(delegate
                        {
                            using (var f = new PromptForm("Downloader", "Home Assistant",
                                "Die Integration „Downloader“ ist bereits eingerichtet und wird kurz entfernt. Welcher Download-Ordner soll danach wieder eingetragen werden?", false))
                            {
                                return f.ShowDialog(this) == DialogResult.OK ? f.Value : null;
                            }
                        });
                        if (string.IsNullOrEmpty(dir))
                        {
                            throw new HaError("Abgebrochen.");
                        }
                        foreach (var entry in existing)
                        {
                            DeleteEntry(ha, Json.Str(entry, "entry_id"));
                        }
                        // This is set only after every existing entry has been deleted, so a
                        // restore is attempted only once the removal loop has completed.
                        previousDir = dir;
                        Log("Vorhandenen Downloader vorübergehend entfernt.");
                    }
                    Log("Richte vorübergehend „Downloader“ ein …");
                    // Home Assistant's Downloader stores files as download_dir/subdir/filename, so
                    // using the config directory puts the files under its custom_components
                    // folder. downloaderEntry is assigned only after creation returns an id.
                    downloaderEntry = CreateDownloader(ha, configDir);
                    // The new entry's service may not be registered yet when creation returns, and
                    // calling it too early would fail.
                    WaitForService(ws, "downloader", "download_file");
                    // Both subscriptions are made before the first download call, so no completion
                    // or failure event can be missed.
                    ws.Command(Json.D("type", "subscribe_events", "event_type", "downloader_download_completed"), 20000);
                    ws.Command(Json.D("type", "subscribe_events", "event_type", "downloader_download_failed"), 20000);

                    // 3) Home Assistant downloads the integration files itself.
                    Log("Home Assistant lädt " + files.Count + " Dateien von ddns-service.example …");
                    // The map is keyed by URL because the events report only the URL; the stored
                    // path names the file in error messages.
                    var remaining = new Dictionary<string, string>();
                    foreach (var path in files)
                    {
                        int slash = path.LastIndexOf('/');
                        // Example: "translations/de.json" gives subdir
                        // "custom_components/soltevan/translations" and name "de.json".
                        // "__init__.py" gives subdir "custom_components/soltevan" and name
                        // "__init__.py".
                        var subdir = "custom_components/soltevan" + (slash > 0 ? "/" + path.Substring(0, slash) : "");
                        var name = slash >= 0 ? path.Substring(slash + 1) : path;
                        var url = cfg.Server.TrimEnd('/') + "/ha/files/" + path;
                        remaining[url] = path;
                        try
                        {
                            // Each file gets its own service call with a 60 s timeout. overwrite
                            // true replaces files left by an earlier installation.
                            ws.Command(Json.D("type", "call_service", "domain", "downloader", "service", "download_file",
                              "service_data", Json.D("url", url, "subdir", subdir, "filename", name, "overwrite", true)), 60000);
                        }
                        catch (HaError ex)
                        {
                            // Connection, timeout or TLS errors reported by Home Assistant mean it
                            // cannot reach the soltevan server, which gets its own explanation.
                            if (ex.Message.IndexOf("connect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                ex.Message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                ex.Message.IndexOf("ssl", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                throw new HaError(ServerUnreachable(ex.Message));
                            }
                            // Any other service error is rethrown unchanged.
                            throw;
                        }
                    }

                    // One shared 120 s deadline, counted from after the last call, covers all
                    // outstanding downloads.
                    var until = DateTime.UtcNow.AddSeconds(120);
                    while (remaining.Count > 0)
                    {
                        // The remaining time is recomputed on every pass. Once it reaches zero,
                        // msg is null and the error reports how many are still open; for example,
                        // 2 of 9 unconfirmed gives "(2 fehlen)".
                        int left = (int)(until - DateTime.UtcNow).TotalMilliseconds;
                        var msg = left > 0 ? ws.NextEvent(left) : null;
                        if (msg == null)
                        {
                            throw new HaError("Home Assistant hat nicht alle Dateien geladen (" + remaining.Count + " fehlen).");
                        }
                        var ev = Json.Obj(msg, "event");
                        var type = Json.Str(ev, "event_type");
                        var url = Json.Str(Json.Obj(ev, "data"), "url");
                        // Events for URLs not in the map, from other downloads or repeats, are
                        // ignored. A completion removes the URL; a failure for a listed URL ends
                        // the run and names its path.
                        if (remaining.ContainsKey(url))
                        {
                            if (type == "downloader_download_failed")
                            {
                                throw new HaError(ServerUnreachable(remaining[url] + " konnte nicht geladen werden."));
                            }
                            remaining.Remove(url);
                        }
                    }
                    Log(files.Count + " Dateien geladen.");
                }
                finally
                {
                    ws.Dispose();
                }
            }
            finally
            {
                // Runs on success and on failure. Each undo step has its own try, so a failed
                // delete still allows the restore, and neither step replaces the exception that is
                // already propagating; both are only logged.
                if (downloaderEntry != null)
                {
                    try
                    {
                        DeleteEntry(ha, downloaderEntry);
                        Log("„Downloader“ wieder entfernt.");
                    }
                    catch (Exception ex)
                    {
                        Log("Hinweis: „Downloader“ bitte von Hand entfernen (" + ex.Message + ").");
                    }
                }
                if (previousDir != null)
                {
                    try
                    {
                        // Recreates the earlier Downloader with the folder the user named in the
                        // prompt.
                        CreateDownloader(ha, previousDir);
                        Log("Vorherigen Downloader wiederhergestellt.");
                    }
                    catch (Exception ex)
                    {
                        Log("Hinweis: Downloader bitte mit Ordner „" + previousDir + "“ neu einrichten (" + ex.Message + ").");
                    }
                }
            }

            // 4) Restart Home Assistant.
            Log("Starte Home Assistant neu …");
            try
            {
                // A restart can drop the connection before an answer arrives, so an HaError here
                // is ignored and the polling below decides the outcome.
                ha.Send("POST", "/api/services/homeassistant/restart", "application/json", "{}", true, 20000);
            }
            catch (HaError) { }
            // The initial 15 s wait keeps the first poll from reaching the old instance before it
            // has shut down.
            Thread.Sleep(15000);
            var deadline = DateTime.UtcNow.AddMinutes(6);
            bool back = false;
            // Polls every 5 s for up to six minutes, and only a 200 counts as running again. Other
            // statuses and other HaErrors keep it waiting, but a certificate error is rethrown
            // immediately because waiting would not change it.
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    var st = ha.Api("GET", "/api/", null);
                    if (st.Status == 200) { back = true; break; }
                }
                catch (HaError ex)
                {
                    if (ex.Certificate) throw;
                }
                Thread.Sleep(5000);
            }
            if (!back)
            {
                throw new HaError("Home Assistant ist nach dem Neustart nicht wieder erreichbar.");
            }
            Log("Home Assistant läuft wieder.");

            // 5) Integration.
            var entryId = SetupIntegration(ha);

            // 6) HTTPs certificate.
            if (cert)
            {
                // Trailing slashes are trimmed first, so both "/config" and "/config/" give
                // "/config/ssl".
                EnableCertificate(ha, entryId, configDir.TrimEnd('/') + "/ssl");
            }
        }

        // ------------------------------------------------------------------
        //  Helfer
        // ------------------------------------------------------------------

        // Message for when Home Assistant itself cannot reach the soltevan
        // server although this PC can.
        private string ServerUnreachable(string detail)
        {
            // This is the fallback host text for when cfg.Server does not parse as an absolute
            // Uri.
            var host = "ddns-service.example";
            try
            {
                host = new Uri(cfg.Server).Authority;
            }
            catch (Exception) { }
            return "Home Assistant selbst erreicht den soltevan-Server " + host + " nicht (dieser PC schon).\n\nHäufige Ursachen:\n" +
              "• Home Assistant steht im selben Netz wie der soltevan-Server und der Router leitet Zugriffe auf die eigene öffentliche Adresse nicht zurück ins Netz (NAT-Loopback).\n" +
              "• Eine Firewall zwischen den Netzen (z. B. VLANs) sperrt Port " + new Uri(cfg.Server).Port + ".\n" +
              "• Home Assistant nutzt IPv6, der Server ist per IPv6 aber nicht erreichbar.\n\n" +
              "Die Integration braucht diese Verbindung auch im Betrieb. Home Assistant wurde nicht neu gestartet, die Integration ist nicht aktiv.\n\n" +
              "Meldung von Home Assistant: " + detail;
        }

        /// <summary>
        /// Asks for the entries of one domain, then checks each item's own domain field as well.
        /// Items that are not objects are skipped, so the result can be empty.
        /// </summary>
        private List<Dictionary<string, object>> Entries(HaClient ha, string domain)
        {
            var r = ha.Api("GET", "/api/config/config_entries/entry?domain=" + Uri.EscapeDataString(domain), null);
            if (r.Status != 200)
            {
                throw new HaError("Home Assistant: Integrationen nicht lesbar (HTTP " + r.Status + ").");
            }
            var result = new List<Dictionary<string, object>>();
            foreach (var item in Json.List(Json.ParseAny(r.Body)))
            {
                var entry = item as Dictionary<string, object>;
                if (entry != null && Json.Str(entry, "domain") == domain)
                {
                    result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>
        /// Entry and flow ids are placed into URL paths, so only 1 to 64 letters, digits, "_" and
        /// "-" are accepted. For example, "a/../b" or null throws.
        /// </summary>
        private static string SafeId(string id)
        {
            if (id == null || !Regex.IsMatch(id, "^[A-Za-z0-9_-]{1,64}$"))
            {
                throw new HaError("Unerwartete Antwort von Home Assistant.");
            }
            return id;
        }

        /// <summary>
        /// Only a 200 counts as deleted; any other status throws.
        /// </summary>
        private void DeleteEntry(HaClient ha, string entryId)
        {
            var r = ha.Api("DELETE", "/api/config/config_entries/entry/" + SafeId(entryId), null);
            if (r.Status != 200)
            {
                throw new HaError("Eintrag konnte nicht entfernt werden (HTTP " + r.Status + ").");
            }
        }

        /// <summary>
        /// Starts a Downloader config flow. If Home Assistant answers with a form, the folder is
        /// submitted as download_dir; a flow that creates the entry at once skips that step. The
        /// error text prefers the form's base error, then the abort reason, then the HTTP status.
        /// The created entry's id is returned after SafeId.
        /// </summary>
        private string CreateDownloader(HaClient ha, string dir)
        {
            var r = ha.Api("POST", "/api/config/config_entries/flow", Json.D("handler", "downloader", "show_advanced_options", false));
            var json = r.Json;
            if (r.Status != 200)
            {
                throw new HaError("„Downloader“ kann nicht eingerichtet werden (HTTP " + r.Status + ").");
            }
            if (Json.Str(json, "type") == "form")
            {
                var flowId = SafeId(Json.Str(json, "flow_id"));
                r = ha.Api("POST", "/api/config/config_entries/flow/" + flowId, Json.D("download_dir", dir));
                json = r.Json;
            }
            if (Json.Str(json, "type") != "create_entry")
            {
                var reason = Json.Str(Json.Obj(json, "errors"), "base");
                if (reason.Length == 0) reason = Json.Str(json, "reason");
                throw new HaError("„Downloader“ kann nicht eingerichtet werden (" + (reason.Length > 0 ? reason : "HTTP " + r.Status) + ").");
            }
            return SafeId(Json.Str(Json.Obj(json, "result"), "entry_id"));
        }

        /// <summary>
        /// Asks for the service list up to 20 times, 1 s apart, and returns as soon as the domain
        /// lists the service.
        /// </summary>
        private void WaitForService(HaSocket ws, string domain, string service)
        {
            for (int i = 0; i < 20; i++)
            {
                var services = Json.Obj(ws.Command(Json.D("type", "get_services"), 20000), "result");
                var forDomain = Json.Obj(services, domain);
                if (forDomain != null && forDomain.ContainsKey(service)) return;
                Thread.Sleep(1000);
            }
            throw new HaError("Die Aktion " + domain + "." + service + " steht in Home Assistant nicht zur Verfügung.");
        }

        /// <summary>
        /// Turns known flow error keys into user text. Unknown keys come back unchanged, and an
        /// empty key returns an empty string.
        /// </summary>
        private static string FlowError(string key)
        {
            switch (key)
            {
                case "invalid_auth":
                    return "Benutzername oder Passwort von soltevan ist falsch.";
                case "invalid_hostname":
                    return "Der Domainname passt nicht zum Benutzernamen.";
                case "cannot_connect":
                    return "Home Assistant erreicht den soltevan-Server nicht (Internetzugang von Home Assistant prüfen).";
                case "no_public_ip":
                    return "Der Server sieht Home Assistant nicht mit einer öffentlichen Adresse – Home Assistant muss an einem anderen Internetanschluss laufen als der soltevan-Server.";
                case "rate_limited":
                    return "Zu viele Fehlversuche – bitte 15 Minuten warten.";
                case "disabled":
                    return "Dieser Zugang ist auf dem Server deaktiviert.";
                case "invalid_server":
                    return "Die Server-Adresse muss mit https:// beginnen.";
                case "folder_not_found":
                    return "Den Zertifikatsordner gibt es in dieser Home-Assistant-Installation nicht.";
                case "folder_not_writable":
                    return "Home Assistant darf nicht in den Zertifikatsordner schreiben.";
                default:
                    return key;
            }
        }

        /// <summary>
        /// Entries whose title matches the hostname, ignoring case, are deleted so the new entry
        /// holds the current credentials. Entries for other hostnames are left alone.
        /// </summary>
        private string SetupIntegration(HaClient ha)
        {
            foreach (var entry in Entries(ha, "soltevan"))
            {
                if (string.Equals(Json.Str(entry, "title"), cfg.Hostname, StringComparison.OrdinalIgnoreCase))
                {
                    Log("soltevan für " + cfg.Hostname + " war bereits eingerichtet – wird mit den aktuellen Zugangsdaten erneuert.");
                    DeleteEntry(ha, Json.Str(entry, "entry_id"));
                }
            }
            Log("Richte soltevan für " + cfg.Hostname + " ein …");

            // A server other than Const.DefaultServer, ignoring a trailing slash and case, asks
            // for the advanced options and adds the "server" field to the input.
            bool customServer = !string.Equals(cfg.Server.TrimEnd('/'), Const.DefaultServer, StringComparison.OrdinalIgnoreCase);
            HaResponse r = null;
            // Makes up to six attempts, waiting 5 s after each failure, because the integration
            // may not have loaded yet right after the restart.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                r = ha.Api("POST", "/api/config/config_entries/flow", Json.D("handler", "soltevan", "show_advanced_options", customServer));
                if (r.Status == 200) break;
                Thread.Sleep(5000);
            }
            if (r == null || r.Status != 200)
            {
                throw new HaError("Home Assistant kennt die Integration soltevan nicht (HTTP " + (r == null ? 0 : r.Status) + "). Bitte das Protokoll von Home Assistant prüfen.");
            }
            var json = r.Json;
            var flowId = SafeId(Json.Str(json, "flow_id"));
            // The credentials sent here come from cfg; nothing typed into this form is used for
            // this step.
            var input = Json.D("hostname", cfg.Hostname, "username", cfg.Username, "password", cfg.Password);
            if (customServer)
            {
                input["server"] = cfg.Server.TrimEnd('/');
            }
            r = ha.Api("POST", "/api/config/config_entries/flow/" + flowId, input);
            json = r.Json;
            var type = Json.Str(json, "type");
            if (type == "create_entry")
            {
                Log("soltevan eingerichtet.");
                return SafeId(Json.Str(Json.Obj(json, "result"), "entry_id"));
            }
            // When the flow aborts because the entry already exists, that entry's id is looked up
            // by title. If no title matches, the code falls through to the error below.
            if (type == "abort" && Json.Str(json, "reason") == "already_configured")
            {
                foreach (var entry in Entries(ha, "soltevan"))
                {
                    if (string.Equals(Json.Str(entry, "title"), cfg.Hostname, StringComparison.OrdinalIgnoreCase))
                    {
                        return SafeId(Json.Str(entry, "entry_id"));
                    }
                }
            }
            // The unfinished flow is deleted so it does not linger in Home Assistant; a failure to
            // delete it is ignored.
            try
            {
                ha.Api("DELETE", "/api/config/config_entries/flow/" + flowId, null);
            }
            catch (Exception) { }
            // The base form error is preferred, otherwise the abort reason, and either is
            // translated by FlowError.
            var reason = Json.Str(Json.Obj(json, "errors"), "base");
            throw new HaError("soltevan konnte in Home Assistant nicht eingerichtet werden: " + FlowError(reason.Length > 0 ? reason : Json.Str(json, "reason")));
        }

        /// <summary>
        /// Failures here are only logged and never thrown, so the installation still counts as
        /// finished and the option can be set by hand later. The options flow is addressed by the
        /// integration entry's id.
        /// </summary>
        private void EnableCertificate(HaClient ha, string entryId, string folder)
        {
            Log("Schalte das automatische Abholen des Zertifikats ein …");
            var r = ha.Api("POST", "/api/config/config_entries/options/flow", Json.D("handler", entryId));
            if (r.Status != 200)
            {
                Log("Hinweis: Zertifikat bitte in den Optionen der Integration einschalten (HTTP " + r.Status + ").");
                return;
            }
            var flowId = SafeId(Json.Str(r.Json, "flow_id"));
            // The file names are fixed, and auto_restart is switched on, together with the folder
            // derived from config_dir.
            r = ha.Api("POST", "/api/config/config_entries/options/flow/" + flowId, Json.D(
              "cert_enabled", true, "cert_folder", folder, "cert_file", "soltevan_fullchain.pem",
              "key_file", "soltevan_privkey.pem", "auto_restart", true));
            var json = r.Json;
            if (Json.Str(json, "type") == "create_entry")
            {
                Log("Zertifikat wird nach " + folder + "/soltevan_fullchain.pem und " + folder + "/soltevan_privkey.pem geholt.");
                Log("Port von Home Assistant bleibt unverändert (" + ha.Base.Port + ").");
                return;
            }
            try
            {
                ha.Api("DELETE", "/api/config/config_entries/options/flow/" + flowId, null);
            }
            catch (Exception) { }
            // Takes the value of the first field error, whichever field it is. With no errors the
            // reason stays empty, and FlowError then returns an empty string.
            var errors = Json.Obj(json, "errors");
            var reason = "";
            if (errors != null)
            {
                foreach (var kv in errors)
                {
                    reason = Convert.ToString(kv.Value);
                    break;
                }
            }
            Log("Hinweis: Zertifikat nicht eingeschaltet – " + FlowError(reason) + " Es kann später unter Einstellungen › Geräte & Dienste › soltevan › Konfigurieren eingestellt werden.");
        }
    }
}

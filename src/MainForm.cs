/*
 * A WinForms window edits the stored dynamic-DNS account and applies it in one of three modes:
 * "pc" (background service on this machine), "router" or "ha". The constructor builds the
 * controls, fills them from Config.Load, and starts a timer that keeps calling RefreshStatus. In
 * "pc" mode RefreshStatus reads the local status file and service state; in the other modes it
 * shows the server answer cached in serverStatus or serverError. Actions read the form with
 * ReadForm, validate it with CheckInput, and run network or install work through RunBackground,
 * whose completion delegate updates the shared fields and the panel. SetBusy and the busy flag
 * keep a second action from starting meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace SolteVan
{
    internal class MainForm : GradientForm
    {
        private TextBox txtHost, txtUser, txtPass;
        private CheckBox chkShow, chkIPv6, chkCert, chkStore;
        private RadioButton radPc, radRouter, radHa;
        private Button btnRegister, btnPassword, btnAction, btnOther, btnNow, btnLog, btnRemove, btnClose;
        private Frame statusFrame;
        /// <summary>
        /// There are four caption/value label pairs in the left column of the status frame.
        /// UpdateModeUi rewrites the captions for each mode and RefreshStatus fills the values, so
        /// both rely on exactly four entries.
        /// </summary>
        private Label[] capLeft = new Label[4];
        private Label[] valLeft = new Label[4];
        private Label capCert, valCert;
        private LinkLabel lnkStatus, lnkUpdate;
        /// <summary>
        /// Both pages start at the registration address. CheckForNewVersion replaces updatePage
        /// only when the server's download page passes Util.IsOwnWebPage.
        /// </summary>
        private string registerPage = Const.RegisterUrl;
        private string updatePage = Const.RegisterUrl;
        private readonly ToolTip tip = new ToolTip();
        private readonly System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Matches one lowercase DNS label: a-z and 0-9, with hyphens allowed only inside. So "a"
        /// and "kunde-1" match, while "-x", "x-" and "Kunde" do not. The 63-character limit is
        /// checked separately in CheckInput.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ValidLabel =
            new System.Text.RegularExpressions.Regex("^[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// These hold the last Api.Status outcome for the non-pc modes. The code sets one and
        /// clears the other; when both are null, RefreshStatus shows dashes.
        /// </summary>
        private ServerStatus serverStatus;
        private string serverError;
        /// <summary>
        /// Set by SetBusy. OnAction and OnCheckNow return early while it is true, so a second
        /// background job cannot overlap the first.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Stays true through the constructor, so that checking a radio button or checkbox while
        /// applying the saved config does not run OnModeChanged or UpdateModeUi early.
        /// </summary>
        private bool loading = true;

        public MainForm()
        {
            Text = "soltevan";
            HeaderTitle = "soltevan";
            HeaderSub = "Dynamic-DNS-Client";
            BigHeader = true;
            StopPos = Theme.MainPos;
            StopCol = Theme.MainCol;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(780, 590);
            SuspendLayout();

            Label intro = AddLabel("Mit soltevan ist dein Internetanschluss immer unter einem festen Namen erreichbar. Konto eintragen oder neu erstellen, dann wählen, wo die Adresse aktuell gehalten wird.",
                20, 66, 740, 36);
            intro.ForeColor = Theme.Soft;

            Frames.Add(new Frame(20, 104, 355, 226, "1. Dein Konto", true));
            AddLabel("Domainname", 34, 122);
            txtHost = AddText(34, 139, 180, false);
            AddLabel(".ddns.example", 218, 143);
            AddLabel("Benutzername", 34, 170);
            txtUser = AddText(34, 187, 327, false);
            AddLabel("Passwort", 34, 218);
            txtPass = AddText(34, 235, 327, true);
            chkShow = AddCheck("Passwort anzeigen", 34, 263, 200);
            // The password is masked exactly when the show box is unchecked.
            chkShow.CheckedChanged += delegate { txtPass.UseSystemPasswordChar = !chkShow.Checked; };
            btnRegister = AddButton("Konto erstellen …", 34, 290, 160, 30);
            btnRegister.Click += OnRegister;
            tip.SetToolTip(btnRegister, "Öffnet die Registrierung im Browser: " + Const.RegisterUrl.Replace("https://", ""));
            btnPassword = AddButton("Passwort ändern …", 201, 290, 160, 30);
            btnPassword.Click += OnChangePassword;
            tip.SetToolTip(txtHost, "Nur der vordere Teil, z. B. „kunde1“ für kunde1.ddns.example");
            // On leaving the box, the host text is normalized with Util.Label. If the user box is
            // still empty, it is prefilled with Util.Fqdn of that label, so typing only the host
            // fills both boxes.
            txtHost.Leave += delegate
            {
                string cleaned = Util.Label(txtHost.Text);
                txtHost.Text = cleaned;
                if (txtUser.Text.Trim().Length == 0 && cleaned.Length > 0) txtUser.Text = Util.Fqdn(cleaned);
            };

            Frames.Add(new Frame(390, 104, 370, 226, "2. Wo soll die Adresse aktuell gehalten werden?", true));
            radPc = AddRadio("Auf diesem Windows-PC", "(Dienst im Hintergrund)", 404, 122);
            chkIPv6 = AddCheck("Zusätzlich die IPv6-Adresse dieses PCs eintragen", 424, 146, 330);
            chkCert = AddCheck("HTTPS-Zertifikat automatisch abholen", 424, 167, 330);
            chkStore = AddCheck("auch in den Windows-Zertifikatspeicher (IIS)", 442, 188, 312);
            chkCert.CheckedChanged += delegate { UpdateModeUi(); };
            tip.SetToolTip(chkCert, "Speichert das Zertifikat in " + Const.CertDir + " und hält es aktuell.");
            radRouter = AddRadio("Im Router", "(FRITZ!Box oder anderer Router)", 404, 214);
            radHa = AddRadio("In Home Assistant", "(Integration wird installiert)", 404, 238);

            btnAction = AddButton("Speichern und Dienst starten", 404, 288, 342, 32);
            btnAction.Click += OnAction;
            AcceptButton = btnAction;

            btnOther = AddButton("Konfiguration für andere Geräte anzeigen", 390, 342, 370, 30);
            btnOther.Click += delegate
            {
                // Shows the configuration dialog for the current, unsaved form values; no
                // CheckInput validation happens first.
                using (SetupInfoForm f = new SetupInfoForm(ReadForm(), 0)) f.ShowDialog(this);
            };

            statusFrame = new Frame(20, 392, 740, 124, "Status", false);
            Frames.Add(statusFrame);
            // Rows are 24 pixels apart starting at 414, giving y = 414, 438, 462 and 486.
            for (int i = 0; i < 4; i++)
            {
                int y = 414 + i * 24;
                capLeft[i] = AddLabel("", 32, y, 150, 20);
                valLeft[i] = AddLabel("", 180, y, 220, 20);
                valLeft[i].AutoEllipsis = true;
            }
            capCert = AddLabel("Zertifikat:", 410, 414, 80, 20);
            valCert = AddLabel("", 490, 414, 260, 20);
            valCert.AutoEllipsis = true;
            lnkStatus = new LinkLabel();
            lnkStatus.BackColor = Color.Transparent;
            lnkStatus.LinkColor = Theme.Link;
            lnkStatus.SetBounds(490, 438, 260, 20);
            lnkStatus.LinkClicked += OnStatusLink;
            Controls.Add(lnkStatus);
            // Row 3 sits at y=486, below the certificate label and link at 414 and 438. It can
            // therefore span most of the frame for long result messages.
            valLeft[3].Width = 560;

            btnNow = AddButton("Jetzt prüfen", 20, 530, 110, 30);
            btnNow.Click += OnCheckNow;
            btnLog = AddButton("Protokoll", 136, 530, 90, 30);
            btnLog.Click += delegate
            {
                // The log path is quoted so that a path with spaces still reaches notepad as one
                // argument.
                if (File.Exists(Const.LogFile)) Process.Start("notepad.exe", "\"" + Const.LogFile + "\"");
                else Info("Noch kein Protokoll vorhanden.");
            };
            btnRemove = AddButton("Dienst entfernen", 232, 530, 140, 30);
            btnRemove.Click += OnRemove;
            btnClose = AddButton("Schließen", 670, 530, 90, 30);
            btnClose.Click += delegate { Close(); };

            // This text and the string compared in CheckForNewVersion are separate literals, so
            // both must change together.
            Label version = AddLabel("Version 4.4.1", 20, 569);
            version.ForeColor = Theme.Hex("#7d8794");
            lnkUpdate = new LinkLabel();
            lnkUpdate.BackColor = Color.Transparent;
            lnkUpdate.LinkColor = Theme.Link;
            lnkUpdate.AutoSize = true;
            lnkUpdate.Location = new Point(110, 569);
            lnkUpdate.Visible = false;
            lnkUpdate.LinkClicked += delegate
            {
                // OpenWebPage returns false for any address it refuses or cannot start. The user
                // is then shown the registration address to open by hand.
                if (!OpenWebPage(updatePage))
                    Info("Bitte im Browser " + Const.RegisterUrl + " öffnen.");
            };
            Controls.Add(lnkUpdate);

            Config c = Config.Load();
            // Loaded hostnames pass through Util.Label, the same normalization used on leaving the
            // box; ReadForm writes the value back through Util.Fqdn.
            txtHost.Text = Util.Label(c.Hostname);
            txtUser.Text = c.Username;
            txtPass.Text = c.Password;
            chkIPv6.Checked = c.SendIPv6;
            chkCert.Checked = c.CertEnabled;
            chkStore.Checked = c.CertStore;
            // Any stored mode other than "router" or "ha", including an empty one, falls back to
            // the PC radio.
            if (c.Mode == "router") radRouter.Checked = true;
            else if (c.Mode == "ha") radHa.Checked = true;
            else radPc.Checked = true;

            ResumeLayout(false);
            // loading is cleared before the explicit UpdateModeUi, because UpdateModeUi returns
            // immediately while loading is true.
            loading = false;
            UpdateModeUi();

            // Ticks every 3000 ms. In pc mode each tick rereads the status file, the service state
            // and the saved config.
            refreshTimer.Interval = 3000;
            refreshTimer.Tick += delegate { RefreshStatus(); };
            refreshTimer.Start();
            RefreshStatus();
            // At startup the server is queried only for router or ha setups with complete data,
            // and failures are not shown as a popup (false).
            if (c.Mode != "pc" && c.IsComplete) LoadServerStatus(false);
            // The version check waits until the window is shown, because its result is posted back
            // with BeginInvoke, which needs a window handle.
            Shown += delegate { CheckForNewVersion(); };
        }

        /// <summary>
        /// The bold radio text and the plain trailing label are separate controls. The label is
        /// placed 2 pixels after the radio's preferred width and 2 pixels lower, and clicking it
        /// checks the radio. Only the radio that becomes checked calls OnModeChanged, because
        /// unchecking also raises CheckedChanged.
        /// </summary>
        private RadioButton AddRadio(string bold, string rest, int x, int y)
        {
            RadioButton r = new RadioButton();
            r.Text = bold;
            r.Font = new Font(Font, FontStyle.Bold);
            r.BackColor = Color.Transparent;
            r.ForeColor = Color.White;
            r.AutoSize = true;
            r.Location = new Point(x, y);
            Controls.Add(r);
            int boldWidth = r.PreferredSize.Width;
            Label l = AddLabel(rest, x + boldWidth + 2, y + 2);
            l.ForeColor = Color.White;
            l.Click += delegate { r.Checked = true; };
            r.CheckedChanged += delegate { if (r.Checked) OnModeChanged(); };
            return r;
        }

        private string SelectedMode
        {
            // Router wins over ha, and anything else is "pc", even when no radio is checked.
            get { return radRouter.Checked ? "router" : (radHa.Checked ? "ha" : "pc"); }
        }

        /// <summary>
        /// Starts from Config.Load, so stored fields that the form does not show are kept, then
        /// overwrites them from the controls. Nothing is saved here. CertStore is forced false when
        /// certificates are off, matching the disabled checkbox.
        /// </summary>
        private Config ReadForm()
        {
            Config c = Config.Load();
            c.Hostname = Util.Fqdn(txtHost.Text);
            c.Username = txtUser.Text.Trim();
            c.Password = txtPass.Text;
            c.Mode = SelectedMode;
            c.SendIPv6 = chkIPv6.Checked;
            c.CertEnabled = chkCert.Checked;
            c.CertStore = chkCert.Checked && chkStore.Checked;
            return c;
        }

        /// <summary>
        /// The hostname is reduced back to its label before checking. Missing host, user or
        /// password gives one warning, and a label that fails the pattern or exceeds 63 characters
        /// gives another. The user name arrives already trimmed from ReadForm, but the password is
        /// checked untrimmed.
        /// </summary>
        private bool CheckInput(Config c)
        {
            string host = Util.Label(c.Hostname);
            if (host.Length == 0 || c.Username.Length == 0 || c.Password.Length == 0)
            {
                MessageBox.Show(this, "Bitte Domainname, Benutzername und Passwort ausfüllen – oder ein neues Konto erstellen.",
                    "soltevan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            if (!ValidLabel.IsMatch(host) || host.Length > 63)
            {
                MessageBox.Show(this, "Der Domainname darf nur a–z, 0–9 und Bindestriche enthalten.",
                    "soltevan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The cached server result is dropped so the panel never shows it under the new mode's
        /// captions. A fresh query follows only for non-pc modes with complete input.
        /// </summary>
        private void OnModeChanged()
        {
            if (loading) return;
            serverStatus = null;
            serverError = null;
            UpdateModeUi();
            RefreshStatus();
            Config c = ReadForm();
            if (c.Mode != "pc" && c.IsComplete) LoadServerStatus(false);
        }

        /// <summary>
        /// The IPv6 and certificate options apply only in pc mode, and the store option also needs
        /// certificates enabled. Invalidate makes the form redraw so the changed frame caption
        /// appears.
        /// </summary>
        private void UpdateModeUi()
        {
            if (loading) return;
            string mode = SelectedMode;
            bool pc = (mode == "pc");
            chkIPv6.Enabled = pc;
            chkCert.Enabled = pc;
            chkStore.Enabled = pc && chkCert.Checked;
            if (pc) btnAction.Text = "Speichern und Dienst starten";
            else if (mode == "router") btnAction.Text = "Router-Einstellungen anzeigen";
            else btnAction.Text = "Home Assistant einrichten …";
            statusFrame.Caption = pc ? "Status" : "Stand beim Server";
            string[] leftCaptions = pc
                ? new[] { "Dienst auf diesem PC:", "Öffentliche IP:", "Letzte Meldung:", "Ergebnis:" }
                : new[] { "Eingetragene IP:", "Letzte Änderung:", "Letzter Kontakt:", "Dienst auf diesem PC:" };
            for (int i = 0; i < 4; i++) capLeft[i].Text = leftCaptions[i];
            lnkStatus.Text = pc ? "Zertifikatsordner öffnen" : "Stand beim Server aktualisieren";
            Invalidate();
        }

        /// <summary>
        /// Null or empty text shows as an en dash. The tooltip carries the full text, because the
        /// value labels cut long text with an ellipsis.
        /// </summary>
        private void SetValue(Label l, string text, Color color)
        {
            l.Text = string.IsNullOrEmpty(text) ? "–" : text;
            l.ForeColor = color;
            tip.SetToolTip(l, text ?? "");
        }

        /// <summary>
        /// Fills the status values for the selected mode. It is called by the timer and after every
        /// action.
        /// </summary>
        private void RefreshStatus()
        {
            Color hintColor = Theme.Navy;
            if (SelectedMode == "pc")
            {
                Dictionary<string, string> state = Util.ReadKv(Const.StatusFile);
                string svc = Installer.ServiceStateText();
                SetValue(valLeft[0], svc, svc == "läuft" ? Theme.Ok : hintColor);
                string ipv4 = Util.Get(state, "PublicIPv4");
                string ipv6 = Util.Get(state, "IPv6");
                SetValue(valLeft[1], ipv4.Length == 0 ? "" : (ipv6.Length == 0 ? ipv4 : ipv4 + "  /  " + ipv6), hintColor);
                SetValue(valLeft[2], Util.Display(Util.Get(state, "LastAttempt")), hintColor);
                string msg = Util.Get(state, "LastMessage");
                // With no message the cell uses the neutral color; otherwise it is green when
                // LastOk is "1" and red for any other value.
                SetValue(valLeft[3], msg, msg.Length == 0 ? hintColor : (Util.Get(state, "LastOk") == "1" ? Theme.Ok : Theme.Err));
                // Certificate text follows the saved setting, not the unsaved checkbox.
                Config c = Config.Load();
                string cmsg = Util.Get(state, "CertMessage");
                if (!c.CertEnabled) SetValue(valCert, "wird nicht abgeholt", SystemColors.GrayText);
                else if (cmsg.Length == 0) SetValue(valCert, "wird beim nächsten Durchlauf geholt", hintColor);
                else SetValue(valCert, cmsg, Util.Get(state, "CertOk") == "1" ? Theme.Ok : Theme.Err);
                return;
            }
            bool installed = Installer.IsServiceInstalled();
            // In router and ha modes, the fourth row only reports whether the local service
            // exists.
            SetValue(valLeft[3], installed ? "eingerichtet – wird nicht benötigt" : "nicht eingerichtet (nicht nötig)", hintColor);
            if (serverError != null)
            {
                SetValue(valLeft[0], serverError, Theme.Err);
                SetValue(valLeft[1], "", hintColor);
                SetValue(valLeft[2], "", hintColor);
                SetValue(valCert, "", hintColor);
                return;
            }
            if (serverStatus == null)
            {
                SetValue(valLeft[0], "", hintColor);
                SetValue(valLeft[1], "", hintColor);
                SetValue(valLeft[2], "", hintColor);
                SetValue(valCert, "", hintColor);
                return;
            }
            ServerStatus st = serverStatus;
            string ipText = st.IPv4;
            // Either server address may be empty; an empty v4 with v6 "2001:db8::1" shows just
            // "2001:db8::1".
            if (st.IPv6.Length > 0) ipText = (ipText.Length > 0 ? ipText + "  /  " : "") + st.IPv6;
            // Pending takes precedence over Enabled; a disabled account shows its notice in red
            // instead of the addresses.
            if (st.Pending) SetValue(valLeft[0], "wartet auf Freischaltung (Link in der E-Mail)", Theme.Err);
            else SetValue(valLeft[0], st.Enabled ? ipText : "Zugang ist deaktiviert", st.Enabled ? hintColor : Theme.Err);
            SetValue(valLeft[1], Util.Display(st.LastUpdate), hintColor);
            SetValue(valLeft[2], Util.Display(st.LastSeen), hintColor);
            if (st.CertValidUntil.Length > 0) SetValue(valCert, "Gültig bis " + Util.DisplayDate(st.CertValidUntil), Theme.Ok);
            else SetValue(valCert, "noch nicht ausgestellt", hintColor);
        }

        /// <summary>
        /// Returns quietly for incomplete input. Otherwise it queries the server in the background,
        /// and the completion delegate stores either the result or the error message in the shared
        /// fields, then redraws. showErrors decides whether a failure also pops up a message.
        /// </summary>
        private void LoadServerStatus(bool showErrors)
        {
            Config c = ReadForm();
            if (!c.IsComplete) return;
            ServerStatus result = null;
            RunBackground(delegate { result = Api.Status(c); }, delegate(Exception ex)
            {
                if (ex == null) { serverStatus = result; serverError = null; }
                else
                {
                    serverStatus = null;
                    serverError = ex.Message;
                    if (showErrors) Error(ex.Message);
                }
                RefreshStatus();
            });
        }

        /// <summary>
        /// Only these five buttons are toggled. Settings, Log and Close stay usable during
        /// background work.
        /// </summary>
        private void SetBusy(bool b)
        {
            busy = b;
            Button[] buttons = { btnAction, btnNow, btnRemove, btnRegister, btnPassword };
            foreach (Button x in buttons) x.Enabled = !b;
        }

        private void OnAction(object sender, EventArgs e)
        {
            if (busy) return;
            Config c = ReadForm();
            if (!CheckInput(c)) return;
            if (c.Mode == "pc") SavePc(c);
            else VerifyAndContinue(c);
        }

        /// <summary>
        /// The account is tested with Engine.Cycle before anything is stored. On an authentication
        /// problem nothing is saved. On any other failure the user may still choose to save. A
        /// pending account counts as acceptable. Saving and installing the service run as a second
        /// background step.
        /// </summary>
        private void SavePc(Config c)
        {
            SetBusy(true);
            SetValue(valLeft[3], "Verbinde mit dem Server …", Theme.Navy);
            UpdateResult res = null;
            RunBackground(delegate { res = Engine.Cycle(c, true); }, delegate(Exception ex)
            {
                if (ex != null)
                {
                    // A thrown exception becomes a failed result carrying its message, so it goes
                    // through the same handling below as a reported failure.
                    res = new UpdateResult();
                    res.Message = ex.Message;
                }
                if (!res.Success && !res.Pending)
                {
                    if (res.AuthProblem)
                    {
                        SetBusy(false);
                        RefreshStatus();
                        Error(res.Message + "\n\nBitte die Eingaben prüfen. Es wurde nichts gespeichert.");
                        return;
                    }
                    if (!Ask("Der Server konnte nicht erreicht werden:\n\n" + res.Message +
                        "\n\nTrotzdem speichern? Der Dienst versucht es dann regelmäßig erneut."))
                    {
                        SetBusy(false);
                        RefreshStatus();
                        return;
                    }
                }
                RunBackground(delegate
                {
                    c.Save();
                    Installer.InstallOrUpdate();
                }, delegate(Exception ex2)
                {
                    SetBusy(false);
                    RefreshStatus();
                    if (ex2 != null)
                    {
                        Util.Log("FEHLER bei der Einrichtung: " + ex2.Message);
                        Error("Einrichtung fehlgeschlagen:\n\n" + ex2.Message);
                        return;
                    }
                    if (res.Pending)
                        Info("Eingerichtet. " + res.Message +
                            "\n\nDer Dienst versucht es alle 5 Minuten und meldet die Adresse, sobald das Konto freigeschaltet ist – auch nach einem Neustart. Dieses Fenster kann geschlossen werden.");
                    else Info((res.Success ? res.Message + "\n\n" : "") +
                        "Eingerichtet. Der Dienst hält die Adresse ab jetzt automatisch aktuell – auch nach einem Neustart. Dieses Fenster kann geschlossen werden.");
                });
            });
        }

        /// <summary>
        /// Used for router and ha. The account is verified with Api.Status before the config is
        /// saved. A pending account blocks ha, but in router mode it only produces a notice before
        /// continuing. After saving, the user is offered removal of the local service, then the
        /// matching setup dialog opens, and finally the server status is reloaded.
        /// </summary>
        private void VerifyAndContinue(Config c)
        {
            SetBusy(true);
            ServerStatus st = null;
            RunBackground(delegate { st = Api.Status(c); }, delegate(Exception ex)
            {
                SetBusy(false);
                if (ex != null)
                {
                    serverError = ex.Message;
                    RefreshStatus();
                    Error(ex.Message + "\n\nBitte die Eingaben prüfen.");
                    return;
                }
                serverStatus = st;
                serverError = null;
                if (st.Pending && c.Mode != "router")
                {
                    RefreshStatus();
                    Error("Konto noch nicht freigeschaltet – bitte den Link in der Bestätigungs-E-Mail öffnen.\n\nDanach hier erneut auf „" + btnAction.Text + "“ klicken.");
                    return;
                }
                // If saving fails, the service offer and the setup dialogs are skipped.
                try { c.Save(); } catch (Exception e) { Error("Speichern fehlgeschlagen: " + e.Message); return; }
                RefreshStatus();
                OfferServiceRemoval();
                if (st.Pending)
                    Info("Konto noch nicht freigeschaltet – bitte den Link in der Bestätigungs-E-Mail öffnen.\n\nDen Router kannst du schon jetzt einrichten – er meldet die Adresse erfolgreich, sobald das Konto freigeschaltet ist.");
                if (c.Mode == "router")
                {
                    using (SetupInfoForm f = new SetupInfoForm(c, 3)) f.ShowDialog(this);
                }
                else
                {
                    using (HaSetupForm f = new HaSetupForm(c)) f.ShowDialog(this);
                }
                LoadServerStatus(false);
            });
        }

        private void OfferServiceRemoval()
        {
            // Does nothing when no service is installed, and removes it only after the user
            // confirms.
            if (!Installer.IsServiceInstalled()) return;
            if (!Ask("Auf diesem PC ist noch der soltevan-Dienst eingerichtet. In dieser Betriebsart wird er nicht benötigt.\n\nDienst jetzt entfernen? (Zugangsdaten bleiben gespeichert.)")) return;
            try { Installer.RemoveService(); } catch (Exception e) { Error(e.Message); }
            RefreshStatus();
        }

        private void OnRegister(object sender, EventArgs e)
        {
            if (!OpenWebPage(registerPage))
                Info("Bitte im Browser " + Const.RegisterUrl + " öffnen.");
            else Info("Die Registrierung ist im Browser geöffnet.\n\nNach dem Absenden zeigt die Seite Domainname und Benutzername – trag sie zusammen mit deinem Passwort links ein. Freigeschaltet wird das Konto über den Link in der E-Mail.");
        }

        /// <summary>
        /// Opens only addresses accepted by Util.IsOwnWebPage, passing the quoted absolute URI to
        /// explorer. Returns false on refusal or if the process cannot start.
        /// </summary>
        private static bool OpenWebPage(string url)
        {
            Uri uri;
            if (!Util.IsOwnWebPage(url, out uri)) return false;
            try
            {
                Process.Start("explorer.exe", "\"" + uri.AbsoluteUri + "\"");
                return true;
            }
            catch (Exception) { return false; }
        }

        private void CheckForNewVersion()
        {
            // Runs on a pool thread, and any failure to get the latest version is ignored. The UI
            // changes are posted with BeginInvoke, and an InvalidOperationException from that call
            // is ignored. If the download page fails Util.IsOwnWebPage, the link keeps the
            // registration address.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string page;
                string latest;
                try { latest = Api.LatestClient(out page); }
                catch (Exception) { return; }
                if (!Util.IsNewer(latest, "4.4.1")) return;
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        Uri uri;
                        if (Util.IsOwnWebPage(page, out uri)) updatePage = uri.AbsoluteUri;
                        lnkUpdate.Text = "Neue Version " + latest + " verfügbar – herunterladen";
                        lnkUpdate.Visible = true;
                        Util.Log("Neue Version des Clients verfügbar: " + latest);
                    });
                }
                catch (InvalidOperationException) { }
            });
        }

        private void OnChangePassword(object sender, EventArgs e)
        {
            Config c = ReadForm();
            if (Util.Label(c.Hostname).Length == 0 || c.Username.Length == 0)
            {
                Info("Bitte zuerst Domainname und Benutzername eintragen.");
                return;
            }
            // PasswordForm performs the change. After OK, the new password goes into the box. The
            // saved config is updated only if it is complete and has the same user name, ignoring
            // case. In pc mode an installed service is then restarted. A failure here is reported
            // inside the success message rather than aborting it.
            using (PasswordForm f = new PasswordForm(c.Hostname, c.Username, c.Password))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                txtPass.Text = f.NewPassword;
                string extra = "";
                Config stored = Config.Load();
                if (stored.IsComplete && string.Equals(stored.Username, c.Username, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        stored.Password = f.NewPassword;
                        stored.Save();
                        if (stored.Mode == "pc" && Installer.IsServiceInstalled()) Installer.RestartService();
                        extra = "\n\nDie gespeicherten Zugangsdaten dieses PCs wurden angepasst.";
                    }
                    catch (Exception ex) { extra = "\n\nACHTUNG: Die gespeicherten Zugangsdaten konnten nicht angepasst werden: " + ex.Message; }
                }
                Info("Das Passwort wurde geändert." + extra +
                    "\n\nRouter oder Home Assistant, die dieses Konto nutzen, brauchen jetzt ebenfalls das neue Passwort.");
            }
        }

        /// <summary>
        /// In pc mode the link opens the certificate folder. Otherwise it validates the input and
        /// reloads the server status, showing any error.
        /// </summary>
        private void OnStatusLink(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (SelectedMode == "pc")
            {
                if (Directory.Exists(Const.CertDir)) Process.Start("explorer.exe", "\"" + Const.CertDir + "\"");
                else Info("Es wurde noch kein Zertifikat abgeholt.");
                return;
            }
            Config c = ReadForm();
            if (!CheckInput(c)) return;
            LoadServerStatus(true);
        }

        /// <summary>
        /// In router and ha modes this does the same as the status link. In pc mode it uses the
        /// saved config, not the form, and requires the saved mode to be pc. A certificate run
        /// follows only after a successful update with certificates enabled.
        /// </summary>
        private void OnCheckNow(object sender, EventArgs e)
        {
            if (busy) return;
            if (SelectedMode != "pc")
            {
                Config c = ReadForm();
                if (!CheckInput(c)) return;
                LoadServerStatus(true);
                return;
            }
            Config saved = Config.Load();
            if (!saved.IsComplete || saved.Mode != "pc")
            {
                Info("Bitte zuerst „Speichern und Dienst starten“ klicken.");
                return;
            }
            SetBusy(true);
            SetValue(valLeft[3], "Prüfe …", Theme.Navy);
            RunBackground(delegate
            {
                UpdateResult r = Engine.Cycle(saved, true);
                if (r.Success && saved.CertEnabled) Engine.CertCycle(saved);
            }, delegate(Exception ex)
            {
                SetBusy(false);
                RefreshStatus();
                if (ex != null) Error(ex.Message);
            });
        }

        /// <summary>
        /// Without a service, it offers full removal only when a config file exists. With a
        /// service, Yes removes just the service, No removes everything, and Cancel does nothing.
        /// </summary>
        private void OnRemove(object sender, EventArgs e)
        {
            if (!Installer.IsServiceInstalled())
            {
                if (!File.Exists(Const.ConfigFile))
                {
                    Info("Auf diesem PC ist kein soltevan-Dienst eingerichtet.");
                    return;
                }
                if (!Ask("Auf diesem PC ist kein Dienst eingerichtet.\n\nGespeicherte Zugangsdaten und Zertifikate trotzdem von diesem PC löschen?")) return;
                FullUninstall();
                return;
            }
            DialogResult a = MessageBox.Show(this,
                "Ja: nur den Dienst entfernen (Zugangsdaten bleiben gespeichert).\n\n" +
                "Nein: soltevan komplett von diesem PC entfernen (Dienst, Zugangsdaten, Zertifikate).\n\n" +
                "Abbrechen: nichts ändern.",
                "soltevan", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (a == DialogResult.Yes)
            {
                try { Installer.RemoveService(); Info("Der Dienst wurde entfernt."); }
                catch (Exception ex) { Error(ex.Message); }
                RefreshStatus();
            }
            else if (a == DialogResult.No) FullUninstall();
        }

        private void FullUninstall()
        {
            // The window closes only when uninstalling succeeds; on failure it stays open with the
            // error shown.
            try { Installer.Uninstall(); Info("soltevan wurde von diesem PC entfernt."); Close(); }
            catch (Exception ex) { Error("Entfernen fehlgeschlagen: " + ex.Message); }
        }
    }
}

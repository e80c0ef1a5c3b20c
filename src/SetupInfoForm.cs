/*
 * Read-only dialog listing the settings other devices need, on five tabs: general, Windows client,
 * Home Assistant, and two kinds of router. Each Row shows a caption, a read-only text box and a
 * copy button. Secret rows are masked, and one checkbox unmasks them all. Empty config fields
 * appear as angle-bracket placeholders, and these also end up inside the built URLs and commands.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SolteVan {
    class SetupInfoForm : GradientForm {
        /// <summary>
        /// Computed once in the constructor; each page reads them when it is built.
        /// </summary>
        readonly string fq, label, user, pass, server, hostPort;
        readonly List<TextBox> secretBoxes = new List<TextBox>();

        public SetupInfoForm(Config c, int tabIndex) {
            fq = c.Hostname.Length > 0 ? c.Hostname : "<Domainname>";
            label = c.Hostname.Length > 0 ? Util.Label(c.Hostname) : "<Domainname>";
            user = c.Username.Length > 0 ? c.Username : "<Benutzername>";
            pass = c.Password.Length > 0 ? c.Password : "<Passwort>";
            // Trailing slashes are removed so that server + "/nic/update" gets exactly one slash.
            server = c.Server.TrimEnd('/');
            try { hostPort = new Uri(server).Authority; } catch (Exception) { hostPort = server; }

            HeaderTitle = "Konfiguration für andere Geräte"; HeaderSub = fq;
            Text = "soltevan – Konfiguration für andere Geräte";
            MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 470);
            SuspendLayout();

            TabControl tabs = new TabControl(); tabs.SetBounds(16, 70, 588, 340);
            tabs.TabPages.Add(GeneralPage());
            tabs.TabPages.Add(WindowsPage());
            tabs.TabPages.Add(HomeAssistantPage());
            tabs.TabPages.Add(FritzPage());
            tabs.TabPages.Add(OtherRouterPage());
            // Tab indexes follow the order added: 0 general, 1 Windows, 2 Home Assistant, 3 and 4
            // routers. An index out of range leaves the first tab selected.
            if (tabIndex >= 0 && tabIndex < tabs.TabPages.Count) tabs.SelectedIndex = tabIndex;
            Controls.Add(tabs);

            CheckBox show = AddCheck("Passwort anzeigen", 16, 426, 200);
            show.CheckedChanged += delegate {
                // Acts on every box registered by Row, including the install command that contains
                // the password.
                foreach (TextBox b in secretBoxes) b.UseSystemPasswordChar = !show.Checked;
            };
            Button bClose = AddButton("Schließen", 504, 422, 100, 30);
            bClose.DialogResult = DialogResult.OK;
            AcceptButton = bClose; CancelButton = bClose;
            ResumeLayout(false);
        }

        /// <summary>
        /// Rows start at y 12; an intro label takes 42 pixels more, and the caller continues from
        /// the y passed out.
        /// </summary>
        TabPage NewPage(string title, string intro, out int y) {
            TabPage p = new TabPage(title); p.UseVisualStyleBackColor = true;
            y = 12;
            if (intro != null) {
                Label l = new Label();
                l.Text = intro;
                l.SetBounds(10, y, 560, 36);
                p.Controls.Add(l);
                y += 42;
            }
            return p;
        }

        /// <summary>
        /// Each row takes 32 pixels. Copy always copies the real value, even while the box is
        /// masked.
        /// </summary>
        void Row(TabPage p, ref int y, string caption, string value, bool secret) {
            Label c = new Label(); c.Text = caption; c.ForeColor = Color.DimGray; c.SetBounds(10, y + 4, 132, 20);
            p.Controls.Add(c);
            TextBox b = new TextBox(); b.ReadOnly = true; b.BackColor = SystemColors.Window;
            b.Text = value; b.SetBounds(145, y, 330, 24);
            if (secret) { b.UseSystemPasswordChar = true; secretBoxes.Add(b); }
            p.Controls.Add(b);
            Button k = new Button(); k.Text = "Kopieren"; k.SetBounds(482, y - 1, 86, 26);
            k.Click += delegate {
                // A clipboard failure is ignored and the button keeps its label; after a success
                // it stays "Kopiert ✓".
                try { Clipboard.SetText(value); k.Text = "Kopiert ✓"; } catch (Exception) { }
            };
            p.Controls.Add(k);
            y += 32;
        }

        /// <summary>
        /// Notes take 38 pixels, two lines of grey text.
        /// </summary>
        void Note(TabPage p, ref int y, string text) {
            Label l = new Label();
            l.Text = text; l.ForeColor = Color.DimGray; l.SetBounds(10, y + 2, 560, 34);
            p.Controls.Add(l);
            y += 38;
        }

        TabPage GeneralPage() {
            int y;
            TabPage p = NewPage("Allgemein", "Diese Angaben gelten für alle Geräte, die den Namen aktualisieren.", out y);
            Row(p, ref y, "Hostname", fq, false);
            Row(p, ref y, "Benutzername", user, false);
            Row(p, ref y, "Passwort", pass, true);
            Row(p, ref y, "Server", hostPort, false);
            Row(p, ref y, "Protokoll", "dyndns2 (Standardprotokoll der Router), nur HTTPS", false);
            Row(p, ref y, "Update-URL", server + "/nic/update?hostname=" + fq, false);
            return p;
        }

        TabPage WindowsPage() {
            int y;
            TabPage p = NewPage("Windows-Client", "Auf einem weiteren PC im Programm soltevan eintragen:", out y);
            Row(p, ref y, "Domainname", label, false);
            Row(p, ref y, "Benutzername", user, false);
            Row(p, ref y, "Passwort", pass, true);
            Note(p, ref y, "Für die automatische Verteilung ohne Eingabe (als Administrator ausführen):");
            // Marked secret because it contains the password; the values are inserted without
            // quotes.
            Row(p, ref y, "Befehl", "soltevan.exe /install /hostname:" + fq + " /user:" + user + " /password:" + pass, true);
            return p;
        }

        TabPage HomeAssistantPage() {
            int y;
            TabPage p = NewPage("Home Assistant",
                "Am einfachsten im Hauptfenster „In Home Assistant“ wählen – die Integration " +
                "wird dann automatisch installiert. Manuell: Integration soltevan hinzufügen mit", out y);
            Row(p, ref y, "Domainname", label, false);
            Row(p, ref y, "Benutzername", user, false);
            Row(p, ref y, "Passwort", pass, true);
            Note(p, ref y, "Funktioniert nur, wenn Home Assistant an einem anderen Internetanschluss " +
                "läuft als der soltevan-Server.");
            return p;
        }

        TabPage FritzPage() {
            int y;
            TabPage p = NewPage("FRITZ!Box", "Internet → Freigaben → DynDNS → „DynDNS benutzen“ → Anbieter: Benutzerdefiniert", out y);
            // The angle-bracket placeholders here are literal text that the router fills in
            // itself.
            Row(p, ref y, "Update-URL", server + "/nic/update?hostname=<domain>&myip=<ipaddr>,<ip6addr>&user=<username>&password=<pass>", false);
            Row(p, ref y, "Domainname", fq, false);
            Row(p, ref y, "Benutzername", user, false);
            Row(p, ref y, "Kennwort", pass, true);
            Note(p, ref y, "Die Platzhalter in spitzen Klammern unverändert übernehmen – " +
                "die FRITZ!Box füllt sie selbst aus. Die Update-URL beginnt mit https:// (verschlüsselt).");
            return p;
        }

        TabPage OtherRouterPage() {
            int y;
            TabPage p = NewPage("Anderer Router", "Für Router mit frei wählbarem dyndns2-Server (OpenWrt, pfSense, OPNsense, Synology, ddclient, inadyn …):", out y);
            Row(p, ref y, "Anbieter/Protokoll", "Custom bzw. dyndns2", false);
            Row(p, ref y, "Server", hostPort + " (HTTPS/SSL einschalten)", false);
            // %h and %i are left as they are for the update client to replace.
            Row(p, ref y, "Pfad / URL", "/nic/update?hostname=%h&myip=%i", false);
            Row(p, ref y, "Hostname", fq, false);
            Row(p, ref y, "Benutzername", user, false);
            Row(p, ref y, "Passwort", pass, true);
            Note(p, ref y, "Nur mit eingeschaltetem HTTPS/SSL verwenden. Router mit fester Anbieterliste " +
                "(nur „DynDNS.org“, „No-IP“ …) können diesen Server nicht verwenden.");
            return p;
        }
    }
}

/*
 * Shows a dialog with a read-only, step-by-step guide for setting up the integration by hand,
 * filled in with the hostname and user name from the given Config. A copy button loads the install
 * script in the background through Api.HaInstallScript and puts it on the clipboard, reporting
 * load or clipboard failures through Error. The single close button serves as both accept and
 * cancel button.
 */
using System;
using System.Windows.Forms;

namespace SolteVan
{
    /// <summary>Home Assistant ohne dieses Programm: Schritt-Anleitung mit dem Skript</summary>
    internal class HaFirstStepsForm : GradientForm
    {
        public HaFirstStepsForm(Config c)
        {
            HeaderTitle = "Einrichtung von Hand";
            HeaderSub = "Home Assistant";
            Text = "soltevan – Home Assistant von Hand einrichten";
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(600, 520);
            // Layout stays suspended while the controls are added; ResumeLayout(false) at the end
            // resumes it without forcing an immediate layout pass.
            SuspendLayout();

            Label intro = AddLabel("Ohne dieses Programm: Home Assistant lädt die Integration mit einem " +
                "Skript selbst – per HTTPS von ddns-service.example. Alle Schritte erledigst du in der Oberfläche von Home Assistant:",
                20, 66, 560, 50);
            intro.ForeColor = Theme.Soft;

            TextBox steps = new TextBox();
            steps.Multiline = true;
            steps.ReadOnly = true;
            steps.ScrollBars = ScrollBars.Vertical;
            steps.BackColor = System.Drawing.Color.White;
            // The box spans y 122 to 422, between the intro label (66 + 50 = 116) and the URL
            // label at 432.
            steps.SetBounds(20, 122, 560, 300);
            // Lines are joined with \r\n because a multiline TextBox only breaks lines on CRLF.
            // The hostname appears twice, once through Util.Label and once raw in the confirmation
            // URL. The password is never inserted, only a placeholder.
            steps.Text =
                "1. Einstellungen › Geräte & Dienste › Integration hinzufügen › „Downloader“.\r\n" +
                "   Als Download-Ordner  /config  eintragen.\r\n" +
                "\r\n" +
                "2. Einstellungen › Automationen & Szenen › Skripte › Skript erstellen › Neues Skript.\r\n" +
                "   Oben rechts ⋮ › „In YAML bearbeiten“, den Inhalt durch das Skript ersetzen\r\n" +
                "   (Schaltfläche „Skript kopieren“ unten), speichern und das Skript einmal ausführen.\r\n" +
                "\r\n" +
                "3. Home Assistant neu starten (Einstellungen › System › Neu starten).\r\n" +
                "\r\n" +
                "4. Einstellungen › Geräte & Dienste › Integration hinzufügen › „soltevan“:\r\n" +
                "   Domainname: " + Util.Label(c.Hostname) + "   Benutzername: " + c.Username + "   Passwort: (dein Passwort)\r\n" +
                "   Danach bei soltevan › Konfigurieren „Zertifikat automatisch abholen“ einschalten.\r\n" +
                "\r\n" +
                "5. Der Meldung von soltevan in Home Assistant folgen: Einstellungen › System › Netzwerk ›\r\n" +
                "   „HTTP-Server“ › SSL/TLS: Zertifikat /config/ssl/soltevan_fullchain.pem, Schlüssel\r\n" +
                "   /config/ssl/soltevan_privkey.pem. Den Port NICHT ändern. Speichern und innerhalb von\r\n" +
                "   5 Minuten unter https://" + c.Hostname + "[:Port] bestätigen.\r\n" +
                "\r\n" +
                "6. Skript und „Downloader“ wieder löschen.\r\n" +
                "\r\n" +
                "Danach ist Home Assistant per HTTPS erreichbar. Updates der Integration erscheinen unter\r\n" +
                "Einstellungen › System › Updates.";
            Controls.Add(steps);

            Label url = AddLabel("Das Skript steht auch unter " + c.Server.TrimEnd('/') + "/ha/install-script.yaml bereit.",
                20, 432, 560, 20);
            url.ForeColor = Theme.Muted;

            Button copy = AddButton("Skript kopieren", 20, 470, 150, 30);
            copy.Click += delegate {
                // yaml is shared by both delegates: the background delegate sets it, and the
                // completion delegate reads it only when no exception was passed in.
                string yaml = null;
                RunBackground(delegate { yaml = Api.HaInstallScript(); }, delegate(Exception ex) {
                    if (ex != null) { Error("Das Skript konnte nicht geladen werden:\n\n" + ex.Message); return; }
                    // Clipboard.SetText throws on a null or empty string or a busy clipboard; the
                    // catch shows that message. The button text stays "Kopiert ✓" afterwards.
                    try { Clipboard.SetText(yaml); copy.Text = "Kopiert ✓"; }
                    catch (Exception e) { Error(e.Message); }
                });
            };

            Button ok = AddButton("Schließen", 486, 470, 94, 30);
            ok.DialogResult = DialogResult.OK;
            AcceptButton = ok;
            // Using the same button as CancelButton lets Escape close the dialog too, with
            // DialogResult.OK.
            CancelButton = ok;
            ResumeLayout(false);
        }
    }
}

/*
 * Dialog for changing the account password. It checks the fields locally, then calls
 * Api.ChangePassword through RunBackground. Only on success does it set NewPassword and close with
 * DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolteVan {
    class PasswordForm : GradientForm {
        readonly TextBox txtOld, txtNew, txtNew2;
        readonly Button btnOk;
        readonly string user;
        /// <summary>
        /// Stays empty unless the change succeeded.
        /// </summary>
        public string NewPassword = "";

        public PasswordForm(string hostname, string username, string currentPassword) {
            user = username;
            HeaderTitle = "Passwort ändern";
            HeaderSub = hostname;
            Text = "soltevan – Passwort ändern";
            MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 330);
            SuspendLayout();

            AddLabel("Aktuelles Passwort", 20, 76);
            txtOld = AddText(20, 93, 380, true); txtOld.Text = currentPassword ?? "";

            AddLabel("Neues Passwort (mind. " + Config.MinPasswordLength + " Zeichen)", 20, 124);
            txtNew = AddText(20, 141, 380, true);
            AddLabel("Neues Passwort wiederholen", 20, 172);
            txtNew2 = AddText(20, 189, 380, true);

            AddLabel("Hinweis: Router oder Home Assistant, die dieses Konto nutzen, brauchen danach ebenfalls das neue Passwort.", 20, 226, 380, 36);

            btnOk = AddButton("Passwort ändern", 156, 280, 150, 30);
            // The button has no DialogResult, so the dialog stays open until Change sets one on
            // success.
            btnOk.Click += delegate { Change(); };
            Button bCancel = AddButton("Abbrechen", 312, 280, 88, 30);
            bCancel.DialogResult = DialogResult.Cancel;
            AcceptButton = btnOk; CancelButton = bCancel;

            ResumeLayout(false);
            // With a prefilled current password, focus jumps straight to the new one.
            Shown += delegate { (txtOld.Text.Length > 0 ? txtNew : txtOld).Focus(); };
        }

        void Change() {
            string oldPw = txtOld.Text, newPw = txtNew.Text;
            // Checks run in order: current password given, minimum length, both entries equal,
            // different from the old one. Each failure focuses the field concerned and stops.
            if (oldPw.Length == 0) { Error("Bitte das aktuelle Passwort eingeben."); txtOld.Focus(); return; }
            if (newPw.Length < Config.MinPasswordLength) {
                Error("Das neue Passwort muss mindestens " + Config.MinPasswordLength + " Zeichen lang sein.");
                txtNew.Focus(); return;
            }
            if (newPw != txtNew2.Text) { Error("Die beiden neuen Passwörter stimmen nicht überein."); txtNew2.Focus(); return; }
            if (newPw == oldPw) { Error("Das neue Passwort muss sich vom bisherigen unterscheiden."); txtNew.Focus(); return; }

            // Disabled while the request runs and enabled again when it finishes, whether it
            // failed or not, so it cannot be sent twice.
            btnOk.Enabled = false;
            RunBackground(delegate { Api.ChangePassword(user, oldPw, newPw); },
                delegate(Exception ex) {
                    btnOk.Enabled = true;
                    if (ex != null) {
                        ApiError ae = ex as ApiError;
                        // An ApiError with code "auth" means the current password was rejected;
                        // any other error shows its own message.
                        Error(ae != null && ae.Code == "auth" ? "Das aktuelle Passwort ist falsch." : ex.Message);
                    } else {
                        Util.Log("Passwort für " + user + " geändert.");
                        NewPassword = newPw;
                        DialogResult = DialogResult.OK;
                    }
                });
        }
    }
}

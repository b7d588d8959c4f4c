using System;
using System.Drawing;
using System.Windows.Forms;

namespace Fenreza {
    /// <summary>
    /// Asks for the settings password, or for a new one when the BMS is already in settings
    /// mode. passWord is -1 when no number was entered.
    /// </summary>
    public class PasswordDialog : Form {
        public int passWord = -1;
        private TextBox passWordBox = new TextBox();

        public PasswordDialog(bool isSetting) {
            Text = isSetting ? "New password" : "Password";
            Button okBtn = BuildDialog(this, isSetting ? "Enter a new password (0 to 65535):" : "Enter the password:", passWordBox);
            passWordBox.UseSystemPasswordChar = !isSetting;
            okBtn.Click += delegate {
                if (!int.TryParse(passWordBox.Text, out passWord)) passWord = -1;
            };
        }

        /// <summary>
        /// Lays out a prompt, an entry box and OK / Cancel buttons.
        /// </summary>
        internal static Button BuildDialog(Form dialog, string prompt, TextBox entryBox) {
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.MinimizeBox = false;
            dialog.MaximizeBox = false;
            dialog.ClientSize = new Size(300, 100);
            Label promptLbl = new Label();
            promptLbl.Text = prompt;
            promptLbl.SetBounds(10, 10, 280, 20);
            entryBox.Name = "entryBox";
            entryBox.SetBounds(10, 34, 280, 20);
            Button okBtn = DialogButton("OK", DialogResult.OK, 130);
            Button cancelBtn = DialogButton("Cancel", DialogResult.Cancel, 215);
            dialog.Controls.AddRange(new Control[] { promptLbl, entryBox, okBtn, cancelBtn });
            dialog.AcceptButton = okBtn;
            dialog.CancelButton = cancelBtn;
            return okBtn;
        }

        /// <summary>A button on the dialogs' bottom row that closes them with its result.</summary>
        internal static Button DialogButton(string text, DialogResult result, int left) {
            Button button = new Button();
            button.Text = text;
            button.DialogResult = result;
            button.SetBounds(left, 66, 75, 23);
            return button;
        }
    }

    /// <summary>
    /// Asks for the serial number of a BMS whose serial number is blank.
    /// </summary>
    public class SerialNumberDialog : Form {
        private TextBox serialNumberBox = new TextBox();

        public SerialNumberDialog() {
            Text = "Serial number";
            PasswordDialog.BuildDialog(this, "This BMS has no serial number. Enter it:", serialNumberBox);
        }

        public string SerialNumber {
            get { return serialNumberBox.Text.Trim(); }
        }
    }

    /// <summary>
    /// Shows the progress of a firmware upgrade and the BMS's one-character result ('Y' when it
    /// received every block intact). Closing it stops the upgrade.
    /// </summary>
    public class UpgradeDialog : Form {
        private ProgressBar progressBar = new ProgressBar();
        private Label resultLbl = new Label();

        public UpgradeDialog(LithiumateProGUI mainForm) {
            Text = "Upgrade BMS software";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(340, 100);
            progressBar.Name = "progressBar";
            progressBar.SetBounds(10, 10, 320, 23);
            resultLbl.Name = "resultLbl";
            resultLbl.Text = "Sending...";
            resultLbl.SetBounds(10, 40, 320, 20);
            Button closeBtn = PasswordDialog.DialogButton("Close", DialogResult.Cancel, 255);
            Controls.AddRange(new Control[] { progressBar, resultLbl, closeBtn });
            CancelButton = closeBtn;
            FormClosing += delegate { mainForm.StopUpgrade(); };
        }

        public void SetProgress(int percent) {
            progressBar.Value = Math.Max(0, Math.Min(100, percent));
            progressBar.Refresh();
        }

        public void SetResult(string result) {
            resultLbl.Text = result == "Y" ? "Done: the BMS received the new software."
                                           : "Failed: the BMS answered '" + result + "'.";
        }
    }
}

/*
 * Shows a modal administrator password dialog and checks the entry on a thread-pool task. The
 * check derives a PBKDF2-SHA256 key from the input and the fixed salt, then compares it in
 * constant time with the stored hash. The sign-in handler copies and clears the field and locks
 * input during the check. It then either sets DialogResult to OK, which closes the dialog, or
 * shows an error and unlocks the field after a delay.
 */
using System.Security.Cryptography;

namespace MmmStudio;

internal sealed class LoginForm : Form
{
    private static readonly byte[] Salt = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    /// <summary>
    /// This must be exactly 32 bytes, the derived length below, because FixedTimeEquals returns
    /// false for arrays of different lengths.
    /// </summary>
    private static readonly byte[] PasswordHash = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    public LoginForm()
    {
        Text = L.Text("Accesso amministratore");
        Icon = Ui.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = Ui.Canvas;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(18, 8, 18, 10) };
        foreach (var height in new[] { 39, 23, 31, 34, 45 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(Ui.Label("Accesso amministratore", false, 19f), 0, 0);
        layout.Controls.Add(Ui.Label("Password", muted: false, size: 10f), 0, 1);
        var password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 256, AccessibleName = L.Text("Password") };
        layout.Controls.Add(password, 0, 2);
        var message = Ui.Label("", true, 10f);
        layout.Controls.Add(message, 0, 3);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var signIn = Ui.Button("Accedi", width: 105, primary: true);
        var cancel = Ui.Button("Annulla", width: 95);
        signIn.Enabled = false;
        cancel.DialogResult = DialogResult.Cancel;
        actions.Controls.AddRange(new Control[] { signIn, cancel });
        layout.Controls.Add(actions, 0, 4);
        Controls.Add(layout);
        AcceptButton = signIn;
        CancelButton = cancel;
        Shown += (_, _) => password.Focus();
        // Sign-in stays off while the field is empty or disabled. Clear in the click handler
        // raises this event after the field is disabled, so the button stays off.
        password.TextChanged += (_, _) => signIn.Enabled = password.Enabled && password.TextLength > 0;
        signIn.Click += async (_, _) =>
        {
            var input = password.Text;
            signIn.Enabled = password.Enabled = false;
            password.Clear();
            var valid = await Task.Run(() =>
            {
                // This runs off the UI thread because 600,000 iterations take noticeable time.
                var candidate = Rfc2898DeriveBytes.Pbkdf2(input, Salt, 600_000, HashAlgorithmName.SHA256, 32);
                try
                {
                    return CryptographicOperations.FixedTimeEquals(candidate, PasswordHash);
                }
                finally
                {
                    // The derived key is wiped even if the comparison throws.
                    CryptographicOperations.ZeroMemory(candidate);
                }
            });
            // The dialog may have been closed and disposed while awaiting, so its controls must
            // not be touched.
            if (IsDisposed) return;
            if (valid) DialogResult = DialogResult.OK;
            else
            {
                message.Text = L.Text("Password errata. Riprova.");
                // The field stays locked for 900 ms. It comes back empty, so sign-in re-enables
                // only after new text is typed.
                await Task.Delay(900);
                if (IsDisposed) return;
                password.Enabled = true;
                password.Focus();
            }
        };
    }
}

/*
 * Shows the configured MP3 folder in a small dialog that stays out of the taskbar and opens
 * centred on its parent. It has a title, a label, the folder text and one close button. The folder
 * value is only displayed; nothing in this form reads it back.
 */
namespace MmmStudio;

internal sealed class AdminForm : Form
{
    public AdminForm(string mp3Folder)
    {
        Text = L.Text("Amministratore"); Icon = Ui.AppIcon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(700, 188); MinimumSize = new Size(600, 225);
        ShowInTaskbar = false; MinimizeBox = false; Font = new Font("Segoe UI", 10F);
        BackColor = Ui.Canvas; AutoScaleMode = AutoScaleMode.Dpi;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new(18, 12, 18, 12) };
        // A height of 0 becomes a 100% row, so the empty fourth row takes up all spare height and
        // keeps the button row at the bottom.
        foreach (int h in new[] { 39, 43, 26, 0, 44 })
            root.RowStyles.Add(h == 0 ? new(SizeType.Percent, 100) : new(SizeType.Absolute, h));
        root.Controls.Add(Ui.Label("Amministratore", false, 19), 0, 0);
        root.Controls.Add(Ui.Label("Cartella MP3", false, 10), 0, 1);
        var folder = MainForm.FolderText("Cartella MP3"); folder.Text = mp3Folder;
        root.Controls.Add(folder, 0, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var close = Ui.Button("Chiudi", 95); close.DialogResult = DialogResult.Cancel;
        actions.Controls.Add(close); root.Controls.Add(actions, 0, 4); Controls.Add(root);
        // The same button is both accept and cancel, so Enter and Escape both close the dialog
        // with DialogResult.Cancel.
        AcceptButton = close; CancelButton = close;
    }
}

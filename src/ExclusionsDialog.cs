/*
 * Shows a fixed-size dialog with a multi-line text box that is filled from the file at
 * ConnectionStore.ExclusionsPath when that file exists. Save writes the box back to that file and
 * closes the dialog with OK. Cancel closes it with Cancel and leaves the file as it was. Colours
 * come from Palette, and both buttons are FlatAction controls laid out side by side under the text
 * box.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Sites and addresses that bypass the tunnel, one a line. The core reads the list when it
/// connects.
/// </summary>
internal sealed class ExclusionsDialog : Form {
    private readonly TextBox entries = new TextBox();

    internal ExclusionsDialog() {
        Text = "Исключения";
        ClientSize = new Size(400, 440);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Palette.Background;
        ForeColor = Palette.Text;
        Font = new Font("Segoe UI", 10f);

        Label caption = new Label { Text = "Мимо VPN", Font = new Font("Segoe UI", 15f, FontStyle.Bold), ForeColor = Palette.Text };
        caption.SetBounds(24, 16, 352, 32);
        Label detail = new Label { Text = "Сайты и адреса, которые идут напрямую: одно имя, IP-адрес или подсеть в строке.", Font = new Font("Segoe UI", 9.5f), ForeColor = Palette.Muted };
        detail.SetBounds(24, 52, 352, 40);

        entries.Multiline = true;
        entries.ScrollBars = ScrollBars.Vertical;
        entries.AcceptsReturn = true;
        entries.BackColor = Palette.Card;
        entries.ForeColor = Palette.Text;
        entries.BorderStyle = BorderStyle.FixedSingle;
        entries.SetBounds(24, 100, 352, 220);
        // A missing file leaves the box empty; without the check File.ReadAllLines would throw
        // FileNotFoundException.
        if (File.Exists(ConnectionStore.ExclusionsPath)) entries.Lines = File.ReadAllLines(ConnectionStore.ExclusionsPath);

        Label note = new Label { Text = "Изменения вступят в силу при следующем подключении.", Font = new Font("Segoe UI", 8.5f), ForeColor = Palette.Muted };
        note.SetBounds(24, 328, 352, 22);

        FlatAction save = new FlatAction("Сохранить", true);
        save.SetBounds(24, 370, 170, 44);
        save.Click += delegate {
            File.WriteAllLines(ConnectionStore.ExclusionsPath, entries.Lines.Select(line => line.Trim()).Where(line => line.Length > 0));
            // Setting DialogResult closes a form shown with ShowDialog and tells the caller the
            // list was saved.
            DialogResult = DialogResult.OK;
        };
        FlatAction cancel = new FlatAction("Отмена", false);
        cancel.SetBounds(206, 370, 170, 44);
        // Button.OnClick copies this DialogResult to the form, closing it without touching the
        // file; CancelButton makes Escape do the same.
        cancel.DialogResult = DialogResult.Cancel;
        CancelButton = cancel;

        Controls.AddRange(new Control[] { caption, detail, entries, note, save, cancel });
    }
}

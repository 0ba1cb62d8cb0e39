/*
 * Covers the window's life outside a connection: which view shows at start, the single-instance
 * guard in Main, hiding to and restoring from the tray, and the exclusions dialog. The guard test
 * holds the named mutex itself and runs Main on a second STA thread, then finds and closes the
 * message box it expects. A modal dialog is worked from a WinForms timer armed before the click
 * that opens it, since that click returns only after the dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Jobs 1, 2, 11 and 12: start, one instance, tray and window, exclusions.</summary>
public sealed class WindowTests : ClientTest
{
    [Fact]
    public void StartShowsKeyViewWithoutKeyAndMainViewWithOne()
    {
        client = Ui.Open();
        Assert.True(Ui.Get<Panel>(client, "keyView").Visible);
        Assert.NotNull(Ui.Find<Label>(client, "Добавьте ключ подключения"));
        Assert.True(Ui.Get<NotifyIcon>(client, "tray").Visible);
        // The first window is quit before the key is saved, so the second one starts from the
        // saved key with no earlier window alive.
        Ui.Quit(client);

        Ui.SaveKey(8443);
        client = Ui.Show();
        Assert.True(Ui.Get<Panel>(client, "mainView").Visible);
        Assert.Equal("Не подключено", Ui.Title(client));
    }

    [Fact]
    public void SecondStartSaysAlreadyRunning()
    {
        MethodInfo main = typeof(BeldalorClient).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // Created with initiallyOwned true, the mutex is held by the test, so Main must find it
        // taken and refuse to open a window.
        using (new Mutex(true, @"Local\LIMVPNClientWindow"))
        {
            // Main runs on its own STA thread because its message box blocks that thread, and
            // WinForms needs STA there.
            Thread second = new Thread(delegate () { main.Invoke(null, new object[] { new string[0] }); });
            second.SetApartmentState(ApartmentState.STA);
            second.Start();
            Form message = null;
            Ui.Until(() => (message = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == "BELDALOR VPN" && !(form is BeldalorClient))) != null);
            Assert.Contains("MessageBox", message.GetType().Name);
            // Closed through Invoke because the form belongs to the second thread.
            message.Invoke((MethodInvoker)message.Close);
            // Main must return within ten seconds of the box closing, having opened no client
            // window.
            Assert.True(second.Join(10000));
            Assert.Empty(Application.OpenForms.OfType<BeldalorClient>());
        }
    }

    [Fact]
    public void CloseHidesToTrayWhichRestoresAndExits()
    {
        client = Ui.Open();
        // Closing from the window must only hide it to the tray: the form stays undisposed and
        // invisible.
        client.Close();
        Application.DoEvents();
        Assert.False(client.IsDisposed);
        Assert.False(client.Visible);
        Ui.TrayItem(client, "Открыть BELDALOR").PerformClick();
        Assert.True(client.Visible);

        client.Close();
        // The tray double-click is raised through NotifyIcon's non-public OnDoubleClick, since no
        // mouse event is available.
        Ui.Raise(Ui.Get<NotifyIcon>(client, "tray"), "OnDoubleClick", EventArgs.Empty);
        Assert.True(client.Visible);

        Ui.Quit(client);
        Assert.False(Ui.Get<NotifyIcon>(client, "tray").Visible);
    }

    [Fact]
    public void ExclusionsAreSavedAndShownAgain()
    {
        Ui.SaveKey(8443);
        client = Ui.Show();
        Button open = Ui.Find<Button>(client, "Исключения…");

        WhenDialogShows(dialog => {
            // A blank line and a padded entry check that Save trims lines and drops empty ones.
            dialog.Controls.OfType<TextBox>().Single().Text = "example.org\r\n\r\n  10.0.0.0/8 \r\n";
            Ui.Click(Ui.Find<Button>(dialog, "Сохранить"));
        });
        Ui.Click(open);
        // The click returns only after the dialog has closed, so the file is already written here.
        Assert.Equal(new[] { "example.org", "10.0.0.0/8" }, File.ReadAllLines(ConnectionStore.ExclusionsPath));

        string[] shown = null;
        WhenDialogShows(dialog => {
            TextBox entries = dialog.Controls.OfType<TextBox>().Single();
            // Lines are read before the edit, so they show what the dialog loaded from the file.
            shown = entries.Lines;
            entries.Text = "changed.example";
            // Button.OnClick copies Cancel's DialogResult to the dialog, closing it unsaved; the
            // file must still hold the first list.
            Ui.Click(Ui.Find<Button>(dialog, "Отмена"));
        });
        Ui.Click(open);
        Assert.Equal(new[] { "example.org", "10.0.0.0/8" }, shown);
        Assert.Equal(new[] { "example.org", "10.0.0.0/8" }, File.ReadAllLines(ConnectionStore.ExclusionsPath));
    }

    /// <summary>The dialog is modal, so it is worked from a timer inside its own message loop.</summary>
    private static void WhenDialogShows(Action<ExclusionsDialog> work)
    {
        // A WinForms timer ticks on the UI thread inside the dialog's modal loop.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate {
            ExclusionsDialog dialog = Application.OpenForms.OfType<ExclusionsDialog>().FirstOrDefault();
            // Ticks before the dialog exists or is visible do nothing, and the timer keeps
            // waiting.
            if (dialog == null || !dialog.Visible) return;
            // Disposed before work runs, so the work happens once even though it pumps messages
            // while closing the dialog.
            timer.Dispose();
            work(dialog);
        };
        timer.Start();
    }
}

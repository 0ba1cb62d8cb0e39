/*
 * Runs connection scenarios against a local TCP Server and the core executable beside the tests.
 * Each scenario saves a key whose tls port points at the Server, shows the window, presses power
 * and pumps messages until the state title reaches the expected text. The checks cover the channel
 * label, the uptime counter, the last event in the state file, and that disconnecting ends the
 * core process. They also cover the connect flag starting a connection on show, and the error
 * titles for an unreachable server, a profile with no channel, a missing core and an unreadable
 * profile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

/// <summary>Jobs 7 to 10: connect, its errors, disconnect and auto-connect, with the stand-in core.</summary>
public sealed class ConnectionTests : ClientTest
{
    private readonly Server server = new Server();

    public override void Dispose()
    {
        // The window is quit before the Server closes its sockets, so the closing link is not met
        // by a connection that is still running.
        base.Dispose();
        server.Dispose();
    }

    private void Connect()
    {
        Ui.SaveKey(server.Port);
        client = Ui.Show();
        Ui.Click(Ui.Get<Control>(client, "power"));
        // This is checked right after the click, with no message pumped, so the connecting title
        // must be set synchronously by the click.
        Assert.Equal("Подключаемся…", Ui.Title(client));
        Ui.Until(() => Ui.Title(client) == "Компьютер защищён");
    }

    [Fact]
    public void ConnectShowsChannelUptimeAndRecordsEvents()
    {
        Connect();
        // SaveKey offers only a tls channel, so the channel shown must be TLS.
        Assert.Equal("TLS · напрямую", Ui.Get<Label>(client, "channelValue").Text);
        Assert.Equal("Отключить", Ui.TrayItem(client, "Отключить").Text);
        Assert.EndsWith(" CONNECTED", File.ReadAllText(ConnectionStore.StatePath).TrimEnd());
        Label uptime = Ui.Get<Label>(client, "uptimeValue");
        // Waits for the first tick, then requires the counter to be within the first nine seconds,
        // so a counter that starts from a wrong time fails.
        Ui.Until(() => uptime.Text != "00:00:00");
        Assert.Matches("^00:00:0[1-9]$", uptime.Text);

        // Closing the accepted sockets ends the core's link; the window must then show the
        // lost-connection title.
        server.Dispose();
        Ui.Until(() => Ui.Title(client) == "Связь потеряна");
    }

    [Fact]
    public void DisconnectStopsTheCore()
    {
        Connect();
        Process core = Ui.Get<Process>(client, "engine");
        // The id is kept because the engine field is cleared on disconnect.
        int id = core.Id;
        Ui.TrayItem(client, "Отключить").PerformClick();
        Assert.Equal("Отключаемся…", Ui.Title(client));
        Ui.Until(() => Ui.Title(client) == "Не подключено");
        Assert.Null(Ui.Get<Process>(client, "engine"));
        // GetProcessById throws ArgumentException when no process has that id, which shows that
        // the core exited and was not only dropped from the field.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(id));
    }

    [Fact]
    public void ConnectOptionConnectsOnceShown()
    {
        Ui.SaveKey(server.Port);
        // Show(true) passes the connect flag to the constructor; no click is made.
        client = Ui.Show(true);
        Ui.Until(() => Ui.Title(client) == "Компьютер защищён");
    }

    [Fact]
    public void UnreachableServerAndRejectedProfileAreShown()
    {
        Ui.SaveKey(server.Port);
        // Only the port is taken from the live Server; the listener is then stopped, so every
        // channel attempt is refused.
        server.Dispose();
        client = Ui.Show();
        Ui.Click(Ui.Get<Control>(client, "power"));
        Ui.Until(() => Ui.Title(client) == "Сервер недоступен из этой сети" && Ui.Get<Process>(client, "engine") == null);

        // A profile with a server but no channel is written directly, protected as WriteProfile
        // does, bypassing import; the run must end with the rejected-key title.
        WriteProfile(Encoding.UTF8.GetBytes("server=127.0.0.1"));
        Ui.Click(Ui.Get<Control>(client, "power"));
        Ui.Until(() => Ui.Title(client) == "Ключ не подходит");
    }

    [Fact]
    public void MissingCoreOrUnreadableProfileFailsToStart()
    {
        Ui.SaveKey(server.Port);
        client = Ui.Show();
        // binaryPath is replaced by reflection with a file that does not exist.
        Ui.Set(client, "binaryPath", Path.Combine(Path.GetTempPath(), "no-such-core.exe"));
        Ui.Click(Ui.Get<Control>(client, "power"));
        Ui.Until(() => Ui.Title(client) == "Не удалось запустить VPN");

        Ui.Set(client, "binaryPath", Ui.Core);
        // These bytes are written without DPAPI protection, unlike WriteProfile, and the start is
        // expected to fail with no core process left.
        File.WriteAllBytes(ConnectionStore.ProfilePath, Encoding.UTF8.GetBytes("server=127.0.0.1;tls=1"));
        Ui.Click(Ui.Get<Control>(client, "power"));
        Ui.Until(() => Ui.Title(client) == "Не удалось запустить VPN");
        Assert.Null(Ui.Get<Process>(client, "engine"));
    }

    private static void WriteProfile(byte[] profile)
    {
        // Protects with DPAPI for the current user and no extra entropy, the form these tests
        // treat as a readable saved profile.
        File.WriteAllBytes(ConnectionStore.ProfilePath, ProtectedData.Protect(profile, null, DataProtectionScope.CurrentUser));
    }
}

/*
 * Isolates the client's files and drives its window without user input. The static constructor
 * runs once per test run and points HOME at a fresh temporary folder. Tests open the window with
 * Open or Show, reach private fields and protected On… methods through reflection, and wait with
 * Until. Until pumps the WinForms message loop on the calling thread, so timers and posted work
 * run while it waits. Server gives the core a loopback port to reach, and ClientTest quits any
 * window a test leaves open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the window as Main builds it, on the test's thread, with HOME in a temporary folder so
/// no real profile is touched.
/// </summary>
internal static class Ui
{
    internal static readonly string Core = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beldalor-client-core.exe");

    static Ui()
    {
        // A GUID in the name gives each run an empty folder of its own.
        string home = Path.Combine(Path.GetTempPath(), "beldalor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        // The window makes the folder at start; tests that save a key before opening it do too.
        ConnectionStore.EnsurePrivateDirectory();
    }

    /// <summary>A key in the stand-in core's format: LIMVPN1. and the base64url profile.</summary>
    internal static string KeyFor(string profile)
    {
        // Standard base64 is turned into the URL-safe form by stripping padding and mapping + to -
        // and / to _; for "ab", the bytes 61 62 encode as YWI=, giving LIMVPN1.YWI.
        return "LIMVPN1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(profile)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    internal static BeldalorClient Open(bool connect = false)
    {
        // File.Delete does nothing for a missing file, so this clears what an earlier test left
        // without any checks.
        foreach (string file in new[] { ConnectionStore.ProfilePath, ConnectionStore.StatePath, ConnectionStore.ExclusionsPath }) File.Delete(file);
        return Show(connect);
    }

    internal static BeldalorClient Show(bool connect = false)
    {
        BeldalorClient client = new BeldalorClient(connect);
        // With a WinForms context on this thread, continuations the client posts are delivered
        // through this thread's message loop and run during Until.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        client.Show();
        Application.DoEvents();
        return client;
    }

    internal static void SaveKey(int port)
    {
        // Wait rethrows a failed import, so a key the core rejects stops the test at once.
        Wait(ConnectionStore.ImportAsync(KeyFor("server=127.0.0.1;tls=" + port), Core));
    }

    internal static void Wait(Task task)
    {
        // Polls instead of blocking, so the message loop keeps running; GetResult then rethrows
        // the task's own exception rather than an AggregateException.
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>Pumps the window's messages until the condition holds.</summary>
    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // The condition is tested before the deadline, so one that already holds never fails;
            // after the default 30 seconds the test fails with "timed out".
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    internal static T Get<T>(object owner, string field)
    {
        // Only fields declared on the runtime type itself are found; an unknown name makes
        // GetField return null, and the call then throws NullReferenceException.
        return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    internal static void Set(object owner, string field, object value)
    {
        owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
    }

    internal static void Raise(object control, string method, EventArgs e)
    {
        // Walks up from the runtime type with DeclaredOnly, so OnClick is found on the first class
        // that declares it; Invoke still dispatches to the most derived override.
        for (Type type = control.GetType(); type != null; type = type.BaseType)
        {
            MethodInfo handler = type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (handler != null) { handler.Invoke(control, new object[] { e }); return; }
        }
        throw new MissingMethodException(control.GetType().Name, method);
    }

    /// <summary>
    /// Handlers run synchronously inside this call, without any mouse message.
    /// </summary>
    internal static void Click(Control control) { Raise(control, "OnClick", EventArgs.Empty); }

    internal static T Find<T>(Control root, string text) where T : Control
    {
        // Depth-first in Controls order, so when two controls share a text the earlier one wins;
        // null when none matches.
        foreach (Control child in root.Controls)
        {
            if (child is T && child.Text == text) return (T)child;
            T inner = Find<T>(child, text);
            if (inner != null) return inner;
        }
        return null;
    }

    internal static string Title(BeldalorClient client) { return Get<Label>(client, "stateTitle").Text; }

    internal static ToolStripItem TrayItem(BeldalorClient client, string text)
    {
        // First throws InvalidOperationException when no menu item has that text.
        return Get<NotifyIcon>(client, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(item => item.Text == text);
    }

    /// <summary>"Выход" from the tray: disconnects and closes the window.</summary>
    internal static void Quit(BeldalorClient client)
    {
        TrayItem(client, "Выход").PerformClick();
        // Waits for disposal rather than hiding, because closing the window only hides it to the
        // tray.
        Until(() => client.IsDisposed);
    }
}

/// <summary>A VPN server stand-in: a TCP listener on 127.0.0.1 that holds what it accepts.</summary>
internal sealed class Server : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    private readonly List<TcpClient> accepted = new List<TcpClient>();

    internal Server()
    {
        listener.Start();
        new Thread(delegate ()
        {
            // Accepted sockets are kept open and never read, so the core's link stays up until
            // Dispose; Stop ends the loop through the exception it causes.
            try { while (true) { TcpClient peer = listener.AcceptTcpClient(); lock (accepted) accepted.Add(peer); } }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    internal int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public void Dispose()
    {
        // Closing each accepted peer ends the core's read, which the window must show as a lost
        // link.
        listener.Stop();
        lock (accepted) foreach (TcpClient peer in accepted) peer.Close();
    }
}

/// <summary>Each test gets a fresh window and folder; the window leaves through "Выход".</summary>
public abstract class ClientTest : IDisposable
{
    /// <summary>
    /// Set by each test; Dispose quits it unless the test already has.
    /// </summary>
    internal BeldalorClient client;

    public virtual void Dispose()
    {
        // Quitting through the tray ends each window, its core and its tray icon before the next
        // test starts.
        if (client != null && !client.IsDisposed) Ui.Quit(client);
    }
}

// Stand-in for the VPN engine beldalor-client-core.exe, which cannot be had here. It checks keys
// (--import) and, at --run, reaches the server's channels over TCP and reports the events the
// client reads. It configures no network: no adapter, no routes, no DNS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal static class CoreStandIn {
    private static readonly string[] Channels = { "tls", "https", "quic" };
    private static readonly object Gate = new object();
    private static TcpClient link;
    private static bool stopped;

    private static int Main(string[] args) {
        if (Array.IndexOf(args, "--import") >= 0) return Import();
        if (Array.IndexOf(args, "--run") >= 0) return Run();
        Console.Error.WriteLine("usage: beldalor-client-core.exe --import | --run");
        return 2;
    }

    /// <summary>Key on standard input; prints the profile when the key is whole and its server resolves.</summary>
    private static int Import() {
        string key = (Console.In.ReadLine() ?? "").Trim();
        string profile = null;
        Dictionary<string, string> fields = null;
        if (key.StartsWith("LIMVPN1.", StringComparison.Ordinal)) {
            profile = DecodeBase64Url(key.Substring(8));
            fields = Parse(profile);
        }
        if (fields == null) { Console.Error.WriteLine("key is incomplete or damaged"); return 1; }
        try { Dns.GetHostAddresses(fields["server"]); }
        catch (Exception) { Console.Error.WriteLine("server not found: " + fields["server"]); return 1; }
        Console.Out.WriteLine(profile);
        return 0;
    }

    private static string DecodeBase64Url(string text) {
        string base64 = text.TrimEnd('=').Replace('-', '+').Replace('_', '/');
        base64 += new string('=', (4 - base64.Length % 4) % 4);
        try { return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(base64)); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// "server=HOST;tls=PORT;https=PORT;quic=PORT": a server and at least one channel, or null.
    /// </summary>
    private static Dictionary<string, string> Parse(string profile) {
        if (profile == null) return null;
        Dictionary<string, string> fields = new Dictionary<string, string>();
        foreach (string pair in profile.Split(';')) {
            int equals = pair.IndexOf('=');
            if (equals <= 0) return null;
            fields[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
        }
        string server;
        if (!fields.TryGetValue("server", out server) || server.Length == 0) return null;
        bool offered = false;
        foreach (string channel in Channels) {
            string value;
            int port;
            if (!fields.TryGetValue(channel, out value)) continue;
            if (!int.TryParse(value, out port) || port < 1 || port > 65535) return null;
            offered = true;
        }
        return offered ? fields : null;
    }

    private static void Say(string @event) {
        lock (Gate) { if (!stopped) { Console.Out.WriteLine(@event); Console.Out.Flush(); } }
    }

    /// <summary>Profile on standard input up to byte 10, then "stop" or the end of input ends the run.</summary>
    private static int Run() {
        Stream input = Console.OpenStandardInput();
        MemoryStream line = new MemoryStream();
        int next;
        while ((next = input.ReadByte()) != -1 && next != 10) line.WriteByte((byte)next);
        Dictionary<string, string> fields = Parse(Encoding.UTF8.GetString(line.ToArray()));
        if (fields == null) { Say("ERROR_CONFIG"); return 1; }
        string exclusions = ExclusionsPath();
        if (File.Exists(exclusions)) {
            foreach (string entry in File.ReadAllLines(exclusions)) {
                if (entry.Trim().Length > 0) Console.Error.WriteLine("outside the tunnel: " + entry.Trim());
            }
        }
        Thread watcher = new Thread(delegate() {
            StreamReader reader = new StreamReader(input);
            string command;
            while ((command = reader.ReadLine()) != null && command.Trim() != "stop") { }
            lock (Gate) { stopped = true; if (link != null) link.Close(); }
            Environment.Exit(0);
        }) { IsBackground = true };
        watcher.Start();

        Say("CONNECTING");
        while (true) {
            TcpClient opened = null;
            string channel = null;
            for (int round = 1; round <= 3 && opened == null; round++) {
                if (round > 1) { Thread.Sleep(1000); Say("RETRY_" + round); }
                foreach (string offered in Channels) {
                    if (!fields.ContainsKey(offered)) continue;
                    Say("ATTEMPT_" + offered.ToUpperInvariant());
                    opened = Open(fields["server"], int.Parse(fields[offered]));
                    if (opened != null) { channel = offered; break; }
                }
            }
            if (opened == null) { Say("ERROR_NETWORK"); return 1; }
            lock (Gate) link = opened;
            Say("TRANSPORT_" + channel.ToUpperInvariant());
            Say("CONFIGURING");
            Say("CONNECTED");
            // Held until the server closes the connection.
            try { byte[] buffer = new byte[4096]; while (opened.GetStream().Read(buffer, 0, buffer.Length) > 0) { } }
            catch (Exception) { }
            opened.Close();
            Say("RECONNECTING");
        }
    }

    private static TcpClient Open(string server, int port) {
        TcpClient client = new TcpClient();
        try {
            if (client.ConnectAsync(server, port).Wait(4000)) return client;
        }
        catch (Exception) { }
        client.Close();
        return null;
    }

    /// <summary>The client's exclusions file, in its per-user folder.</summary>
    private static string ExclusionsPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELDALOR", "exclusions.txt");
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

/// <summary>
/// The per-user folder of the client: the encrypted profile, the core's last event and the list
/// of exclusions.
/// </summary>
internal static class ConnectionStore {
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELDALOR");
    internal static readonly string ProfilePath = Path.Combine(Folder, "profile.bin");
    internal static readonly string StatePath = Path.Combine(Folder, "state.txt");
    internal static readonly string ExclusionsPath = Path.Combine(Folder, "exclusions.txt");

    internal static void EnsurePrivateDirectory() {
        Directory.CreateDirectory(Folder);
    }

    /// <summary>
    /// The core checks the key and prints its profile. Only a checked profile is encrypted and
    /// saved; every failure throws and leaves the previous file in place.
    /// </summary>
    internal static async Task ImportAsync(string code, string binaryPath) {
        string key = code.Trim();
        if (key.Length == 0) throw new InvalidDataException("empty key");
        string profile = await Task.Run(delegate { return CheckWithCore(key, binaryPath); });
        byte[] sealedProfile = ProtectedData.Protect(Encoding.UTF8.GetBytes(profile), null, DataProtectionScope.CurrentUser);
        // The new file is written beside the old one and takes its place only once complete.
        string temporary = ProfilePath + ".new";
        File.WriteAllBytes(temporary, sealedProfile);
        if (File.Exists(ProfilePath)) File.Replace(temporary, ProfilePath, null);
        else File.Move(temporary, ProfilePath);
    }

    private static string CheckWithCore(string key, string binaryPath) {
        using (Process core = new Process()) {
            core.StartInfo = new ProcessStartInfo(binaryPath, "--import") {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            core.Start();
            byte[] line = Encoding.ASCII.GetBytes(key + "\n");
            core.StandardInput.BaseStream.Write(line, 0, line.Length);
            core.StandardInput.Close();
            string profile = core.StandardOutput.ReadToEnd().TrimEnd('\r', '\n');
            core.WaitForExit();
            if (core.ExitCode != 0 || profile.Length == 0) throw new InvalidDataException("key rejected by the core");
            return profile;
        }
    }

    /// <summary>Keeps the core's last event with its UTC time.</summary>
    internal static void RecordState(string @event) {
        File.WriteAllText(StatePath, DateTime.UtcNow.ToString("o") + " " + @event + Environment.NewLine);
    }
}

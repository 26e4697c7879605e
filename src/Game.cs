using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValkyrieRevival;

/// <summary>
/// Signs in, writes the patched copy of the game's executable and starts it next to the bridge
/// helper. patch.json names the files and the edits.
/// </summary>
internal static class Game {
    private static readonly JsonElement Spec = JsonDocument.Parse(Program.Resource("patch.json")).RootElement.Clone();
    private static string Executable => Spec.GetProperty("executable").GetString()!;
    private static string Derived => Spec.GetProperty("derived").GetString()!;
    public static async Task<(int Pilot, string Session)> Authenticate(string username, string password) {
        using HttpClient http = new();
        using HttpResponseMessage response = await http.PostAsJsonAsync(Program.Account + "/login", new { username, password });
        // Not UnauthorizedAccessException: PlayGame reports that one as a folder-permission problem.
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new IOException("Sign-in failed. Check your username and password.");
        response.EnsureSuccessStatusCode();
        var root = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync()).RootElement;
        return (root.GetProperty("pilot_id").GetInt32(), root.GetProperty("session").GetString()!);
    }
    /// <summary>
    /// Searches below the folder too, so the player may pick the installation's root.
    /// </summary>
    public static string Find(string folder) =>
        Directory.EnumerateFiles(folder, Executable, new EnumerationOptions { RecurseSubdirectories = true }).FirstOrDefault()
        ?? throw new FileNotFoundException($"{Executable} not found. Select the game's installation folder.");
    private static byte[] Apply(byte[] data, string edits) {
        byte[] copy = (byte[])data.Clone();
        foreach (var edit in Spec.GetProperty(edits).EnumerateArray())
            Convert.FromHexString(edit.GetProperty("bytes").GetString()!).CopyTo(copy, edit.GetProperty("offset").GetInt32());
        return copy;
    }
    public static byte[] Patch(byte[] original) {
        // The offsets only fit the one build that patch.json names.
        if (Program.Hash(original) != Spec.GetProperty("target_sha256").GetString()) throw new InvalidDataException("Unsupported game version. Update or repair the game and try again.");
        return Apply(original, "patches");
    }
    /// <summary>
    /// Points the client at the bridge, http://127.0.0.1:10080/.
    /// </summary>
    public static byte[] RemotePatch(byte[] patched) => Apply(patched, "remote");
    public static string Prepare(string folder) {
        string original = Find(folder);
        byte[] result = RemotePatch(Patch(File.ReadAllBytes(original)));
        string derived = Path.Combine(Path.GetDirectoryName(original)!, Derived);
        // An existing copy is reused only when it is exactly what would be written; anything else
        // is the player's and stays.
        if (File.Exists(derived)) {
            if (Program.FileHash(derived) == Program.Hash(result)) return derived;
            throw new IOException($"An unknown {Derived} is in the game folder. Move it away and try again.");
        }
        // Written to a side file first, so a failed write never leaves a partial executable.
        string pending = derived + ".pending";
        File.WriteAllBytes(pending, result);
        File.Move(pending, derived);
        return derived;
    }
    public static string Arguments(string mode) => mode == "steamvr" ? "-vr -hmd=SteamVR" : "-nohmd";
    public static Process Launch(string username, string password, string folder, string mode) {
        var (pilot, session) = Authenticate(username, password).GetAwaiter().GetResult();
        string derived = Prepare(folder);
        var start = Program.Self("--game-host");
        start.RedirectStandardInput = start.RedirectStandardOutput = true;
        // Disposing the helper's Process closes its stdin, which ends the helper if the game
        // never starts.
        using Process host = Process.Start(start)!;
        // The session goes over stdin, never on a command line.
        host.StandardInput.WriteLine(JsonSerializer.Serialize(new { pilot, session }));
        host.StandardInput.Flush();
        if (host.StandardOutput.ReadLine() is not { } ready || !ready.StartsWith("READY:")) {
            host.Kill();
            throw new IOException("The game bridge did not start.");
        }
        Process game = Process.Start(new ProcessStartInfo(derived, Arguments(mode)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(derived)! })!;
        // The helper keeps the bridge up until this process exits.
        host.StandardInput.WriteLine(game.Id);
        host.StandardInput.Close();
        return game;
    }
    public static bool Running() {
        Process[] found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Derived));
        foreach (var process in found) process.Dispose();
        return found.Length > 0;
    }
}

/*
 * Entry point and shared helpers: a state folder under local application data, release settings
 * read from an embedded release.json, resource loading, SHA-256 hex hashing, and start info for
 * re-running this executable. Main picks a mode from the first argument. Helper, update, test and
 * check modes run without the normal window or with a throwaway one and return 0. No argument
 * opens the single-instance window, and any other argument fails. Every caught exception ends in
 * exit code 1, shown in a message box when there are no arguments and written to
 * launcher-error.txt otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValkyrieRevival;

internal static class Program
{
    public static readonly string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValkyrieRevival");
    /// <summary>
    /// Parsed when the type initializes. Clone gives an element that no longer depends on the
    /// parsed document.
    /// </summary>
    public static readonly JsonElement Release = JsonDocument.Parse(Resource("release.json")).RootElement.Clone();
    public const string Version = "0.2.1";
    /// <summary>
    /// Both Account and Api throw if the key is missing from release.json.
    /// </summary>
    public static string Account => Release.GetProperty("account_url").GetString()!;
    public static string Api => Release.GetProperty("game_api_url").GetString()!;
    public static byte[] Resource(string name)
    {
        // A missing resource name throws here instead of returning an empty array.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidDataException("Missing launcher asset: " + name);
        using var copy = new MemoryStream(); stream.CopyTo(copy); return copy.ToArray();
    }
    /// <summary>
    /// Returns the lowercase hex form of a SHA-256 hash, always 64 characters. FileHash streams the
    /// file instead of loading it whole.
    /// </summary>
    public static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    public static string FileHash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(stream)); }
    public static ProcessStartInfo Self(params string[] args)
    {
        // Re-runs the current executable. ArgumentList passes each item as a separate argument, so
        // arguments with spaces stay whole.
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var item in args) start.ArgumentList.Add(item);
        return start;
    }
    public static void WaitProcess(int pid, int milliseconds)
    {
        Process? process;
        // GetProcessById throws ArgumentException when no such process exists, which is treated as
        // already exited. A process still running after the timeout throws IOException instead.
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; }
        using (process) if (!process.WaitForExit(milliseconds)) throw new IOException("The previous process is still running.");
    }
    [STAThread]
    public static int Main(string[] args)
    {
        // Created before dispatch because the settings file and the error file below both live in
        // this folder.
        Directory.CreateDirectory(State);
        try
        {
            // Each helper mode blocks on its async task and returns 0 once it completes. Failures
            // fall to the catch at the end.
            if (args.Length > 0 && args[0] == "--bridge") { Bridge.RunHelper(false, false).GetAwaiter().GetResult(); return 0; }
            if (args.Length > 0 && args[0] == "--game-host") { Bridge.RunHelper(false, true).GetAwaiter().GetResult(); return 0; }
            if (args.Length > 0 && args[0] == "--bridge-smoke") { Bridge.RunHelper(true, false).GetAwaiter().GetResult(); return 0; }
            // Takes its path argument from args[1].
            if (args.Length > 0 && args[0] == "--apply-update") { Updater.Apply(args[1]); return 0; }
            if (args.Length > 0 && args[0] == "--self-test")
            {
                // Builds the window with services off, so no settings, credentials or network are
                // touched. It then checks that patch.json parses and has target_sha256 before
                // writing a success report to args[1].
                var window = new MainWindow(false);
                window.Show(); window.UpdateLayout(); window.Close();
                _ = JsonDocument.Parse(Resource("patch.json")).RootElement.GetProperty("target_sha256");
                File.WriteAllText(args[1], JsonSerializer.Serialize(new { ok = true, version = Version, release = Account, assets = "ok", launcher = "dotnet" }));
                return 0;
            }
            if (args.Length > 0 && args[0] == "--render")
            {
                var window = new MainWindow(false); window.Show(); window.UpdateLayout();
                var element = (FrameworkElement)window.Content;
                // The size comes from the laid-out content after UpdateLayout. At 96 DPI, one
                // pixel equals one device-independent unit.
                var bitmap = new RenderTargetBitmap((int)element.ActualWidth, (int)element.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(element); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(args[1])) encoder.Save(stream);
                window.Close();
                return 0;
            }
            if (args.Length > 0 && args[0] == "--verify") { Verification.Run(args.Skip(1).ToArray()).GetAwaiter().GetResult(); return 0; }
            if (args.Length > 0 && args[0] == "--connection-test") { Verification.Connection(args[1]).GetAwaiter().GetResult(); return 0; }
            if (args.Length > 0 && args[0] == "--launch-check")
            {
                var check = new MainWindow(false); check.Show(); check.UpdateLayout();
                // Needs a stored login. Launches desktop mode with the folder in args[1] and
                // writes the pid to args[2]. After 15 seconds it rewrites that file, adding
                // whether the process is still running.
                var saved = Credentials.Load() ?? throw new IOException("Remembered login required.");
                var started = Task.Run(() => Game.Launch(saved.Username, saved.Password, args[1], "desktop")).GetAwaiter().GetResult();
                File.WriteAllText(args[2], JsonSerializer.Serialize(new { pid = started.Id }));
                Thread.Sleep(15000);
                File.WriteAllText(args[2], JsonSerializer.Serialize(new { pid = started.Id, running = !started.HasExited }));
                check.Close(); return 0;
            }
            // Unknown options fail here instead of opening the window.
            if (args.Length > 0) throw new ArgumentException("Unknown launcher option.");
            // A named mutex in the session-local namespace allows one interactive launcher per
            // session. The using declaration keeps the mutex owned until Run returns.
            using var mutex = new Mutex(true, @"Local\ValkyrieRevival.Launcher", out bool created);
            if (!created) { MessageBox.Show("The launcher is already open.", "Valkyrie Revival"); return 0; }
            return new System.Windows.Application().Run(new MainWindow());
        }
        catch (Exception ex)
        {
            // With arguments there is no user to see a dialog, so the exception type and message
            // are written to a file in State instead.
            if (args.Length == 0) MessageBox.Show(ex.Message, "Valkyrie Revival", MessageBoxButton.OK, MessageBoxImage.Error);
            else File.WriteAllText(Path.Combine(State, "launcher-error.txt"), ex.GetType().Name + ": " + ex.Message);
            return 1;
        }
    }
}

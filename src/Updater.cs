/*
 * Downloads, verifies and installs launcher updates. Check compares the published version text
 * with the running version. Stage fetches an Ed25519-signed manifest, checks it, downloads the
 * executable it names and stores all three files in a fresh folder. Start records the running
 * process and its hash there, then launches a copy of the launcher with --apply-update. That copy
 * runs Apply, which calls Install to verify everything again, wait for the old process to exit,
 * swap the executable with a backup, run a startup self-test and relaunch. Install takes its
 * waiting, probing and relaunching as callbacks, so tests can drive it without real processes.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ValkyrieRevival;

internal static class Updater {
    /// <summary>
    /// Upper bound for the size a manifest may declare: 150 &lt;&lt; 20 is 157,286,400 bytes (150
    /// MiB).
    /// </summary>
    private const int MaxExe = 150 << 20;
    /// <summary>
    /// Read from Program.Release on each use. The trailing slash is removed so "/version.txt" and
    /// the other paths can be appended directly.
    /// </summary>
    private static string Base => Program.Release.GetProperty("update_base_url").GetString()!.TrimEnd('/');
    /// <summary>
    /// Hex-encoded Ed25519 public key, which Verify decodes with Convert.FromHexString.
    /// </summary>
    private static string Key => Program.Release.GetProperty("update_public_key").GetString()!;
    public static Version ParseVersion(string value) {
        value = value.Trim().TrimStart('v');
        if (!Regex.IsMatch(value, @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z"))
            throw new InvalidDataException("No release published yet.");
        return Version.Parse(value);
    }
    /// <summary>
    /// The signature is checked over the raw manifest bytes before any JSON is parsed, so fields
    /// are only read from signed data. signature holds base64 text in ASCII, and surrounding
    /// whitespace is trimmed before decoding.
    /// </summary>
    public static ReleaseManifest Verify(byte[] data, byte[] signature, string key) {
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(Convert.FromHexString(key), 0));
        verifier.BlockUpdate(data, 0, data.Length);
        if (!verifier.VerifySignature(Convert.FromBase64String(Encoding.ASCII.GetString(signature).Trim())))
            throw new InvalidDataException("Release signature verification failed.");
        var root = JsonDocument.Parse(data).RootElement;
        // Sorting the property names and comparing them with the fixed list requires exactly these
        // four keys. An extra, missing or repeated key changes the sequence, so the manifest is
        // rejected.
        if (!root.EnumerateObject().Select(p => p.Name).Order().ToArray().SequenceEqual(["file", "sha256", "size", "version"]))
            throw new InvalidDataException("Invalid release manifest.");
        ReleaseManifest m = new(root.GetProperty("version").GetString()!, root.GetProperty("file").GetString()!,
            root.GetProperty("sha256").GetString()!, root.GetProperty("size").GetInt32());
        // Called only for the exception it throws on a malformed version.
        ParseVersion(m.Version);
        // The file name pattern allows no directory separators, which is what lets Stage append
        // the name to the base URL. The hash must be 64 lowercase hex characters, and the size
        // must be between 1 and MaxExe.
        if (!Regex.IsMatch(m.File, @"\AValkyrieRevival-[0-9]+\.[0-9]+\.[0-9]+\.exe\z") || !Regex.IsMatch(m.Sha256, "\\A[a-f0-9]{64}\\z") || m.Size <= 0 || m.Size > MaxExe)
            throw new InvalidDataException("Invalid release contents.");
        return m;
    }
    /// <summary>
    /// Reads at most limit + 1 bytes. Each read asks only for what would bring the total to one
    /// byte past the limit, so any longer response is detected by that single extra byte. With
    /// limit 128, a 129-byte body throws. A 128-byte body makes the next read ask for 1 byte, and
    /// the loop ends when that read returns 0.
    /// </summary>
    public static async Task<byte[]> ReadBounded(Stream input, int limit, CancellationToken ct = default) {
        using MemoryStream output = new();
        byte[] buffer = new byte[65536];
        int n;
        while ((n = await input.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, limit + 1 - checked((int)output.Length))), ct)) > 0) {
            output.Write(buffer, 0, n);
            if (output.Length > limit) throw new InvalidDataException("Response exceeds size limit.");
        }
        return output.ToArray();
    }
    /// <summary>
    /// Redirects are followed by hand so that every hop is checked again for HTTPS and for the
    /// absence of user info; a redirect to plain HTTP throws. Cookies are disabled.
    /// </summary>
    private static async Task<byte[]> Fetch(string url, int limit) {
        using HttpClientHandler handler = new() { AllowAutoRedirect = false, UseCookies = false };
        using HttpClient http = new(handler) { Timeout = TimeSpan.FromSeconds(90) };
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(90));
        // Up to six requests are made. Five redirects can be followed; if the sixth response is
        // still a redirect, the loop ends and throws.
        for (int attempt = 0; attempt < 6; attempt++) {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.UserInfo.Length > 0)
                throw new IOException("HTTPS update URL required.");
            using HttpRequestMessage request = new(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd($"ValkyrieRevivalLauncher/{Program.Version}");
            request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            int code = (int)response.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308) {
                // A relative Location is resolved against the URL that was just requested.
                url = new Uri(uri, response.Headers.Location ?? throw new IOException("Invalid update redirect.")).AbsoluteUri;
                continue;
            }
            response.EnsureSuccessStatusCode();
            // The body goes through ReadBounded, so a response larger than limit throws instead of
            // being buffered whole.
            return await ReadBounded(await response.Content.ReadAsStreamAsync(timeout.Token), limit, timeout.Token);
        }
        throw new IOException("Too many update redirects.");
    }
    public static async Task<bool> Check() {
        // version.txt is capped at 128 bytes. A UTF-8 byte order mark and any surrounding line
        // breaks and spaces are removed before parsing.
        byte[] raw = await Fetch(Base + "/version.txt", 128);
        return ParseVersion(Encoding.UTF8.GetString(raw).Trim('\uFEFF', '\r', '\n', ' ')) > ParseVersion(Program.Version);
    }
    public static async Task<string> Stage() {
        // Size caps are 8192 bytes for the manifest and 256 for the signature.
        byte[] data = await Fetch(Base + "/release.json", 8192), signature = await Fetch(Base + "/release.sig", 256);
        ReleaseManifest manifest = Verify(data, signature, Key);
        // A release equal to or older than the running version throws, so the same update is never
        // reinstalled.
        if (ParseVersion(manifest.Version) <= ParseVersion(Program.Version)) throw new IOException("No newer signed release is available.");
        // Passing the declared size as the limit makes a longer download throw in ReadBounded; the
        // length check below catches a shorter one.
        byte[] package = await Fetch(Base + "/" + manifest.File, manifest.Size);
        if (package.Length != manifest.Size || Program.Hash(package) != manifest.Sha256)
            throw new IOException("Update checksum failed. Current launcher unchanged.");
        // Each staging gets its own GUID-named folder. The manifest and signature are saved next
        // to the package so Install can verify them again.
        string dir = Path.Combine(Program.State, "update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "package.exe"), package);
        File.WriteAllBytes(Path.Combine(dir, "release.json"), data);
        File.WriteAllBytes(Path.Combine(dir, "release.sig"), signature);
        return dir;
    }
    /// <summary>
    /// Expects a folder returned by Stage.
    /// </summary>
    public static void Start(string directory) {
        string target = Environment.ProcessPath!;
        if (Path.GetFileName(target) != "ValkyrieRevival.exe") throw new IOException("Keep the filename ValkyrieRevival.exe to use automatic updates.");
        // old_sha256 lets Install detect whether the installed executable changed between now and
        // the swap.
        File.WriteAllText(Path.Combine(directory, "request.json"), JsonSerializer.Serialize(new { pid = Environment.ProcessId, target, old_sha256 = Program.FileHash(target) }));
        string helper = Path.Combine(directory, "updater.exe");
        // The helper is a copy of the running executable, so the original file can be replaced
        // while the helper runs. Because overwrite is false, the copy throws if updater.exe
        // already exists.
        File.Copy(target, helper, false);
        Process.Start(new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory, ArgumentList = { "--apply-update", directory } });
    }
    /// <summary>
    /// Verifies again from the files on disk rather than relying on Stage, because they may have
    /// changed in between. The steps run in this order: check manifest and version, check
    /// destination and package, wait for the old process, confirm the installed file still matches
    /// old_sha256, back it up, then swap.
    /// </summary>
    public static string Install(string directory, string key, Action<int> wait, Action<string, string> probe, Action<string> relaunch) {
        ReleaseManifest manifest = Verify(File.ReadAllBytes(Path.Combine(directory, "release.json")), File.ReadAllBytes(Path.Combine(directory, "release.sig")), key);
        if (ParseVersion(manifest.Version) <= ParseVersion(Program.Version))
            throw new IOException("Refusing an old release.");
        var req = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, "request.json"))).RootElement;
        string target = Path.GetFullPath(req.GetProperty("target").GetString()!);
        string package = Path.Combine(directory, "package.exe");
        // Refuses any target not named ValkyrieRevival.exe, and a target that is the staged
        // package itself (compared case-insensitively).
        if (Path.GetFileName(target) != "ValkyrieRevival.exe" || target.Equals(Path.GetFullPath(package), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Invalid update destination.");
        if (new FileInfo(package).Length != manifest.Size || Program.FileHash(package) != manifest.Sha256)
            throw new IOException("Package changed after verification.");
        wait(req.GetProperty("pid").GetInt32());
        if (Program.FileHash(target) != req.GetProperty("old_sha256").GetString()) throw new IOException("Installed launcher changed. Update cancelled.");
        string backup = Path.Combine(Path.GetDirectoryName(target)!, "ValkyrieRevival.previous.exe");
        string pending = target + ".pending";
        // The backup is made before the try block, so a failure here throws without any restore or
        // relaunch.
        File.Copy(target, backup, true);
        try {
            // The new bytes go to a .pending file beside the target and are hashed there before
            // the move, so the target is only replaced by a copy that passed the check.
            File.Copy(package, pending, true);
            if (Program.FileHash(pending) != manifest.Sha256) throw new IOException("Staged copy failed verification.");
            File.Move(pending, target, true);
            probe(target, manifest.Version);
        } catch {
            // Any failure after the backup, including a failing probe, puts the old executable
            // back and relaunches it before rethrowing.
            File.Move(backup, target, true);
            relaunch(target);
            throw;
        }
        relaunch(target);
        return manifest.Version;
    }
    /// <summary>
    /// Runs in the helper process started by Start. Every exception is caught and turned into the
    /// result text. That text is written to last-update.txt in Program.State whether or not the
    /// update succeeded.
    /// </summary>
    public static void Apply(string directory) {
        string result;
        try {
            // Waits up to 60000 ms for the old launcher to exit.
            string v = Install(directory, Key, pid => { Program.WaitProcess(pid, 60000); }, (target, version) => {
                // Runs the new executable with --self-test and a unique report path. It passes
                // only if the process exits with code 0 within 45 seconds and the report names the
                // expected version with assets "ok". A process that times out is killed and
                // awaited before the exception is thrown.
                string check = Path.Combine(directory, "startup-check-" + Guid.NewGuid().ToString("N") + ".json");
                using Process p = Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, CreateNoWindow = true, ArgumentList = { "--self-test", check } })!;
                if (!p.WaitForExit(45000)) { p.Kill(); p.WaitForExit(); throw new IOException("Updated launcher startup timed out."); }
                if (p.ExitCode != 0 || !File.Exists(check)) throw new IOException("Updated launcher failed its startup test.");
                var report = JsonDocument.Parse(File.ReadAllBytes(check)).RootElement;
                if (report.GetProperty("version").GetString() != version || report.GetProperty("assets").GetString() != "ok")
                    throw new IOException("Updated launcher version/assets mismatch.");
            }, target => {
                // Starts the target in its own folder, both after success and after a rollback.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) });
            });
            result = "Updated to " + v;
        } catch (Exception ex) { result = "Update failed: " + ex.Message; }
        File.WriteAllText(Path.Combine(Program.State, "last-update.txt"), result);
    }
}

/// <summary>
/// Fields of a release manifest, returned only by Verify once its checks pass.
/// </summary>
internal sealed record ReleaseManifest(string Version, string File, string Sha256, int Size);

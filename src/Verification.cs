/*
 * Self-checks run from the launcher. Connection logs in with the remembered credentials, starts a
 * Bridge and asks it for the pilot's profile. Run signs test manifests with a throwaway key and
 * drives Updater.Verify and Updater.Install in a temporary folder. If given an original, it also
 * checks game patching, and it always exercises launch arguments, a Bridge wired to an in-process
 * fake upstream, and the packaged helper over its stdin handshake. Each check throws on failure;
 * the names of passing groups are written as JSON to the report path.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ValkyrieRevival;

internal static class Verification {
    /// <summary>
    /// Requires saved credentials. The Bridge is created with port 0 and its actual port is read
    /// from Port. The reply only needs a reputation property to pass.
    /// </summary>
    public static async Task Connection(string report) {
        var saved = Credentials.Load() ?? throw new IOException("No remembered login available. Test using Play instead.");
        var (pilot, session) = await Game.Authenticate(saved.Username, saved.Password);
        using Bridge bridge = new(pilot, session, 0);
        bridge.Run();
        using HttpClient http = new();
        using HttpResponseMessage response = await http.GetAsync($"http://127.0.0.1:{bridge.Port}/live/pilots/{pilot}?properties=reputation");
        response.EnsureSuccessStatusCode();
        var root = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Check(root.TryGetProperty("reputation", out _), "remote profile response");
        File.WriteAllText(report, JsonSerializer.Serialize(new { launcher = Program.Version, pilot, login = "ok", bridge = "ok", profile = "ok" }));
    }
    /// <summary>
    /// Throws on the first failed condition, so Run stops at that check and writes no report.
    /// </summary>
    private static void Check(bool condition, string name) {
        if (!condition) throw new InvalidDataException("Verification failed: " + name);
    }
    /// <summary>
    /// Passes only when action throws, and any exception type counts. A normal return is itself the
    /// failure.
    /// </summary>
    private static void Reject(Action action, string name) {
        try { action(); } catch { return; }
        throw new InvalidDataException("Unsafe operation accepted: " + name);
    }
    public static async Task Run(string[] args) {
        // Everything is written under a unique verify- folder, which the finally block removes.
        string root = Path.Combine(Program.State, "verify-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string report = args[0];
        // A fresh Ed25519 key per run means these checks never use the release key. Sign returns
        // base64 text in ASCII, the same form Verify reads from release.sig.
        Ed25519PrivateKeyParameters privateKey = new(new SecureRandom());
        string key = Convert.ToHexStringLower(privateKey.GeneratePublicKey().GetEncoded());
        byte[] Sign(byte[] data) {
            Ed25519Signer signer = new();
            signer.Init(true, privateKey);
            signer.BlockUpdate(data, 0, data.Length);
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.GenerateSignature()));
        }
        var passed = new List<string>();
        try {
            byte[] manifest = BuildManifest("ValkyrieRevival-0.2.2.exe", "0.2.2");
            byte[] signature = Sign(manifest);
            Check(Updater.Verify(manifest, signature, key).Version == "0.2.2", "Ed25519 verification");
            // Flipping one bit of a signed manifest must make signature verification fail.
            byte[] changed = (byte[])manifest.Clone(); changed[5] ^= 1;
            Reject(() => Updater.Verify(changed, signature, key), "tampered manifest");
            // This manifest is correctly signed, so its rejection shows that the file-name rule
            // still applies after the signature passes.
            byte[] traversal = BuildManifest("../ValkyrieRevival-0.2.2.exe", "0.2.2");
            Reject(() => Updater.Verify(traversal, Sign(traversal), key), "path traversal");
            Reject(() => Updater.ParseVersion("1.2.3.4"), "version format");
            passed.Add("signed manifest / tampering / traversal / version validation");

            string target = Path.Combine(root, "ValkyrieRevival.exe");
            // Resets the folder to a known state. The target holds "old", and the package holds
            // "new" (3 bytes, matching the size and hash BuildManifest declares). request.json
            // records the current target hash. The pid 123 is never waited on, because each test
            // passes a no-op wait.
            void Prepare(byte[]? data = null) {
                File.WriteAllText(target, "old");
                File.WriteAllText(Path.Combine(root, "package.exe"), "new");
                byte[] m = data ?? manifest;
                File.WriteAllBytes(Path.Combine(root, "release.json"), m);
                File.WriteAllBytes(Path.Combine(root, "release.sig"), Sign(m));
                File.WriteAllText(Path.Combine(root, "request.json"), JsonSerializer.Serialize(new { pid = 123, target, old_sha256 = Program.FileHash(target) }));
            }
            int probes = 0, starts = 0;
            // Confirms the swapped file holds "new", and counts calls so the test can require
            // exactly one probe and one relaunch.
            void Probe(string path, string version) { Check(File.ReadAllText(path) == "new" && version == "0.2.2", "installed content"); probes++; }
            void Start(string p) => starts++;
            Prepare();
            // Install needs the manifest version to be newer than Program.Version. This success
            // case therefore depends on the running version being below 0.2.2, and the downgrade
            // case below depends on it being at least 0.1.2.
            Updater.Install(root, key, _ => { }, Probe, Start);
            Check(probes == 1 && starts == 1 && File.ReadAllText(Path.Combine(root, "ValkyrieRevival.previous.exe")) == "old", "backup and relaunch");
            Prepare();
            // A throwing probe must make Install roll back, so the next check expects "old" in the
            // target.
            Reject(() => Updater.Install(root, key, _ => { }, (_, _) => throw new IOException("Failed probe"), _ => { }), "failed startup");
            Check(File.ReadAllText(target) == "old", "startup rollback");
            Prepare();
            // "bad" has the same length as "new", so only the hash check can catch it, and that
            // happens before any wait or swap.
            File.WriteAllText(Path.Combine(root, "package.exe"), "bad");
            Reject(() => Updater.Install(root, key, _ => { }, (_, _) => { }, _ => { }), "modified package");
            Check(File.ReadAllText(target) == "old", "modified package preserved original");
            Prepare(BuildManifest("ValkyrieRevival-0.2.2.exe", "0.1.2"));
            Reject(() => Updater.Install(root, key, _ => { }, (_, _) => { }, _ => { }), "downgrade");
            passed.Add("update install / backup / startup rollback / package tampering / downgrade refusal");

            // Runs only when a second argument names a game original.
            if (args.Length > 1) {
                string path = Game.Find(args[1]);
                byte[] source = File.ReadAllBytes(path);
                string before = Program.Hash(source), after = Program.Hash(Game.RemotePatch(Game.Patch(source)));
                // The fully patched result must hash to a fixed expected prefix.
                Check(after.StartsWith("5fe0d23d8e4b"), "working Python remote client parity");
                Check(Program.FileHash(path) == before, "original unchanged");
                // Patch must reject an original whose first byte was changed.
                source[0] ^= 1; Reject(() => { Game.Patch(source); }, "unsupported original");
                string copy = Path.Combine(root, Path.GetFileName(path));
                File.Copy(path, copy); string prepared = Game.Prepare(root);
                // A second Prepare must return the same path, reusing the existing derived file.
                Check(Program.FileHash(prepared) == after && Game.Prepare(root) == prepared, "prepare/reuse");
                // A derived file with unexpected content must be refused and left untouched.
                File.WriteAllText(prepared, "unexpected");
                Reject(() => Game.Prepare(root), "unknown derived executable");
                Check(File.ReadAllText(prepared) == "unexpected", "unknown derived preserved");
                passed.Add("byte-for-byte Python patch parity / original preserved / unknown executable rejected");
            }
            Check(Game.Arguments("steamvr").Contains("-hmd=SteamVR") && !Game.Arguments("steamvr").Contains("-nohmd"), "VR arguments");
            Check(Game.Arguments("desktop").Contains("-nohmd") && !Game.Arguments("desktop").Contains("-vr"), "desktop arguments");
            passed.Add("desktop / VR launch modes");

            // FakeUpstream stands in for the remote API. Its checks run on each forwarded request,
            // and Calls counts them.
            FakeUpstream fake = new();
            using (Bridge bridge = new(3, "test-session", 0, fake)) {
                Task serving = bridge.Run();
                using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
                var health = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{bridge.Port}/health")).RootElement;
                Check(health.GetProperty("pilot_id").GetInt32() == 3, "health pilot");
                using HttpRequestMessage request = new(HttpMethod.Post, $"http://127.0.0.1:{bridge.Port}/live/pilots/3?properties=hero_ships");
                request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                // A game header that must be forwarded, and a cookie that must not be.
                request.Headers.Add("vk-runnumber", "42");
                request.Headers.Add("Cookie", "untrusted=1");
                using HttpResponseMessage response = await http.SendAsync(request);
                // The fake answers 201 with port 10084 in both the body and Location. The client
                // must see both rewritten to port 10080.
                Check(response.StatusCode == HttpStatusCode.Created && (await response.Content.ReadAsStringAsync()).Contains(":10080/"), "status/body rewrite");
                Check(response.Headers.Location!.Port == 10080 && fake.Calls == 1, "location rewrite");
                using TcpClient tcp = new(); await tcp.ConnectAsync(IPAddress.Loopback, bridge.Port);
                NetworkStream stream = tcp.GetStream();
                // The headers announce a body of 1048577 bytes (1 MiB plus one), but none is sent.
                // The bridge must answer with 503 within five seconds, and Calls must stay at 1,
                // showing nothing was forwarded.
                await stream.WriteAsync("POST /live/clients HTTP/1.1\r\nHost: localhost\r\nContent-Length: 1048577\r\n\r\n"u8.ToArray());
                byte[] reply = new byte[256]; int received = await stream.ReadAsync(reply).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
                Check(Encoding.ASCII.GetString(reply, 0, received).Contains("503") && fake.Calls == 1, "oversized request not forwarded");
                // Disposing stops the bridge, after which the serving task is awaited.
                bridge.Dispose(); await serving;
            }
            passed.Add("loopback bridge / headers / authentication / status / URI rewrite / size rejection");

            // Starts the launcher itself in --bridge-smoke mode. Pilot and session are passed over
            // stdin rather than on the command line.
            var start = Program.Self(["--bridge-smoke"]);
            start.RedirectStandardInput = start.RedirectStandardOutput = true;
            using Process helper = Process.Start(start)!;
            // If any check below throws first, the finally block kills the helper.
            try {
                await helper.StandardInput.WriteLineAsync("{\"pilot\":999,\"session\":\"invalid-smoke-session\"}");
                await helper.StandardInput.FlushAsync();
                // The helper reports "READY:" followed by its port; line[6..] is the text after
                // that prefix.
                string line = await helper.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)) ?? "";
                Check(line.StartsWith("READY:"), "packaged helper startup");
                using HttpClient http = new();
                var health = JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:" + int.Parse(line[6..]) + "/health")).RootElement;
                Check(health.GetProperty("pilot_id").GetInt32() == 999, "helper pilot identity");
                // Writing "0" and closing stdin asks the helper to stop, and it must exit with
                // code 0 within 10 seconds.
                await helper.StandardInput.WriteLineAsync("0"); await helper.StandardInput.FlushAsync(); helper.StandardInput.Close();
                Check(helper.WaitForExit(10000) && helper.ExitCode == 0, "helper clean shutdown");
            }
            finally { if (!helper.HasExited) helper.Kill(); }
            passed.Add("packaged bridge helper / private stdin handshake / lifecycle cleanup");

            File.WriteAllText(report, JsonSerializer.Serialize(new { launcher = Program.Version, checks = passed }, new JsonSerializerOptions { WriteIndented = true }));
        } finally {
            // The folder is deleted only if it sits directly in Program.State and carries the
            // verify- prefix.
            if (Path.GetDirectoryName(root) == Program.State && Path.GetFileName(root).StartsWith("verify-")) Directory.Delete(root, true);
        }
    }
    /// <summary>
    /// Calls is incremented before the checks, so it counts every forwarded request, including one
    /// that fails a check.
    /// </summary>
    private sealed class FakeUpstream : HttpMessageHandler {
        public int Calls;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            ++Calls;
            Check(request.RequestUri!.AbsoluteUri == Program.Api + "/game/live/pilots/3?properties=hero_ships", "upstream route/query");
            Check(request.Headers.Authorization?.ToString() == "Bearer test-session", "session forwarding");
            Check(!request.Headers.Contains("Cookie"), "no downstream cookies forwarded");
            Check(request.Headers.GetValues("vk-runnumber").Single() == "42", "game header forwarding");
            Check(await request.Content!.ReadAsStringAsync(cancellationToken) == "{}", "request body forwarding");
            // The 10084 URLs in the body and Location give the bridge something to rewrite.
            return new(HttpStatusCode.Created) { Content = new StringContent("{\"pilot_uri\":\"http://127.0.0.1:10084/live/pilots/3\"}"), Headers = { Location = new Uri("http://127.0.0.1:10084/live/pilots/3") } };
        }
    }
    /// <summary>
    /// Declares size 3 and the hash of "new", matching Prepare's package, and exactly the four
    /// properties Verify requires.
    /// </summary>
    internal static byte[] BuildManifest(string file = "ValkyrieRevival-0.2.2.exe", string version = "0.2.2") => JsonSerializer.SerializeToUtf8Bytes(new { version, file, size = 3, sha256 = Program.Hash("new"u8.ToArray()) });
}

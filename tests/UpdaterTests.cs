using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using ValkyrieRevival;

namespace Launcher.Tests;

public sealed class UpdaterTests : IDisposable {
    /// <summary>
    /// A fresh key per test instance. Key is the hex of its public half.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters privateKey = new(new SecureRandom());
    private readonly string root = Directory.CreateTempSubdirectory("updater-").FullName;
    private string Key => Convert.ToHexStringLower(privateKey.GeneratePublicKey().GetEncoded());
    private string Target => Path.Combine(root, "ValkyrieRevival.exe");
    public void Dispose() => Directory.Delete(root, true);
    private byte[] Sign(byte[] data) {
        Ed25519Signer signer = new();
        signer.Init(true, privateKey);
        signer.BlockUpdate(data, 0, data.Length);
        // The form of release.sig used by these tests: base64 of the signature followed by a
        // newline.
        return Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.GenerateSignature()) + "\n");
    }
    // The staged folder as Updater.Start leaves it: the target holds "old", the package "new".
    private void Stage(byte[]? manifest = null, string package = "new") {
        // The default manifest names version 0.2.2, ValkyrieRevival-0.2.2.exe and the hash of
        // "new".
        manifest ??= Verification.BuildManifest();
        File.WriteAllText(Target, "old");
        File.WriteAllText(Path.Combine(root, "package.exe"), package);
        File.WriteAllBytes(Path.Combine(root, "release.json"), manifest);
        File.WriteAllBytes(Path.Combine(root, "release.sig"), Sign(manifest));
        // pid is only handed to the wait callback, and old_sha256 is the hash of "old".
        File.WriteAllText(Path.Combine(root, "request.json"), JsonSerializer.Serialize(new { pid = 123, target = Target, old_sha256 = Program.FileHash(Target) }));
    }

    [Fact]
    public void VerifyAcceptsASignedManifestAndRefusesTamperingTraversalAndBadVersions() {
        byte[] manifest = Verification.BuildManifest();
        Assert.Equal(new ReleaseManifest("0.2.2", "ValkyrieRevival-0.2.2.exe", Program.Hash("new"u8.ToArray()), 3), Updater.Verify(manifest, Sign(manifest), Key));
        // One bit is flipped after signing.
        byte[] changed = (byte[])manifest.Clone(); changed[5] ^= 1;
        Assert.Throws<InvalidDataException>(() => Updater.Verify(changed, Sign(manifest), Key));
        byte[] traversal = Verification.BuildManifest("../ValkyrieRevival-0.2.2.exe");
        Assert.Throws<InvalidDataException>(() => Updater.Verify(traversal, Sign(traversal), Key));
        byte[] malformed = Verification.BuildManifest(version: "1.2.3.4");
        Assert.Throws<InvalidDataException>(() => Updater.Verify(malformed, Sign(malformed), Key));
    }

    [Fact]
    public async Task ReadBoundedThrowsPastTheLimitAndReturnsAShorterBodyWhole() {
        // 129 bytes exceed the limit of 128, while 100 bytes come back whole.
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.ReadBounded(new MemoryStream(new byte[129]), 128));
        byte[] body = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
        Assert.Equal(body, await Updater.ReadBounded(new MemoryStream(body), 128));
    }

    [Fact]
    public void InstallReplacesTheTargetKeepsABackupProbesAndRelaunchesOnce() {
        Stage();
        List<string> calls = [];
        string version = Updater.Install(root, Key, pid => calls.Add("wait " + pid), (path, v) => calls.Add($"probe {File.ReadAllText(path)} {v}"), _ => calls.Add("relaunch"));
        Assert.Equal("0.2.2", version);
        // The order matters: wait for the old process, probe the new file with its version, then
        // relaunch.
        Assert.Equal(["wait 123", "probe new 0.2.2", "relaunch"], calls);
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "ValkyrieRevival.previous.exe")));
    }

    [Fact]
    public void InstallPutsTheOldTargetBackWhenTheProbeFails() {
        Stage();
        int relaunches = 0;
        // A failing probe puts "old" back and still relaunches once.
        Assert.Throws<IOException>(() => Updater.Install(root, Key, _ => { }, (_, _) => throw new IOException("probe failed"), _ => relaunches++));
        Assert.Equal("old", File.ReadAllText(Target));
        Assert.Equal(1, relaunches);
    }

    [Fact]
    public void InstallRefusesAChangedPackageAndAnOlderReleaseBeforeTouchingTheTarget() {
        // "bad" does not match the manifest's hash. The wait callback fails the test, so the
        // refusal must come before any wait.
        Stage(package: "bad");
        Assert.Throws<IOException>(() => Updater.Install(root, Key, _ => Assert.Fail("waited"), (_, _) => { }, _ => { }));
        Assert.Equal("old", File.ReadAllText(Target));
        // A manifest naming 0.1.2 is refused too, again before any wait.
        Stage(Verification.BuildManifest(version: "0.1.2"));
        Assert.Throws<IOException>(() => Updater.Install(root, Key, _ => Assert.Fail("waited"), (_, _) => { }, _ => { }));
        Assert.Equal("old", File.ReadAllText(Target));
    }
}

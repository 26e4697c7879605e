using System.Text;
using System.Text.Json;
using ValkyrieRevival;

namespace Launcher.Tests;

public sealed class GameTests : IDisposable {
    // A temporary install whose executable sits one folder below the one the player picks.
    private readonly string folder = Directory.CreateTempSubdirectory("game-").FullName;
    private string Original => Path.Combine(folder, "bin", "Game.exe");
    public GameTests() {
        Directory.CreateDirectory(Path.GetDirectoryName(Original)!);
        // Prepare checks this file's hash, so it must be the build patch.json names.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "game", "Game.exe"), Original);
    }
    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task SignsInAndReachesThePilotProfileThroughTheBridge() {
        using var server = GameServer.Server.Start();
        // Unique because the server registers a name at its first login and keeps it for the whole
        // process.
        string name = "pilot-" + Guid.NewGuid().ToString("N");
        // This first login registers the name with "secret", so "wrong" below gets a 401.
        var (pilot, session) = await Game.Authenticate(name, "secret");
        using Bridge bridge = new(pilot, session, 0);
        Task serving = bridge.Run();
        using HttpClient http = new();
        var profile = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{bridge.Port}/live/pilots/{pilot}?properties=reputation")).RootElement;
        Assert.Equal(0, profile.GetProperty("reputation").GetInt32());
        var refused = await Assert.ThrowsAsync<IOException>(() => Game.Authenticate(name, "wrong"));
        Assert.Contains("username and password", refused.Message);
        bridge.Dispose(); await serving;
    }

    [Fact]
    public void PrepareWritesTheBridgedCopyOnceBesideAnUnchangedOriginal() {
        byte[] source = File.ReadAllBytes(Original);
        string derived = Game.Prepare(folder);
        Assert.Equal(Path.GetDirectoryName(Original), Path.GetDirectoryName(derived));
        byte[] written = File.ReadAllBytes(derived);
        Assert.Equal(Game.RemotePatch(Game.Patch(source)), written);
        // Text that the remote edits write into the copy.
        Assert.Contains("server=\"http://127.0.0.1:10080/\"\ntls=0\n", Encoding.ASCII.GetString(written));
        // The copy now matches what would be written, so a second call reuses it.
        Assert.Equal(derived, Game.Prepare(folder));
        Assert.Equal(source, File.ReadAllBytes(Original));
    }

    [Fact]
    public void PrepareRefusesAnUnknownDerivedFileAChangedOriginalAndAMissingOne() {
        string derived = Game.Prepare(folder);
        File.WriteAllText(derived, "unexpected");
        Assert.Throws<IOException>(() => Game.Prepare(folder));
        Assert.Equal("unexpected", File.ReadAllText(derived));
        File.Delete(derived);
        // One added byte changes the hash, so Patch refuses before anything is written.
        File.AppendAllText(Original, "#");
        Assert.Throws<InvalidDataException>(() => Game.Prepare(folder));
        Assert.False(File.Exists(derived));
        File.Delete(Original);
        Assert.Throws<FileNotFoundException>(() => Game.Find(folder));
    }

    [Fact]
    public void ArgumentsSelectTheHeadsetOnlyForSteamVR() {
        Assert.Contains("-hmd=SteamVR", Game.Arguments("steamvr"));
        Assert.DoesNotContain("-nohmd", Game.Arguments("steamvr"));
        Assert.Contains("-nohmd", Game.Arguments("desktop"));
        Assert.DoesNotContain("-vr", Game.Arguments("desktop"));
    }
}

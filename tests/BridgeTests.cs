using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ValkyrieRevival;

namespace Launcher.Tests;

public sealed class BridgeTests : IDisposable {
    /// <summary>
    /// Tests swap Console.In and Console.Out, and Dispose puts the originals back for the next
    /// test.
    /// </summary>
    private readonly TextReader stdin = Console.In;
    private readonly TextWriter stdout = Console.Out;
    public void Dispose() { Console.SetIn(stdin); Console.SetOut(stdout); }
    /// <summary>
    /// The game API as seen from the bridge: records each request and answers with links to its
    /// own address.
    /// </summary>
    private sealed class Upstream : HttpMessageHandler {
        public readonly List<(HttpRequestMessage Request, string Body)> Calls = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) {
            Calls.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            return new(HttpStatusCode.Created) { Content = new StringContent("{\"pilot_uri\":\"http://127.0.0.1:10084/live/pilots/3\"}"), Headers = { Location = new Uri("http://127.0.0.1:10084/live/pilots/3") } };
        }
    }
    private static async Task<int> Health(int port) {
        using HttpClient http = new();
        return JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/health")).RootElement.GetProperty("pilot_id").GetInt32();
    }

    [Fact]
    public async Task ForwardsToTheGameApiWithTheSessionAndRewritesTheAnswer() {
        Upstream upstream = new();
        using Bridge bridge = new(3, "test-session", 0, upstream);
        Task serving = bridge.Run();
        // The health call also shows the bridge is accepting before the forwarded request is sent.
        Assert.Equal(3, await Health(bridge.Port));
        using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        using HttpRequestMessage request = new(HttpMethod.Post, $"http://127.0.0.1:{bridge.Port}/live/pilots/3?properties=hero_ships") { Content = new StringContent("{}") };
        request.Headers.Add("vk-runnumber", "42");
        // Must not reach the upstream.
        request.Headers.Add("Cookie", "untrusted=1");
        using HttpResponseMessage response = await http.SendAsync(request);
        var (sent, body) = Assert.Single(upstream.Calls);
        // /game is prefixed and the query is kept.
        Assert.Equal(Program.Api + "/game/live/pilots/3?properties=hero_ships", sent.RequestUri!.AbsoluteUri);
        Assert.Equal("Bearer test-session", sent.Headers.Authorization?.ToString());
        Assert.False(sent.Headers.Contains("Cookie"));
        Assert.Equal("42", Assert.Single(sent.Headers.GetValues("vk-runnumber")));
        Assert.Equal("{}", body);
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal("http://127.0.0.1:10080/live/pilots/3", response.Headers.Location!.AbsoluteUri);
        Assert.Equal("{\"pilot_uri\":\"http://127.0.0.1:10080/live/pilots/3\"}", await response.Content.ReadAsStringAsync());
        bridge.Dispose(); await serving;
    }

    [Fact]
    public async Task RefusesAnOversizedRequestFromItsHeadersAlone() {
        Upstream upstream = new();
        using Bridge bridge = new(3, "test-session", 0, upstream);
        Task serving = bridge.Run();
        using TcpClient tcp = new();
        await tcp.ConnectAsync(IPAddress.Loopback, bridge.Port);
        // One byte over MaxBody, with no body following, so any reply proves the refusal came from
        // the headers alone.
        await tcp.GetStream().WriteAsync("POST /live/clients HTTP/1.1\r\nHost: localhost\r\nContent-Length: 1048577\r\n\r\n"u8.ToArray());
        byte[] reply = new byte[256];
        int received = await tcp.GetStream().ReadAsync(reply).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.StartsWith("HTTP/1.1 503", Encoding.ASCII.GetString(reply, 0, received));
        Assert.Empty(upstream.Calls);
        bridge.Dispose(); await serving;
    }

    // The helper's stdin and stdout, as Game.Launch redirects them.
    private static (StreamWriter Input, StreamReader Output) Redirect() {
        AnonymousPipeServerStream input = new(PipeDirection.Out), output = new(PipeDirection.In);
        Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)));
        Console.SetOut(new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, output.ClientSafePipeHandle)));
        // AutoFlush, so each written line reaches the helper at once.
        return (new StreamWriter(input) { AutoFlush = true }, new StreamReader(output));
    }

    [Fact]
    public async Task HelperAnnouncesItsPortServesThePilotItReadAndStopsOnZero() {
        var (input, output) = Redirect();
        // Smoke mode binds a free port. Without host mode, the "0" line stops the helper.
        Task helper = Task.Run(() => Bridge.RunHelper(true, false));
        input.WriteLine("{\"pilot\":999,\"session\":\"smoke-session\"}");
        string ready = await output.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)) ?? "";
        Assert.StartsWith("READY:", ready);
        // Skips "READY:" to get the port.
        Assert.Equal(999, await Health(int.Parse(ready[6..])));
        input.WriteLine("0");
        await helper.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task GameHostStaysUpUntilTheGameExits() {
        var (input, output) = Redirect();
        using Process game = Process.Start("sleep", "2");
        Task helper = Task.Run(() => Bridge.RunHelper(true, true));
        input.WriteLine("{\"pilot\":7,\"session\":\"host-session\"}");
        Assert.StartsWith("READY:", await output.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(15)));
        input.WriteLine(game.Id);
        // Still running after 500 ms shows the helper waits on the process, not on stdin.
        await Task.Delay(500);
        Assert.False(helper.IsCompleted);
        await helper.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(game.HasExited);
    }
}

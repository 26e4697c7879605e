using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ValkyrieRevival;

/// <summary>
/// The loopback HTTP/1.1 server the patched game talks to. Each request is forwarded to the game
/// API with the player's session, which the game itself never sees.
/// </summary>
internal sealed class Bridge : IDisposable {
    /// <summary>
    /// The port RemotePatch writes into the game.
    /// </summary>
    private const int GamePort = 10080;
    private const int MaxBody = 1 << 20;
    // Host and Authorization are set anew, Cookie never crosses, Content-Length is recomputed,
    // and the rest are hop-by-hop.
    private static readonly HashSet<string> Dropped = new(StringComparer.OrdinalIgnoreCase) {
        "Host", "Cookie", "Authorization", "Content-Length", "Connection", "Keep-Alive", "Proxy-Connection",
        "Proxy-Authenticate", "Proxy-Authorization", "TE", "Trailer", "Transfer-Encoding", "Upgrade" };
    private readonly int pilot;
    private readonly string session;
    private readonly HttpClient upstream;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    public int Port { get; }
    public Bridge(int pilot, string session, int port, HttpMessageHandler? upstream = null) {
        this.pilot = pilot; this.session = session;
        this.upstream = new(upstream ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        listener = new(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }
    public async Task Run() {
        while (true) {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch when (stop.IsCancellationRequested) { return; }
            _ = Serve(client);
        }
    }
    public void Dispose() {
        if (stop.IsCancellationRequested) return;
        stop.Cancel();
        listener.Stop();
        upstream.Dispose();
    }
    /// <summary>
    /// One request per connection, answered with Connection: close. Nothing awaits this task, so
    /// any failure, a malformed request or a dropped connection among them, only ends that
    /// connection.
    /// </summary>
    private async Task Serve(TcpClient client) {
        using (client) try {
            NetworkStream stream = client.GetStream();
            byte[] head = new byte[65536];
            int filled = 0, end;
            while ((end = head.AsSpan(0, filled).IndexOf("\r\n\r\n"u8)) < 0) {
                int n = filled < head.Length ? await stream.ReadAsync(head.AsMemory(filled), stop.Token) : 0;
                if (n == 0) return;
                filled += n;
            }
            string[] lines = Encoding.ASCII.GetString(head, 0, end).Split("\r\n");
            string[] first = lines[0].Split(' ');
            var headers = lines.Skip(1).Select(line => line.Split(':', 2)).Select(pair => (Name: pair[0].Trim(), Value: pair[1].Trim())).ToList();
            long length = headers.Where(h => h.Name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)).Select(h => long.Parse(h.Value)).FirstOrDefault();
            // Refused from the headers alone, so an oversized body is never read.
            if (length > MaxBody) { await Reply(stream, 503, "Service Unavailable", [], []); return; }
            if (first[0] == "GET" && first[1] == "/health") {
                await Reply(stream, 200, "OK", [("Content-Type", "application/json")], JsonSerializer.SerializeToUtf8Bytes(new { pilot_id = pilot }));
                return;
            }
            byte[] body = new byte[length];
            int read = Math.Min(filled - end - 4, body.Length);
            Array.Copy(head, end + 4, body, 0, read);
            await stream.ReadExactlyAsync(body.AsMemory(read), stop.Token);
            using HttpRequestMessage request = new(new HttpMethod(first[0]), Program.Api + "/game" + first[1]);
            if (length > 0) request.Content = new ByteArrayContent(body);
            foreach (var (name, value) in headers.Where(h => !Dropped.Contains(h.Name)))
                if (!request.Headers.TryAddWithoutValidation(name, value)) request.Content?.Headers.TryAddWithoutValidation(name, value);
            request.Headers.Authorization = new("Bearer", session);
            HttpResponseMessage response;
            try { response = await upstream.SendAsync(request, stop.Token); }
            catch (HttpRequestException) { await Reply(stream, 502, "Bad Gateway", [], []); return; }
            using (response) {
                // The upstream names its own address in links; the game must come back through
                // the bridge.
                string from = new Uri(Program.Api).Authority, to = "127.0.0.1:" + GamePort;
                var answer = response.Headers.Concat(response.Content.Headers).Where(h => !Dropped.Contains(h.Key))
                    .SelectMany(h => h.Value.Select(v => (h.Key, h.Key.Equals("Location", StringComparison.OrdinalIgnoreCase) ? v.Replace(from, to) : v))).ToList();
                byte[] content = Replace(await response.Content.ReadAsByteArrayAsync(stop.Token), Encoding.ASCII.GetBytes(from), Encoding.ASCII.GetBytes(to));
                await Reply(stream, (int)response.StatusCode, response.ReasonPhrase ?? "", answer, content);
            }
        } catch { }
    }
    private static byte[] Replace(byte[] data, byte[] from, byte[] to) {
        using MemoryStream output = new();
        int start = 0, at;
        while ((at = data.AsSpan(start).IndexOf(from)) >= 0) {
            output.Write(data, start, at); output.Write(to);
            start += at + from.Length;
        }
        output.Write(data, start, data.Length - start);
        return output.ToArray();
    }
    private static async Task Reply(NetworkStream stream, int status, string reason, List<(string Name, string Value)> headers, byte[] body) {
        StringBuilder text = new($"HTTP/1.1 {status} {reason}\r\n");
        foreach (var (name, value) in headers) text.Append($"{name}: {value}\r\n");
        text.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text.ToString()));
        await stream.WriteAsync(body);
    }
    /// <summary>
    /// --bridge, --game-host and --bridge-smoke. The session comes over stdin, so it never shows
    /// on a command line.
    /// </summary>
    public static async Task RunHelper(bool smoke, bool host) {
        var hello = JsonDocument.Parse(Console.ReadLine() ?? throw new IOException("No session given to the bridge.")).RootElement;
        using Bridge bridge = new(hello.GetProperty("pilot").GetInt32(), hello.GetProperty("session").GetString()!, smoke ? 0 : GamePort);
        Task serving = bridge.Run();
        Console.WriteLine("READY:" + bridge.Port);
        Console.Out.Flush();
        string? line = Console.ReadLine();
        // The game host keeps the bridge up while the game runs; 0 or a gone process stops at once.
        if (host && int.TryParse(line, out int pid) && pid != 0) Program.WaitProcess(pid, Timeout.Infinite);
        bridge.Dispose();
        await serving;
    }
}

// Stand-in for the game's account and game servers, which are not part of these sources: the
// login and the pilot profile that the launcher and its bridge call, in memory only, on
// http://127.0.0.1:10084/, the address release.json names.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer;

public static class Server {
    public const string Address = "http://127.0.0.1:10084/";
    private const string Pilot = "/game/live/pilots/";
    private static readonly Dictionary<string, (string Password, int Pilot)> Users = [];
    private static readonly Dictionary<string, int> Sessions = [];
    private static readonly Dictionary<int, JsonObject> Pilots = [];
    public static void Main() {
        using HttpListener listener = Start();
        Console.WriteLine("Listening on " + Address);
        Thread.Sleep(Timeout.Infinite);
    }
    public static HttpListener Start() {
        HttpListener listener = new();
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Task.Run(async () => {
            while (true) {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
        return listener;
    }
    private static void Handle(HttpListenerContext context) {
        var (request, response) = (context.Request, context.Response);
        using (response) try {
            string path = request.Url!.AbsolutePath, body = new StreamReader(request.InputStream).ReadToEnd();
            lock (Users) {
                if (request.HttpMethod == "POST" && path == "/account/login") Login(response, JsonNode.Parse(body)!.AsObject());
                else if (path.StartsWith(Pilot) && int.TryParse(path[Pilot.Length..], out int id) && Pilots.TryGetValue(id, out var profile)) Profile(request, response, id, profile, body);
                else response.StatusCode = 404;
            }
        } catch (Exception) { response.StatusCode = 400; }
    }
    private static void Login(HttpListenerResponse response, JsonObject body) {
        string username = (string?)body["username"] ?? "", password = (string?)body["password"] ?? "";
        if (username.Length == 0 || password.Length == 0) { response.StatusCode = 400; return; }
        // A new name is registered on its first login.
        if (!Users.TryGetValue(username, out var user)) {
            Users[username] = user = (password, Users.Count + 1);
            Pilots[user.Pilot] = new JsonObject { ["reputation"] = 0 };
        }
        if (user.Password != password) { response.StatusCode = 401; return; }
        string session = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Sessions[session] = user.Pilot;
        Write(response, 200, new JsonObject { ["pilot_id"] = user.Pilot, ["session"] = session });
    }
    private static void Profile(HttpListenerRequest request, HttpListenerResponse response, int id, JsonObject profile, string body) {
        string auth = request.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ") || !Sessions.TryGetValue(auth[7..], out int owner) || owner != id) { response.StatusCode = 401; return; }
        if (request.HttpMethod == "GET") {
            string[]? wanted = request.QueryString["properties"]?.Split(',');
            JsonObject answer = [];
            foreach (var (name, value) in profile) if (wanted is null || wanted.Contains(name)) answer[name] = value?.DeepClone();
            Write(response, 200, answer);
        } else if (request.HttpMethod is "POST" or "PUT") {
            foreach (var (name, value) in JsonNode.Parse(body)!.AsObject()) profile[name] = value?.DeepClone();
            string uri = Address + "live/pilots/" + id;
            response.Headers["Location"] = uri;
            Write(response, 201, new JsonObject { ["pilot_uri"] = uri });
        } else response.StatusCode = 404;
    }
    private static void Write(HttpListenerResponse response, int status, JsonObject body) {
        byte[] data = Encoding.UTF8.GetBytes(body.ToJsonString());
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = data.Length;
        response.OutputStream.Write(data);
    }
}

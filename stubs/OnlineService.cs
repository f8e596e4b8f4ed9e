// Stand-in for QUABELOR Online, the launcher's online service, on 127.0.0.1 for runs and tries on this machine.
// State lives in memory. Usage: mono OnlineService.exe PORT FILES_FOLDER name=token [name=token ...]
// Calls: friends, invites, lobbies, cloud saves, /releases (FILES_FOLDER/releases.json), /launcher (the version of
// FILES_FOLDER/ZallaNex.exe), and a download host for FILES_FOLDER at /files/NAME (GET, HEAD, ETag, Range).
// It speaks plain HTTP/1.1 over a TcpListener, since Mono's HttpListener refuses a POST without Content-Length (Mono's client sends none).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

class OnlineService
{
    class Lobby { public string Id, Host, Mode, Version, Address; public object Port; }
    class Invite { public string From; public long Created; public Lobby Lobby; }
    class Save { public long Modified; public string Data; }

    static readonly Dictionary<string, string> accounts = new Dictionary<string, string>();   // token -> name
    static readonly HashSet<string> friendships = new HashSet<string>();                       // "a|b", a < b
    static readonly HashSet<string> requests = new HashSet<string>();                          // "from|to"
    static readonly Dictionary<string, Lobby> lobbies = new Dictionary<string, Lobby>();        // host -> lobby
    static readonly Dictionary<string, Invite> inviteTo = new Dictionary<string, Invite>();     // "to|from" -> invite
    static readonly Dictionary<string, Dictionary<string, Save>> saves = new Dictionary<string, Dictionary<string, Save>>();
    static readonly Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();
    static readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static string files;
    static int lobbyCount;

    class Fail : Exception { public int Code; public Fail(int code, string text) : base(text) { Code = code; } }

    static void Main(string[] args)
    {
        files = Path.GetFullPath(args[1]);
        foreach (string a in args.Skip(2)) accounts[a.Substring(a.IndexOf('=') + 1)] = a.Substring(0, a.IndexOf('='));
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("QUABELOR Online stand-in on http://127.0.0.1:" + args[0] + "/");
        while (true) {
            var client = listener.AcceptTcpClient();
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Process(client));
        }
    }

    // One request and its answer on a connection, then the connection closes.
    class Exchange
    {
        public string Method, Path, Host;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public readonly NetworkStream Stream;

        public Exchange(TcpClient client)
        {
            Stream = client.GetStream();
            string[] first = Line().Split(' ');
            Method = first[0];
            Path = first[1].Split('?')[0];
            for (string line = Line(); line != ""; line = Line())
                Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
            Host = Headers.ContainsKey("Host") ? Headers["Host"] : "127.0.0.1";
            string length;
            if (Headers.TryGetValue("Content-Length", out length)) {
                Body = new byte[int.Parse(length)];
                for (int at = 0, read; at < Body.Length; at += read)
                    if ((read = Stream.Read(Body, at, Body.Length - at)) == 0) throw new IOException("The request ended early.");
            }
        }

        string Line()
        {
            var line = new StringBuilder();
            for (int b = Stream.ReadByte(); b != '\n'; b = Stream.ReadByte()) {
                if (b < 0) throw new IOException("The request ended early.");
                if (b != '\r') line.Append((char)b);
            }
            return line.ToString();
        }

        public void Reply(int status, string type, long length, string extra)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + (status < 300 ? "OK" : "Error") + "\r\nContent-Type: " + type +
                "\r\nContent-Length: " + length + "\r\nConnection: close\r\n" + extra + "\r\n");
            Stream.Write(head, 0, head.Length);
        }
    }

    // Downloads run side by side; the other calls take turns on the shared state.
    static void Process(TcpClient client)
    {
        using (client) {
            Exchange ex = null;
            try {
                ex = new Exchange(client);
                if (ex.Path.StartsWith("/files/")) ServeFile(ex, Uri.UnescapeDataString(ex.Path.Substring(7)));
                else lock (accounts) Handle(ex);
            } catch (Exception e) {
                Console.WriteLine((ex != null ? ex.Method + " " + ex.Path + ": " : "") + e.Message);
                try { Send(ex, e is Fail ? ((Fail)e).Code : 400, new Dictionary<string, object> { {"error", e.Message} }); } catch {}
            }
        }
    }

    static void Send(Exchange ex, int code, object body)
    {
        byte[] data = Encoding.UTF8.GetBytes(js.Serialize(body));
        ex.Reply(code, "application/json", data.Length, "");
        ex.Stream.Write(data, 0, data.Length);
    }

    static string Pair(string a, string b) { return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a; }

    static void Handle(Exchange ctx)
    {
        string method = ctx.Method, path = ctx.Path;
        if (path == "/releases") {
            string list = Path.Combine(files, "releases.json");
            Send(ctx, 200, js.DeserializeObject(File.Exists(list) ? File.ReadAllText(list) : "{\"releases\":[]}"));
            return;
        }
        if (path == "/launcher") {
            string exe = Path.Combine(files, "ZallaNex.exe");
            if (!File.Exists(exe)) throw new Fail(404, "No launcher is published.");
            Send(ctx, 200, new Dictionary<string, object> {
                {"version", AssemblyName.GetAssemblyName(exe).Version.ToString()},
                {"url", "http://" + ctx.Host + "/files/ZallaNex.exe"} });
            return;
        }

        string auth = ctx.Headers.ContainsKey("Authorization") ? ctx.Headers["Authorization"] : "", me;
        if (!auth.StartsWith("Bearer ") || !accounts.TryGetValue(auth.Substring(7), out me)) throw new Fail(401, "Sign in first.");
        seen[me] = DateTime.UtcNow;
        var body = new Dictionary<string, object>();
        if (ctx.Body.Length > 0)
            body = js.DeserializeObject(Encoding.UTF8.GetString(ctx.Body)) as Dictionary<string, object> ?? body;
        string other = body.ContainsKey("username") ? Convert.ToString(body["username"]) : null;
        var ok = new Dictionary<string, object>();

        if (method == "GET" && path == "/friends") {
            var mine = friendships.Select(p => p.Split('|')).Where(p => p.Contains(me)).Select(p => p[0] == me ? p[1] : p[0]);
            Send(ctx, 200, new Dictionary<string, object> {
                {"friends", mine.Select(f => new Dictionary<string, object> {
                    {"username", f}, {"online", seen.ContainsKey(f) && DateTime.UtcNow - seen[f] < TimeSpan.FromMinutes(1)},
                    {"level", 1}, {"status", lobbies.ContainsKey(f) ? "hosting a lobby" : "in the menu"},
                    {"badge", ""}, {"youtube", ""}, {"x", ""} }).ToArray()},
                {"requests", new Dictionary<string, object> {
                    {"incoming", requests.Where(r => r.EndsWith("|" + me)).Select(r => r.Split('|')[0]).ToArray()},
                    {"outgoing", requests.Where(r => r.StartsWith(me + "|")).Select(r => r.Split('|')[1]).ToArray()} }} });
        } else if (method == "POST" && path == "/friends/add") {
            if (!accounts.ContainsValue(other)) throw new Fail(404, "No player is called " + other + ".");
            if (other == me) throw new Fail(400, "That's you.");
            if (requests.Remove(other + "|" + me) || friendships.Contains(Pair(me, other))) friendships.Add(Pair(me, other));
            else requests.Add(me + "|" + other);
            Send(ctx, 200, new Dictionary<string, object> { {"state", friendships.Contains(Pair(me, other)) ? "friends" : "requested"} });
        } else if (method == "POST" && path == "/friends/accept") {
            if (!requests.Remove(other + "|" + me)) throw new Fail(404, other + " didn't ask to be friends.");
            friendships.Add(Pair(me, other));
            Send(ctx, 200, ok);
        } else if (method == "POST" && path == "/friends/remove") {
            friendships.Remove(Pair(me, other));
            requests.Remove(me + "|" + other);
            requests.Remove(other + "|" + me);
            Send(ctx, 200, ok);
        } else if (method == "POST" && path == "/friends/invite") {
            Lobby lobby;
            if (!lobbies.TryGetValue(me, out lobby)) throw new Fail(409, "Host a lobby first.");
            if (!friendships.Contains(Pair(me, other))) throw new Fail(403, other + " isn't your friend.");
            inviteTo[other + "|" + me] = new Invite { From = me, Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Lobby = lobby };
            Send(ctx, 200, ok);
        } else if (method == "GET" && path == "/invites") {
            Lobby hosting;
            lobbies.TryGetValue(me, out hosting);
            Send(ctx, 200, new Dictionary<string, object> {
                {"invites", inviteTo.Where(i => i.Key.StartsWith(me + "|")).Select(i => new Dictionary<string, object> {
                    {"from", i.Value.From}, {"created", i.Value.Created}, {"lobby", Short(i.Value.Lobby)} }).ToArray()},
                {"hosting", hosting == null ? null : Short(hosting)} });
        } else if (method == "POST" && path == "/invites/dismiss") {
            inviteTo.Remove(me + "|" + Convert.ToString(body["from"]));
            Send(ctx, 200, ok);
        } else if (method == "POST" && path == "/lobbies") {
            var lobby = new Lobby { Id = "L" + (++lobbyCount), Host = me, Mode = Convert.ToString(body["mode"]),
                                    Version = Convert.ToString(body["version"]), Address = Convert.ToString(body["address"]), Port = body["port"] };
            lobbies[me] = lobby;
            Send(ctx, 200, new Dictionary<string, object> { {"lobby", Short(lobby)} });
        } else if (method == "POST" && path.StartsWith("/lobbies/") && path.EndsWith("/join")) {
            string id = path.Substring(9, path.Length - 14);
            Lobby lobby = lobbies.Values.FirstOrDefault(l => l.Id == id);
            if (lobby == null) throw new Fail(404, "That lobby has closed.");
            Send(ctx, 200, new Dictionary<string, object> { {"lobby", new Dictionary<string, object> { {"address", lobby.Address}, {"port", lobby.Port} }} });
        } else if (path == "/saves" || path.StartsWith("/saves/")) {
            if (!saves.ContainsKey(me)) saves[me] = new Dictionary<string, Save>();
            var mine = saves[me];
            string name = path.Length > 7 ? Uri.UnescapeDataString(path.Substring(7)) : null;
            if (method == "GET" && name == null)
                Send(ctx, 200, new Dictionary<string, object> { {"saves", mine.Select(s => new Dictionary<string, object> {
                    {"name", s.Key}, {"modified", s.Value.Modified}, {"size", Convert.FromBase64String(s.Value.Data).Length} }).ToArray()} });
            else if (method == "GET") {
                if (!mine.ContainsKey(name)) throw new Fail(404, "No save called " + name + ".");
                Send(ctx, 200, new Dictionary<string, object> { {"name", name}, {"modified", mine[name].Modified}, {"data", mine[name].Data} });
            } else if (method == "POST" && name != null) {
                Convert.FromBase64String(Convert.ToString(body["data"]));
                mine[name] = new Save { Modified = Convert.ToInt64(body["modified"]), Data = Convert.ToString(body["data"]) };
                Send(ctx, 200, ok);
            } else throw new Fail(405, "Not a saves call.");
        } else throw new Fail(404, "No such call: " + method + " " + path);
    }

    static Dictionary<string, object> Short(Lobby l)
    {
        return new Dictionary<string, object> { {"id", l.Id}, {"mode", l.Mode}, {"version", l.Version} };
    }

    static void ServeFile(Exchange ex, string name)
    {
        string file = Path.GetFullPath(Path.Combine(files, name));
        if (!file.StartsWith(files + Path.DirectorySeparatorChar) || !File.Exists(file)) throw new Fail(404, "No such file.");
        var info = new FileInfo(file);
        string range, headers = "ETag: \"" + info.Length.ToString("x") + "-" + info.LastWriteTimeUtc.Ticks.ToString("x") + "\"\r\nAccept-Ranges: bytes\r\n";
        ex.Headers.TryGetValue("Range", out range);
        Console.WriteLine(ex.Method + " /files/" + name + (range != null ? " " + range : ""));
        long from = 0;
        if (range != null && range.StartsWith("bytes=")) {
            from = long.Parse(range.Substring(6).Split('-')[0]);
            if (from >= info.Length) { ex.Reply(416, "text/plain", 0, headers); return; }
            headers += "Content-Range: bytes " + from + "-" + (info.Length - 1) + "/" + info.Length + "\r\n";
        }
        ex.Reply(from > 0 ? 206 : 200, file.EndsWith(".zip") ? "application/zip" : "application/octet-stream", info.Length - from, headers);
        if (ex.Method != "HEAD") {
            using (var stream = File.OpenRead(file)) {
                stream.Seek(from, SeekOrigin.Begin);
                stream.CopyTo(ex.Stream);
            }
        }
    }
}

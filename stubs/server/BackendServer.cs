// Small working replacement of the app's backend (not the real server), on 127.0.0.1 only:
// the web API (createMsgResource2), the public and private message feeds, file storage and the
// LAN discovery answer. Everything it answers comes from its data folder:
//   users.txt                         "mobile key" a line: the registered users
//   storage/<StorageId>/posts/<key>   post JSON; a post with "to" is private to that mobile
//   storage/<StorageId>/files/<name>  attachments; storage/<anything> is served as it is
//   sent.jsonl                        every message sent, one JSON a line
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Backend
{
    public class BackendServer : IDisposable
    {
        public const string StorageId = "inst";
        readonly HttpListener listener = new HttpListener();
        readonly string dataDir;
        readonly UdpClient discovery;
        // The private feed's base changes each time the server starts; older bases answer 401.
        readonly string feedSecret = Guid.NewGuid().ToString("N").Substring(0, 8);

        public BackendServer(int port, string dataDir, int discoveryPort = 0)
        {
            this.dataDir = Path.GetFullPath(dataDir);
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            if (discoveryPort > 0) discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, discoveryPort));
        }

        public string BaseUrl { get; }
        public string ApiUrl => BaseUrl + "api/";
        public string StorageUrl => BaseUrl + "storage/";
        public string Name { get; set; } = "School Server";

        public void Start()
        {
            Directory.CreateDirectory(PostsDir);
            Directory.CreateDirectory(FilesDir);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    _ = Task.Run(() => Handle(context));
                }
            });
            if (discovery != null) Task.Run(Discover);
        }

        public void Dispose()
        {
            listener.Close();
            discovery?.Close();
        }

        string PostsDir => Path.Combine(dataDir, "storage", StorageId, "posts");
        string FilesDir => Path.Combine(dataDir, "storage", StorageId, "files");

        /// <summary>Answers HALLO with this server's name and URL.</summary>
        async Task Discover()
        {
            while (true)
            {
                UdpReceiveResult hallo;
                try { hallo = await discovery.ReceiveAsync(); } catch (Exception) { return; }
                if (Encoding.ASCII.GetString(hallo.Buffer) == "HALLO")
                {
                    var reply = Encoding.ASCII.GetBytes("vfm-server;found;" + Name + ";" + BaseUrl + "!plasu");
                    await discovery.SendAsync(reply, reply.Length, hallo.RemoteEndPoint);
                }
            }
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                if (path == "/api/createMsgResource2" && context.Request.HttpMethod == "POST")
                {
                    var input = JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()).AsObject();
                    Answer(response, Api(input));
                }
                else if (path.StartsWith("/feed/") && path.EndsWith("/v2/UsrVerified/m/index.de"))
                {
                    Answer(response, Feed(path.Split('/')[2], context.Request.QueryString["id"] ?? ""));
                }
                else if (path.StartsWith("/storage/"))
                {
                    var file = Path.GetFullPath(Path.Combine(dataDir, "storage", Uri.UnescapeDataString(path.Substring(9))));
                    if (!file.StartsWith(dataDir + Path.DirectorySeparatorChar) || !File.Exists(file)) throw new HttpError(404);
                    var bytes = File.ReadAllBytes(file);
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    throw new HttpError(404);
                }
            }
            catch (HttpError e)
            {
                response.StatusCode = e.Status;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.StatusCode = 400;
            }
            response.Close();
        }

        static void Answer(HttpListenerResponse response, JsonObject answer)
        {
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        class HttpError : Exception { public HttpError(int status) { Status = status; } public int Status { get; } }

        bool IsUser(string mobile, string key)
        {
            var users = Path.Combine(dataDir, "users.txt");
            return !string.IsNullOrEmpty(mobile) && File.Exists(users)
                && File.ReadAllLines(users).Select(l => l.Split(' ')).Any(u => u.Length >= 2 && u[0] == mobile && (key == null || u[1] == key));
        }

        JsonObject Api(JsonObject input)
        {
            string op = (string)input["op"], mobile = (string)input["mobileNo"], key = (string)input["key"];
            if (op == "getBaseIndexFromApk")
            {
                return new JsonObject { ["bi"] = DateTime.UtcNow.AddDays(-30).ToString("yyMMddHHmmss") };
            }
            if (!IsUser(mobile, key)) throw new HttpError(401);
            switch (op)
            {
                case "getLatestApkForRegisteredMobileNo2":
                    return new JsonObject { ["url"] = BaseUrl + "feed/" + feedSecret + "/", ["publicurl"] = BaseUrl + "feed/public/" };
                case "getPlan":
                    var answer = new JsonObject { ["sessionkey"] = Guid.NewGuid().ToString("N") };
                    var data = (string)input["b64Data"];
                    if (!string.IsNullOrEmpty(data))
                    {
                        var name = Guid.NewGuid().ToString("N");
                        File.WriteAllBytes(Path.Combine(FilesDir, name), Convert.FromBase64String(data));
                        answer["postresname"] = name;
                    }
                    return answer;
                case "sendmsg":
                    lock (this) File.AppendAllText(Path.Combine(dataDir, "sent.jsonl"), input.ToJsonString() + "\n");
                    Publish(input);
                    return new JsonObject();
            }
            throw new HttpError(400);
        }

        /// <summary>A sent message becomes a post of the public feed: type "2" as text, any other as a file.</summary>
        void Publish(JsonObject input)
        {
            var key = DateTime.UtcNow.ToString("yyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var post = new JsonObject
            {
                ["type"] = (string)input["msgType"] == "2" ? "1" : "2",
                ["v"] = "02",
                ["k"] = key,
                ["t"] = DateTime.UtcNow.ToString("o"),
                ["e"] = "b64",
                ["b"] = (string)input["msgTextB64"],
                ["u"] = (string)input["mobileNo"],
                ["by"] = (string)input["mobileNo"]
            };
            if ((string)input["msgType"] != "2")
            {
                post["R"] = (string)input["msgResId"];
                post["rN"] = (string)input["msgResName"];
                post["S"] = (string)input["msgResSize"];
            }
            File.WriteAllText(Path.Combine(PostsDir, key), post.ToJsonString());
        }

        /// <summary>The posts from the index token's time on, oldest first.</summary>
        JsonObject Feed(string feed, string id)
        {
            var parts = id.Split(';');
            string mobile = null, token = parts[0];
            if (feed != "public")
            {
                if (feed != feedSecret || parts.Length < 2 || !IsUser(parts[0], null)) throw new HttpError(401);
                mobile = parts[0];
                token = parts[1];
            }
            var items = new JsonArray();
            foreach (var file in Directory.GetFiles(PostsDir).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
            {
                var key = Path.GetFileName(file);
                var to = (string)JsonNode.Parse(File.ReadAllText(file))["to"];
                if (to == mobile && string.CompareOrdinal(key.PadRight(12).Substring(0, 12), token) >= 0)
                {
                    items.Add(new JsonObject { ["i"] = (mobile == null ? "" : "u;") + key + ";1" });
                }
            }
            return new JsonObject { ["v"] = items };
        }
    }

    public static class Program
    {
        /// <summary>dotnet run --project stubs/server -- port dataFolder [discoveryPort]</summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var data = args.Length > 1 ? args[1] : "server-data";
            var discoveryPort = args.Length > 2 ? int.Parse(args[2]) : 41221;
            using (var server = new BackendServer(port, data, discoveryPort))
            {
                server.Start();
                Console.WriteLine("Backend on " + server.BaseUrl + " (api " + server.ApiUrl + ", storage " + server.StorageUrl + ", storage id " + BackendServer.StorageId + "), data in " + Path.GetFullPath(data) + ", discovery on UDP 127.0.0.1:" + discoveryPort);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}

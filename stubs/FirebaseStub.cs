// Stand-in for the Firebase Realtime Database REST API, so that Dni_Remoto can run and be tested on this machine.
// It holds one JSON tree in memory. For a path ending in .json: GET answers that node (or null), PUT sets it and
// answers the body, POST adds a child under a new unique push key and answers {"name": "<key>"}, DELETE removes it
// and answers null. Such a request needs "Authorization: Bearer <token>" with a token that POST /token issued
// (as the OAuth2 token endpoint that stubs/credentials.json names), else 401 {"error": "Permission denied"}.
// Start: dotnet run --project stubs -- http://127.0.0.1:9000/
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace FirebaseStub
{
    public class Program
    {
        // The tree's root stands under the key "/" so that every node has a parent object
        private static readonly JsonObject tree = new();
        private static readonly HashSet<string> tokens = new();

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:9000/";
            Start(prefix);
            Console.WriteLine("🔥 Firebase Realtime Database stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string prefix)
        {
            HttpListener listener = new();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(() => Serve(listener));
        }

        private static async Task Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                string body = await new System.IO.StreamReader(context.Request.InputStream).ReadToEndAsync();
                int status = 200;
                string answer;
                try
                {
                    lock (tree)
                    {
                        if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/token")
                        {
                            string token = Guid.NewGuid().ToString("N");
                            // Tokens never lapse here despite expires_in 3600, whereas real OAuth2
                            // access tokens stop working once expired.
                            tokens.Add(token);
                            answer = new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 }.ToJsonString();
                        }
                        else if (!tokens.Contains(context.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? ""))
                        {
                            status = 401;
                            answer = new JsonObject { ["error"] = "Permission denied" }.ToJsonString();
                        }
                        else
                        {
                            answer = Handle(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, body);
                        }
                    }
                }
                catch (Exception ex) when (ex is JsonException || ex is ArgumentException)
                {
                    status = 400;
                    answer = new JsonObject { ["error"] = ex.Message }.ToJsonString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        private static string Handle(string method, string path, string body)
        {
            if (!path.EndsWith(".json"))
            {
                throw new ArgumentException("Paths must end in .json");
            }
            string[] keys = path[..^".json".Length].Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).Prepend("/").ToArray();

            switch (method)
            {
                case "GET":
                    return Parent(keys, false)?[keys[^1]]?.ToJsonString() ?? "null";
                case "PUT":
                    JsonNode? value = JsonNode.Parse(body);
                    Set(keys, value);
                    return value?.ToJsonString() ?? "null";
                case "POST":
                    // Push keys here are random hex, unlike Firebase's 20-character keys, which
                    // sort by creation time.
                    string key = "-" + Guid.NewGuid().ToString("N")[..19];
                    Set(keys.Append(key).ToArray(), JsonNode.Parse(body));
                    return new JsonObject { ["name"] = key }.ToJsonString();
                case "DELETE":
                    Set(keys, null);
                    return "null";
                default:
                    throw new ArgumentException("Method not supported: " + method);
            }
        }

        // Sets (or, for null, removes) the node at keys, creating the objects on its way
        private static void Set(string[] keys, JsonNode? value)
        {
            JsonObject? parent = Parent(keys, value != null);
            if (value == null)
            {
                parent?.Remove(keys[^1]);
            }
            else
            {
                // Empty objects are kept here, whether from a PUT of {} or left after a removal.
                // Firebase keeps no childless node and answers null for it.
                parent![keys[^1]] = value;
            }
        }

        private static JsonObject? Parent(string[] keys, bool create)
        {
            JsonObject node = tree;
            foreach (string key in keys[..^1])
            {
                if (node[key] is not JsonObject child)
                {
                    if (!create)
                    {
                        return null;
                    }
                    child = new JsonObject();
                    node[key] = child;
                }
                node = child;
            }
            return node;
        }
    }
}

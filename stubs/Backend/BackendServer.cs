// Stands for the hosted backend (sign-in, REST tables, RPC functions, file storage, the authorize-run and
// claude-proxy functions) and the AI proxy, which can't be had here. This file: the HTTP server on 127.0.0.1,
// its routes, and Main to run it alone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Ralsalio.Backend.Stub
{
    /// <summary>
    /// The backend and AI proxy stand-in: one server for both base URLs. Point the plug-in at it with
    /// RALSALIO_SUPABASE_URL = <see cref="BaseUrl"/> and RALSALIO_AI_PROXY_URL = <see cref="ProxyUrl"/>, set before
    /// the plug-in's classes first read them.
    /// </summary>
    public sealed class BackendServer : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOut = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly HttpListener _listener;
        private readonly BackendStore _store;

        /// <summary>http://127.0.0.1:PORT: the backend's base URL, and the AI proxy host's.</summary>
        public string BaseUrl { get; }

        /// <summary>The claude-proxy function's URL, as the plug-in's AI proxy literal has it.</summary>
        public string ProxyUrl => BaseUrl + "/functions/v1/claude-proxy";

        /// <summary>The seeded user's id, which is also its organization id.</summary>
        public string UserId => (string)_store.FirstUser["id"];
        public string UserEmail => (string)_store.FirstUser["email"];
        public string UserPassword => (string)_store.FirstUser["password"];

        /// <summary>Lifetime of access tokens issued from now on (negative: already expired).</summary>
        public TimeSpan AccessTokenLifetime
        {
            get { lock (_store) return _store.AccessTokenLifetime; }
            set { lock (_store) _store.AccessTokenLifetime = value; }
        }

        /// <summary>Starts a server on 127.0.0.1; port 0 picks a free one. The seed defaults to seed.json beside this assembly.</summary>
        public static BackendServer Start(int port = 0, string seedPath = null)
        {
            var store = BackendStore.Load(seedPath ?? Path.Combine(Path.GetDirectoryName(typeof(BackendServer).Assembly.Location), "seed.json"));
            for (int attempt = 0; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{p}/");
                try
                {
                    listener.Start();
                    return new BackendServer(listener, store, p);
                }
                catch (HttpListenerException) when (port == 0 && attempt < 5)
                {
                    listener.Close();
                }
            }
        }

        private BackendServer(HttpListener listener, BackendStore store, int port)
        {
            _listener = listener;
            _store = store;
            BaseUrl = $"http://127.0.0.1:{port}";
            Task.Run(AcceptLoop);
        }

        /// <summary>Sets the seeded organization's plan (billing is the server's alone: no HTTP route does this).</summary>
        public void SetPlan(string plan, int limit, DateTime? trialEndsUtc = null)
        {
            lock (_store) _store.SetPlan(UserId, plan, limit, trialEndsUtc);
        }

        /// <summary>The seeded organization's plan, runs counted so far and limit.</summary>
        public (string Plan, int Used, int Limit) GetUsage()
        {
            lock (_store)
            {
                var u = _store.Usage(UserId);
                return (u.Plan, u.Used, u.Limit);
            }
        }

        /// <summary>A copy of a table's rows, for tests to check what the plug-in wrote.</summary>
        public JsonArray Rows(string table)
        {
            lock (_store) return _store.Rows(table);
        }

        public void Stop()
        {
            if (!_listener.IsListening) return;
            _listener.Stop();
            _listener.Close();
        }

        public void Dispose() => Stop();

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private readonly struct Reply
        {
            public readonly int Status;
            public readonly byte[] Body;
            public readonly string Type;
            public Reply(int status, byte[] body, string type) { Status = status; Body = body; Type = type; }
            public static Reply Json(int status, JsonNode body) =>
                new Reply(status, body == null ? null : Encoding.UTF8.GetBytes(body.ToJsonString(JsonOut)), "application/json; charset=utf-8");
        }

        private void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                var request = ctx.Request;
                using var buffer = new MemoryStream();
                request.InputStream.CopyTo(buffer);
                lock (_store) reply = Route(request, buffer.ToArray());
            }
            catch (BackendError e)
            {
                // One error body carries both PostgREST's code and message fields and Storage's
                // error and statusCode fields, where each real service sends only its own shape.
                reply = Reply.Json(e.Status, new JsonObject { ["code"] = e.Code, ["message"] = e.Message, ["error"] = e.Code, ["statusCode"] = e.Status.ToString() });
            }
            catch (JsonException e)
            {
                reply = Reply.Json(400, new JsonObject { ["code"] = "PGRST102", ["message"] = "Invalid JSON body: " + e.Message });
            }
            catch (Exception e)
            {
                reply = Reply.Json(500, new JsonObject { ["code"] = "XX000", ["message"] = e.Message });
            }
            try
            {
                var response = ctx.Response;
                response.StatusCode = reply.Status;
                if (reply.Body != null)
                {
                    response.ContentType = reply.Type;
                    response.ContentLength64 = reply.Body.Length;
                    response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                }
                response.Close();
            }
            catch (Exception) { }
        }

        private Reply Route(HttpListenerRequest request, byte[] body)
        {
            string method = request.HttpMethod;
            string query = request.Url.Query;
            var seg = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            // Storage bodies are file bytes: the JSON body is read only by the routes that take one.
            JsonNode parsed = null;
            JsonNode Json() => parsed ??= body.Length == 0 ? null : JsonNode.Parse(body);

            // ---- auth: no bearer needed
            if (seg is ["auth", "v1", "token"] && method == "POST")
            {
                string grant = Param(query, "grant_type");
                var session = grant == "password" ? _store.SignIn((string)Json()?["email"], (string)Json()?["password"])
                    : grant == "refresh_token" ? _store.Refresh((string)Json()?["refresh_token"])
                    : throw new BackendError(400, "unsupported_grant_type", "unsupported grant_type");
                if (session != null) return Reply.Json(200, session);
                return grant == "password"
                    ? AuthError(400, "invalid_credentials", "Invalid login credentials")
                    : AuthError(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found");
            }
            if (seg is ["auth", "v1", "signup"] && method == "POST")
                return Reply.Json(200, _store.SignUp((string)Json()?["email"], (string)Json()?["password"]));

            // ---- a signed URL's plain GET: the token in it stands for the bearer
            if (seg is ["storage", "v1", "object", "sign", var signedBucket, _, ..] && method == "GET")
                return new Reply(200, _store.GetSigned(signedBucket, string.Join("/", seg.Skip(5)), Param(query, "token")), "application/octet-stream");

            var caller = _store.Authenticate(request.Headers["Authorization"]);
            if (caller == null)
                return Reply.Json(401, new JsonObject
                {
                    ["code"] = "PGRST301", ["message"] = "JWT expired or invalid",
                    ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "JWT expired or invalid" },
                });

            // ---- REST tables and RPC functions (a GET call's arguments come in its query string, a POST call's in its JSON body)
            if (seg is ["rest", "v1", "rpc", var function] && (method == "GET" || method == "POST"))
            {
                var args = method == "POST" ? Json() as JsonObject ?? new JsonObject()
                    : new JsonObject(query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                        .Select(p => KeyValuePair.Create(Uri.UnescapeDataString(p[0]), (JsonNode)Uri.UnescapeDataString(p.Length > 1 ? p[1] : ""))));
                var result = _store.Rpc(function, args, caller);
                return result == null ? new Reply(204, null, null) : Reply.Json(200, result);
            }
            if (seg is ["rest", "v1", var table])
            {
                var (status, result) = _store.Rest(method, table, query, request.Headers["Prefer"] ?? "", Json(), caller);
                return Reply.Json(status, result);
            }

            // ---- storage
            if (seg is ["storage", "v1", "object", "sign", var bucketToSign, _, ..] && method == "POST")
            {
                string path = string.Join("/", seg.Skip(5));
                string token = _store.Sign(bucketToSign, path, (int)(BackendStore.Num(Json()?["expiresIn"]) ?? 60));
                string url = $"/object/sign/{bucketToSign}/{string.Join("/", path.Split('/').Select(Uri.EscapeDataString))}?token={token}";
                return Reply.Json(200, new JsonObject { ["signedURL"] = url });
            }
            if (seg is ["storage", "v1", "object", var bucket, _, ..])
            {
                string path = string.Join("/", seg.Skip(4));
                switch (method)
                {
                    case "GET":
                        return new Reply(200, _store.GetObject(bucket, path), "application/octet-stream");
                    case "POST":
                    case "PUT":
                        _store.PutObject(bucket, path, body, method == "PUT" || request.Headers["x-upsert"] == "true");
                        return Reply.Json(200, new JsonObject { ["Key"] = bucket + "/" + path, ["Id"] = Guid.NewGuid().ToString() });
                    case "DELETE":
                        _store.DeleteObject(bucket, path);
                        return Reply.Json(200, new JsonObject { ["message"] = "Successfully deleted" });
                }
            }

            // ---- edge functions
            if (seg is ["functions", "v1", "authorize-run"] && method == "POST")
            {
                var u = _store.Usage(caller.OrgId);
                if (u.Reason != null)
                    return Reply.Json(403, new JsonObject { ["allowed"] = false, ["plan"] = u.Plan, ["used"] = u.Used, ["limit"] = u.Limit, ["reason"] = u.Reason });
                return Reply.Json(200, new JsonObject
                {
                    ["allowed"] = true, ["plan"] = u.Plan, ["used"] = _store.Consume(caller.OrgId), ["limit"] = u.Limit,
                    ["reason"] = null, ["reservation_id"] = Guid.NewGuid().ToString(),
                });
            }
            if (seg is ["functions", "v1", "claude-proxy"] && method == "POST")
            {
                var u = _store.Usage(caller.OrgId);
                if (u.Reason != null)
                    return Reply.Json(403, new JsonObject
                    {
                        ["error"] = new JsonObject { ["type"] = u.Reason, ["message"] = u.Reason },
                        ["reason"] = u.Reason, ["plan"] = u.Plan, ["used"] = u.Used, ["limit"] = u.Limit,
                    });
                string text = AiProxy.Answer(Json().AsObject());
                if (text == null)
                    return Reply.Json(400, new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = "invalid_request_error", ["message"] = "The prompt is neither a layer mapping nor a template metadata request." } });
                _store.Consume(caller.OrgId);
                return Reply.Json(200, new JsonObject
                {
                    ["id"] = "msg_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant", ["model"] = (string)Json()["model"],
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                    ["stop_reason"] = "end_turn",
                });
            }

            return Reply.Json(404, new JsonObject { ["code"] = "not_found", ["message"] = $"No route for {method} {request.Url.AbsolutePath}" });
        }

        private static Reply AuthError(int status, string code, string message) =>
            Reply.Json(status, new JsonObject { ["code"] = status, ["error_code"] = code, ["msg"] = message, ["error"] = "invalid_grant", ["error_description"] = message });

        private static string Param(string query, string name) =>
            query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0] == name)
                .Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();

        /// <summary>Runs the server alone: dotnet run --project stubs/Backend -- [port]</summary>
        public static void Main(string[] args)
        {
            using var server = Start(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine($"Backend and AI proxy stand-in listening on {server.BaseUrl}");
            Console.WriteLine($"  RALSALIO_SUPABASE_URL={server.BaseUrl}");
            Console.WriteLine($"  RALSALIO_AI_PROXY_URL={server.ProxyUrl}");
            Console.WriteLine($"  user {server.UserEmail} / {server.UserPassword}");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
        }
    }
}

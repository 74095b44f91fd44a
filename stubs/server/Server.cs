// Stand-in of the MeetGuard server and of the Meet call, for running and testing the client
// without them: an HttpListener on 127.0.0.1 that answers the client's API from the sessions in
// sessions.json (beside this program) and from its command line, and prints one line per event.
// Usage: Server.exe PORT [MIN_CLIENT_VERSION] [LATEST_VERSION] [SEVERITY] [RELEASE_NOTES]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace MeetGuard.Stubs;

internal sealed class Session
{
    public string code { get; set; } = "";
    public string title { get; set; } = "";
    public string status { get; set; } = "ACTIVE";
    public string meetingCode { get; set; } = "";
    public Dictionary<string, string> Participants { get; } = new(); // token -> nome
}

internal static class Server
{
    private static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string minVersion = args.Length > 1 ? args[1] : "1.0";
        string latest = args.Length > 2 ? args[2] : "2.0";
        string severity = args.Length > 3 ? args[3] : "info";
        string notes = args.Length > 4 ? args[4] : "";
        string root = $"http://127.0.0.1:{port}";
        string downloadUrl = $"{root}/download/{latest}";

        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sessions.json");
        var sessions = JsonSerializer.Deserialize<List<Session>>(File.ReadAllText(file))!
            .ToDictionary(s => s.code, StringComparer.OrdinalIgnoreCase);

        var listener = new HttpListener();
        listener.Prefixes.Add(root + "/");
        listener.Start();
        Console.WriteLine($"LISTENING {root}");

        while (true)
        {
            var ctx = listener.GetContext();
            try { Handle(ctx); }
            catch (Exception ex)
            {
                try { Reply(ctx, 400, new { error = "bad_request", message = ex.Message }); }
                catch (Exception) { } // the answer was already sent
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string[] parts = req.Url.AbsolutePath.Trim('/').Split('/');
            JsonElement body = req.HasEntityBody
                ? JsonDocument.Parse(new StreamReader(req.InputStream).ReadToEnd()).RootElement
                : default;

            if (req.HttpMethod == "GET" && parts.Length == 2 && parts[0] == "meet")
            {
                string meetingCode = parts[1];
                Page(ctx, $"Meet – {meetingCode}", $"<p>Riunione {meetingCode}</p><a href=\"/left\">Abbandona la chiamata</a>");
                return;
            }
            if (req.HttpMethod == "GET" && parts[0] == "left")
            {
                Page(ctx, "Hai abbandonato la chiamata", "<p>Hai abbandonato la chiamata.</p>");
                return;
            }
            if (req.HttpMethod == "GET" && string.Join("/", parts) == "api/version/latest")
            {
                string current = req.QueryString["current"] ?? "0";
                Reply(ctx, 200, new
                {
                    updateAvailable = ParseVersion(current) < ParseVersion(latest),
                    severity, latestVersion = latest, releaseNotes = notes, downloadUrl
                });
                return;
            }
            if (parts.Length < 3 || parts[0] != "api" || parts[1] != "sessions" || !sessions.TryGetValue(parts[2], out var s))
            {
                Reply(ctx, 404, new { error = "not_found" });
                return;
            }
            string action = req.HttpMethod + " " + (parts.Length > 3 ? parts[3] : "");
            lock (s)
            {
                string? token = req.Headers["Authorization"]?.Replace("Bearer ", "");
                s.Participants.TryGetValue(token ?? "", out var participant);
                switch (action)
                {
                    case "GET ":
                        Reply(ctx, 200, new { status = s.status, s.title });
                        break;
                    case "POST join":
                        string version = body.GetProperty("clientVersion").GetString()!;
                        if (ParseVersion(version) < ParseVersion(minVersion))
                        {
                            Console.WriteLine($"JOIN REFUSED {s.code} {version}");
                            Reply(ctx, 400, new { error = "client_outdated", message = $"La versione {version} non è più supportata: serve almeno la {minVersion}.", downloadUrl });
                            break;
                        }
                        string newToken = Guid.NewGuid().ToString("N");
                        string name = body.GetProperty("fullName").GetString()!;
                        s.Participants[newToken] = name;
                        Console.WriteLine($"JOIN {s.code} {name} <{body.GetProperty("email").GetString()}> {body.GetProperty("platform").GetString()} {version}");
                        Reply(ctx, 200, new { meetLink = $"{root}/meet/{s.meetingCode}", userToken = newToken, sessionTitle = s.title });
                        break;
                    case "POST heartbeat" when participant != null:
                        var violations = body.GetProperty("violations").EnumerateArray()
                            .Select(v => $"{v.GetProperty("type").GetString()}({v.GetProperty("detail").GetString()})");
                        Console.WriteLine($"HEARTBEAT {s.code} {participant} lockdown={body.GetProperty("lockdownActive")} meet={body.GetProperty("meetConnected")} violations: {string.Join(", ", violations)}");
                        Reply(ctx, 200, new { status = s.status });
                        break;
                    case "POST leave" when participant != null:
                        Console.WriteLine($"LEAVE {s.code} {participant} {body.GetProperty("reason").GetString()}");
                        s.Participants.Remove(token!);
                        Reply(ctx, 200, new { ok = true });
                        break;
                    case "POST end":
                        s.status = "ENDED";
                        Console.WriteLine($"END {s.code}");
                        Reply(ctx, 200, new { status = s.status });
                        break;
                    case "POST heartbeat" or "POST leave":
                        Reply(ctx, 401, new { error = "invalid_token" });
                        break;
                    default:
                        Reply(ctx, 404, new { error = "not_found" });
                        break;
                }
            }
        }
    }

    private static Version ParseVersion(string v) => Version.Parse(v.Split('-')[0]);

    private static void Reply(HttpListenerContext ctx, int status, object body) =>
        Send(ctx, status, "application/json", JsonSerializer.Serialize(body));

    private static void Page(HttpListenerContext ctx, string title, string content) =>
        Send(ctx, 200, "text/html; charset=utf-8", $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>{content}</body></html>");

    private static void Send(HttpListenerContext ctx, int status, string type, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}

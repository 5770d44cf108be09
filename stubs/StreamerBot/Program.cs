// Stand-in for Streamer.bot's WebSocket server (websocket-sharp's WebSocketServer): sends Hello
// (with a salt and challenge when a password is set), checks Authenticate, answers Subscribe and
// DoAction, and sends typed events to the clients that subscribed to them.
// Options: --port N (8080), --password P, --no-hello.
// Typed lines: twitch TYPE {json data} | custom {json data} | close
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

internal static class Program
{
    internal static string Password = "";
    internal static bool SendHello = true;

    private static int Main(string[] args)
    {
        int port = 8080;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--password") Password = args[++i];
            else if (args[i] == "--no-hello") SendHello = false;
        }

        WebSocketServer server = new WebSocketServer(port);
        server.AddWebSocketService<Session>("/");
        server.Start();
        Console.WriteLine($"[StreamerBot] Listening on ws://127.0.0.1:{port}/" + (Password != "" ? " (authentication enforced)" : "") + (SendHello ? "" : " (no Hello)"));

        string line;
        // Events come from typed console lines rather than from a live platform connection, and
        // each one goes only to sessions that subscribed to its source and type.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            try
            {
                if (line == "close")
                {
                    foreach (string id in server.WebSocketServices["/"].Sessions.IDs.ToList()) server.WebSocketServices["/"].Sessions.CloseSession(id, CloseStatusCode.Away, "Server closed the connection");
                    Console.WriteLine("[StreamerBot] Closed all clients.");
                }
                else if (line.StartsWith("twitch "))
                {
                    string[] parts = line.Split(new[] { ' ' }, 3);
                    Broadcast(server, "Twitch", parts[1], parts.Length > 2 ? JObject.Parse(parts[2]) : new JObject());
                }
                else if (line.StartsWith("custom"))
                {
                    string data = line.Substring(6).Trim();
                    Broadcast(server, "General", "Custom", data.Length > 0 ? JObject.Parse(data) : new JObject());
                }
                else if (line.Length > 0)
                {
                    Console.WriteLine("[StreamerBot] Unknown line. Type: twitch TYPE {json} | custom {json} | close");
                }
            }
            catch (JsonException ex)
            {
                Console.WriteLine("[StreamerBot] Bad JSON: " + ex.Message);
            }
        }
        server.Stop();
        return 0;
    }

    private static void Broadcast(WebSocketServer server, string source, string type, JObject data)
    {
        JObject message = new JObject
        {
            ["timeStamp"] = DateTime.UtcNow.ToString("o"),
            ["event"] = new JObject { ["source"] = source, ["type"] = type },
            ["data"] = data
        };
        int sent = 0;
        foreach (Session session in server.WebSocketServices["/"].Sessions.Sessions.OfType<Session>().Where(s => s.IsSubscribed(source, type)))
        {
            session.SendText(message.ToString(Formatting.None));
            sent++;
        }
        Console.WriteLine($"[StreamerBot] Sent {source}.{type} to {sent} client(s).");
    }

    internal static string Hash(string text)
    {
        using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }
}

internal class Session : WebSocketBehavior
{
    private readonly Dictionary<string, HashSet<string>> _subscriptions = new Dictionary<string, HashSet<string>>();
    private string _salt;
    private string _challenge;
    private bool _authenticated;

    internal bool IsSubscribed(string source, string type)
    {
        lock (_subscriptions) return _subscriptions.TryGetValue(source, out HashSet<string> types) && types.Contains(type);
    }

    internal void SendText(string text) => Send(text);

    protected override void OnOpen()
    {
        Console.WriteLine("[StreamerBot] Client connected.");
        _authenticated = Program.Password == "";
        // With --no-hello no Hello is sent on connect, unlike Streamer.bot, which sends one; the
        // session still starts out authenticated when no password is set.
        if (!Program.SendHello) return;
        JObject hello = new JObject
        {
            ["request"] = "Hello",
            ["id"] = "0",
            ["info"] = new JObject { ["name"] = "Streamer.bot stand-in", ["version"] = "1.0.0" }
        };
        if (Program.Password != "")
        {
            _salt = Guid.NewGuid().ToString("N");
            _challenge = Guid.NewGuid().ToString("N");
            hello["authentication"] = new JObject { ["salt"] = _salt, ["challenge"] = _challenge };
        }
        Send(hello.ToString(Formatting.None));
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        Console.WriteLine("[StreamerBot] <- " + e.Data);
        JObject request;
        try
        {
            request = JObject.Parse(e.Data);
        }
        catch (JsonException)
        {
            return;
        }
        string id = (string)request["id"];
        switch ((string)request["request"])
        {
            case "Authenticate":
                string expected = Program.Hash(Program.Hash(Program.Password + _salt) + _challenge);
                if ((string)request["authentication"] == expected)
                {
                    _authenticated = true;
                    Reply(id, "ok");
                    Console.WriteLine("[StreamerBot] Client authenticated.");
                }
                else
                {
                    Reply(id, "error", "Authentication failed");
                    Console.WriteLine("[StreamerBot] Authentication failed; closing the connection.");
                    Sessions.CloseSession(ID, CloseStatusCode.PolicyViolation, "Authentication failed");
                }
                break;
            case "Subscribe" when _authenticated:
                lock (_subscriptions)
                {
                    foreach (JProperty source in ((JObject)request["events"]).Properties())
                    {
                        if (!_subscriptions.TryGetValue(source.Name, out HashSet<string> types)) _subscriptions[source.Name] = types = new HashSet<string>();
                        types.UnionWith(source.Value.Values<string>());
                    }
                }
                Console.WriteLine("[StreamerBot] Subscribed: " + request["events"].ToString(Formatting.None));
                Reply(id, "ok");
                break;
            case "DoAction" when _authenticated:
                // DoAction only logs the action and replies ok, while Streamer.bot runs the named
                // action.
                Console.WriteLine($"[StreamerBot] DoAction '{request["action"]?["name"]}' args {request["args"]?.ToString(Formatting.None)}");
                Reply(id, "ok");
                break;
            default:
                Reply(id, "error", _authenticated ? "Unknown request" : "Authentication required");
                break;
        }
    }

    private void Reply(string id, string status, string error = null)
    {
        JObject reply = new JObject { ["id"] = id, ["status"] = status };
        if (error != null) reply["error"] = error;
        Send(reply.ToString(Formatting.None));
    }
}

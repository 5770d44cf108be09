using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimTwitch.Configuration;
using WebSocketSharp;

namespace ValheimTwitch.Networking
{
    /// <summary>
    /// Connects to the Streamer.bot WebSocket server (Streamer.bot 1.0 protocol),
    /// authenticates with SHA256 challenge/response, and subscribes to the Twitch and
    /// General.Custom events the mod reacts to.
    /// </summary>
    public class StreamerBotClient
    {
        /// <summary>
        /// WaitingReconnect is left only by Tick once _reconnectAt passes. Closed is not terminal:
        /// an explicit Connect call still builds a new socket.
        /// </summary>
        private enum ClientState
        {
            Disconnected,
            Connecting,
            Connected,
            WaitingReconnect,
            Closed
        }

        private readonly ModConfig _config;

        private WebSocket _ws;
        private ClientState _state = ClientState.Disconnected;
        /// <summary>
        /// Connect resets all of these per-connection flags, so every connection goes through
        /// Hello, then Authenticate, then Subscribe again.
        /// </summary>
        private bool _closing;
        private bool _helloSeen;
        private bool _authenticated;
        /// <summary>
        /// _subscribeSent is set when the request is queued, and _subscribed only when the server
        /// answers "ok". Both the Hello path and the grace-period path in Tick check the first
        /// flag, so Subscribe is sent at most once per connection.
        /// </summary>
        private bool _subscribeSent;
        private bool _subscribed;
        /// <summary>
        /// Keeps OnClosed from scheduling a reconnect that would retry the same rejected password.
        /// </summary>
        private bool _authFailed;
        private string _authRequestId;
        private string _subscribeRequestId;
        /// <summary>
        /// Both timestamps use realtimeSinceStartup, so the game's time scale does not affect them.
        /// </summary>
        private float _connectedAt;
        private float _reconnectAt;

        public event Action<StreamerBotEvent> EventReceived;

        /// <summary>
        /// Filled from any thread by QueueSend and emptied on the main thread by Tick, always under
        /// _sendLock.
        /// </summary>
        private readonly Queue<string> _sendQueue = new Queue<string>();
        private readonly object _sendLock = new object();
        /// <summary>
        /// The System prefix is needed because UnityEngine.Random is also in scope.
        /// </summary>
        private readonly System.Random _idRandom = new System.Random();

        public StreamerBotClient(ModConfig config)
        {
            _config = config;
        }

        public bool IsConnected
        {
            get { return _state == ClientState.Connected; }
        }

        public bool IsAuthenticated
        {
            get { return _authenticated; }
        }

        public bool IsSubscribed
        {
            get { return _subscribed; }
        }

        /// <summary>Invokes a Streamer.bot action by name with optional named arguments.</summary>
        public bool DoAction(string actionName, JObject args)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return false;
            }
            // This gates on the Subscribe request being queued, not acknowledged. A true result
            // means the action was queued, not that it was delivered.
            if (_state != ClientState.Connected || !_subscribeSent)
            {
                return false;
            }

            // A null args is sent as an empty object.
            JObject request = new JObject
            {
                ["request"] = "DoAction",
                ["id"] = NextId(),
                ["action"] = new JObject { ["name"] = actionName },
                ["args"] = args ?? new JObject()
            };
            QueueSend(request.ToString(Newtonsoft.Json.Formatting.None));
            return true;
        }

        /// <summary>
        /// Connects to the WebSocket server asynchronously. The WebSocket-Sharp events are
        /// forwarded to the Unity main thread through <see cref="MainThreadDispatcher"/>, so
        /// every handler here -- including plugin callbacks subscribed to
        /// <see cref="EventReceived"/> -- runs on the main thread and may call Unity APIs.
        /// </summary>
        public void Connect()
        {
            // The state is set to Connecting before ConnectAsync below, so a second call during
            // the handshake returns here.
            if (_state == ClientState.Connecting || _state == ClientState.Connected)
            {
                return;
            }

            _closing = false;
            _helloSeen = false;
            _authenticated = false;
            _subscribeSent = false;
            _subscribed = false;
            _authFailed = false;
            _authRequestId = null;
            _subscribeRequestId = null;

            string url = string.Format("ws://{0}:{1}/", _config.WebSocketHost.Value, _config.WebSocketPort.Value);
            _ws = new WebSocket(url);
            // Socket callbacks arrive on websocket-sharp threads. Binary frames are decoded as
            // UTF-8 so the parser always receives text.
            _ws.OnOpen += (sender, args) => MainThreadDispatcher.Enqueue(OnOpen);
            _ws.OnMessage += (sender, args) => MainThreadDispatcher.Enqueue(() => OnMessage(args.IsText ? args.Data : Encoding.UTF8.GetString(args.RawData)));
            _ws.OnClose += (sender, args) => MainThreadDispatcher.Enqueue(() => OnClosed(args.Code, args.Reason));
            _ws.OnError += (sender, args) => MainThreadDispatcher.Enqueue(() => OnError(args.Message));

            _state = ClientState.Connecting;
            LogInfo(string.Format("Connecting to Streamer.bot at {0}:{1} ...", _config.WebSocketHost.Value, _config.WebSocketPort.Value));
            _ws.ConnectAsync();
        }

        /// <summary>
        /// Closes the WebSocket connection gracefully during mod shutdown. Flips the state to
        /// Closed first, so a close race cannot trigger a reconnect.
        /// </summary>
        public void Close()
        {
            if (_ws == null || _state == ClientState.Closed)
            {
                _state = ClientState.Closed;
                return;
            }

            // _closing must be set before CloseAsync. The OnClose callback that follows runs later
            // on the main thread and must take the no-reconnect branch.
            _closing = true;
            _state = ClientState.Closed;
            try
            {
                _ws.CloseAsync(CloseStatusCode.Normal, "ValheimTwitch shutdown");
            }
            catch (Exception ex)
            {
                LogWarn("Error while closing the WebSocket: " + ex.Message);
            }
            // Connect does not clear the queue, so pending requests are dropped here rather than
            // sent on a later connection.
            lock (_sendLock)
            {
                _sendQueue.Clear();
            }
            LogInfo("Disconnected from Streamer.bot (graceful shutdown).");
        }

        public void Tick()
        {
            // Tick is the only place requests are actually written to the socket, so nothing goes
            // out unless it is called every frame.
            DrainSendQueue();

            // Returns right after reconnecting; the Hello grace check starts from the new OnOpen
            // time.
            if (_state == ClientState.WaitingReconnect && UnityEngine.Time.realtimeSinceStartup >= _reconnectAt)
            {
                Connect();
                return;
            }

            // Some older Streamer.bot builds do not send the Hello message, so subscribe
            // after a short grace period.
            if (_state == ClientState.Connected && !_helloSeen && !_subscribeSent
                && UnityEngine.Time.realtimeSinceStartup - _connectedAt > 3f)
            {
                // For example, if the socket opened at 10.0 s, this fires on the first Tick after
                // 13.0 s.
                LogInfo("No Hello message received; assuming a legacy Streamer.bot server.");
                QueueSubscribe();
            }
        }

        private void OnOpen()
        {
            _state = ClientState.Connected;
            // This timestamp starts the 3-second Hello grace period checked in Tick.
            _connectedAt = UnityEngine.Time.realtimeSinceStartup;
            LogInfo("WebSocket connection opened; waiting for Hello message...");
        }

        private void OnMessage(string raw)
        {
            if (_config.WebSocketDebugLogging.Value)
            {
                LogDebug("<- " + raw);
            }

            ParsedStreamerBotMessage parsed;
            if (!StreamerBotEventParser.TryParse(raw, out parsed))
            {
                LogWarn("Received a malformed or unrecognised message from Streamer.bot; ignoring it.");
                return;
            }

            // The parser sets exactly one of Hello, Response or Event, tested in that order.
            if (parsed.IsHello)
            {
                HandleHello(parsed.Hello);
            }
            else if (parsed.Response != null)
            {
                HandleResponse(parsed.Response);
            }
            else if (parsed.Event != null)
            {
                // Events are raised as soon as they parse, without waiting for the Subscribe
                // acknowledgement.
                EventReceived?.Invoke(parsed.Event);
            }
        }

        private void HandleHello(StreamerBotHello hello)
        {
            _helloSeen = true;
            LogInfo("Connected to Streamer.bot instance '" + (hello.InstanceName ?? "unknown") + "' (version " + (hello.Version ?? "unknown") + ").");

            // Authentication is attempted only when Hello carries both a salt and a challenge.
            if (hello.Salt != null && hello.Challenge != null)
            {
                if (string.IsNullOrEmpty(_config.WebSocketPassword.Value))
                {
                    LogWarn("Streamer.bot requires WebSocket authentication but no password is configured. Set [WebSocket] Password in BepInEx/config/TelvoNia.ValheimTwitch.cfg.");
                    // Subscribes without authenticating. If the server rejects it, HandleResponse
                    // logs the rejected Subscribe.
                    QueueSubscribe();
                }
                else
                {
                    // The id is kept so HandleResponse can recognise the Authenticate reply.
                    _authRequestId = NextId();
                    JObject auth = new JObject
                    {
                        ["request"] = "Authenticate",
                        ["id"] = _authRequestId,
                        ["authentication"] = ComputeAuthentication(_config.WebSocketPassword.Value, hello.Salt, hello.Challenge)
                    };
                    QueueSend(auth.ToString(Newtonsoft.Json.Formatting.None));
                }
            }
            else
            {
                QueueSubscribe();
            }
        }

        private void HandleResponse(StreamerBotResponse response)
        {
            // Status is compared case-insensitively, and any value other than "ok" is treated as a
            // failure.
            bool ok = string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase);

            if (response.Id == _authRequestId)
            {
                if (ok)
                {
                    _authenticated = true;
                    LogInfo("Authenticated with Streamer.bot.");
                    QueueSubscribe();
                }
                else
                {
                    // Must be set before Close. OnClosed then stays Closed instead of scheduling a
                    // reconnect.
                    _authFailed = true;
                    LogError("Streamer.bot WebSocket authentication failed. Check [WebSocket] Password in BepInEx/config/TelvoNia.ValheimTwitch.cfg.");
                    Close();
                }
            }
            else if (response.Id == _subscribeRequestId)
            {
                if (ok)
                {
                    _subscribed = true;
                    LogInfo("Subscribed to Streamer.bot events (Twitch + General.Custom).");
                }
                else
                {
                    LogError(string.Format("Subscribe request rejected by Streamer.bot: {0}", response.Raw));
                }
            }
            else if (!ok)
            {
                // Replies to DoAction and other requests are only logged, and only on error.
                LogWarn(string.Format("Streamer.bot reported an error for request '{0}': {1}", response.Id, response.Raw));
            }
        }

        private void OnClosed(ushort code, string reason)
        {
            if (_closing || _authFailed)
            {
                _state = ClientState.Closed;
                return;
            }

            LogWarn(string.Format("WebSocket connection to Streamer.bot closed (code {0}", code) + (string.IsNullOrEmpty(reason) ? ")." : ": " + reason + ")."));
            if (_config.WebSocketAutoReconnect.Value)
            {
                _state = ClientState.WaitingReconnect;
                // The delay is in seconds. For example, a delay of 5 with a close at 100.0 s
                // reconnects on the first Tick at or after 105.0 s.
                _reconnectAt = UnityEngine.Time.realtimeSinceStartup + _config.WebSocketReconnectDelay.Value;
                LogInfo(string.Format("Reconnecting in {0} seconds...", _config.WebSocketReconnectDelay.Value));
            }
            else
            {
                _state = ClientState.Closed;
            }
        }

        private void OnError(string message)
        {
            // Only logs; all state changes are handled in OnClosed.
            LogWarn("WebSocket error: " + message);
        }

        private void QueueSubscribe()
        {
            // Only the first call per connection sends; Connect resets the flag.
            if (_subscribeSent)
            {
                return;
            }
            _subscribeSent = true;
            _subscribeRequestId = NextId();
            JObject subscribe = new JObject
            {
                ["request"] = "Subscribe",
                ["id"] = _subscribeRequestId,
                ["events"] = new JObject
                {
                    ["Twitch"] = new JArray(StreamerBotEventParser.SubscribedTwitchEvents),
                    ["General"] = new JArray("Custom")
                }
            };
            QueueSend(subscribe.ToString(Newtonsoft.Json.Formatting.None));
        }

        private void QueueSend(string json)
        {
            lock (_sendLock)
            {
                _sendQueue.Enqueue(json);
            }
        }

        private void DrainSendQueue()
        {
            lock (_sendLock)
            {
                while (_sendQueue.Count > 0)
                {
                    // Each payload is dequeued before sending, so one that throws is logged and
                    // dropped, not retried.
                    string payload = _sendQueue.Dequeue();
                    if (_config.WebSocketDebugLogging.Value)
                    {
                        LogDebug(string.Format("-> (outgoing request, {0} bytes)", payload.Length));
                    }
                    try
                    {
                        _ws?.Send(payload);
                    }
                    catch (Exception ex)
                    {
                        LogWarn("Failed to send WebSocket message: " + ex.Message);
                    }
                }
            }
        }

        private string NextId()
        {
            // Random.Next excludes the upper bound, so ids run from "vt-100000" to "vt-999998".
            return "vt-" + _idRandom.Next(100000, 999999).ToString();
        }

        /// <summary>
        /// The salt and challenge come from Hello; all strings are UTF-8 encoded before hashing.
        /// ComputeHash starts fresh on each call, so one SHA256 instance serves both steps.
        /// </summary>
        private static string ComputeAuthentication(string password, string salt, string challenge)
        {
            // SHA256( b64(SHA256(password + salt)) + challenge ), both base64-encoded.
            using (var sha = new SHA256Managed())
            {
                string secret = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret + challenge)));
            }
        }

        private void LogInfo(string message) { ValheimTwitchPlugin.Log.LogInfo("[StreamerBot] " + message); }
        private void LogWarn(string message) { ValheimTwitchPlugin.Log.LogWarning("[StreamerBot] " + message); }
        private void LogError(string message) { ValheimTwitchPlugin.Log.LogError("[StreamerBot] " + message); }
        private void LogDebug(string message) { ValheimTwitchPlugin.Log.LogDebug("[StreamerBot] " + message); }
    }
}

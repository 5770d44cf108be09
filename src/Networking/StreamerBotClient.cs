/*
 * Keeps one WebSocket session with a Streamer.bot server and runs its handshake. After the socket
 * opens, the client waits for a Hello message, answers an authentication challenge if the Hello
 * carries one, and then sends a single Subscribe request; DoAction is refused until that Subscribe
 * has been queued. Socket callbacks are re-posted through MainThreadDispatcher, and outgoing JSON
 * waits in a locked queue that only Tick drains. The owner must therefore call Tick regularly, or
 * nothing is sent and neither reconnects nor the no-Hello fallback happen. Responses are matched
 * to requests by stored ids, and parsed events are forwarded through EventReceived.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimTwitch.Configuration;
using WebSocketSharp;

namespace ValheimTwitch.Networking
{
    public class StreamerBotClient
    {
        private readonly ModConfig _config;
        /// <summary>
        /// Guards _sendQueue, which QueueSend fills and which DrainSendQueue and Close empty.
        /// </summary>
        private readonly object _sendLock = new object();
        private readonly Queue<string> _sendQueue = new Queue<string>();
        /// <summary>
        /// Used only by NextId to make request ids.
        /// </summary>
        private readonly System.Random _idRandom = new System.Random();

        private WebSocket _ws;
        private ClientState _state = ClientState.Disconnected;
        /// <summary>
        /// Set by Close so that the OnClosed callback which follows ends in Closed instead of
        /// scheduling a reconnect.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// Tick reads this to tell a server that never sent Hello from one that did.
        /// </summary>
        private bool _helloSeen;
        private bool _authenticated;
        /// <summary>
        /// Set when the Subscribe request is queued, not when it is acknowledged. DoAction and
        /// QueueSubscribe check this flag, while _subscribed waits for the reply.
        /// </summary>
        private bool _subscribeSent;
        private bool _subscribed;
        /// <summary>
        /// Set when Streamer.bot rejects Authenticate, so the close that follows does not lead to a
        /// reconnect.
        /// </summary>
        private bool _authFailed;
        /// <summary>
        /// Together with _authenticated, this lets OnClosed blame the password when the server
        /// drops the link while an Authenticate request is still unanswered.
        /// </summary>
        private bool _authSent;
        private string _authRequestId;
        private string _subscribeRequestId;
        /// <summary>
        /// Taken in OnOpen; Tick measures the three-second Hello timeout from this value.
        /// </summary>
        private float _connectedAt;
        private float _reconnectAt;

        public event Action<StreamerBotEvent> EventReceived;

        public bool IsConnected => _state == ClientState.Connected;
        public bool IsAuthenticated => _authenticated;
        public bool IsSubscribed => _subscribed;
        public string LastError { get; private set; }

        /// <summary>
        /// Checks states in priority order. A connection whose Subscribe has not been acknowledged,
        /// or not yet sent, reads as "subscribing".
        /// </summary>
        public string DescribeStatus()
        {
            string endpoint = $"{_config.WebSocketHost.Value}:{_config.WebSocketPort.Value}";
            if (IsConnected && _subscribed)
            {
                return $"Connected to Streamer.bot at {endpoint} (subscribed to events).";
            }

            if (IsConnected)
            {
                return $"Connected to Streamer.bot at {endpoint} (subscribing).";
            }

            if (_state == ClientState.Connecting)
            {
                return $"Connecting to Streamer.bot at {endpoint}...";
            }

            if (_state == ClientState.WaitingReconnect)
            {
                return $"Not connected to Streamer.bot at {endpoint}; retrying. {LastError}";
            }

            if (!string.IsNullOrEmpty(LastError))
            {
                return $"Not connected to Streamer.bot at {endpoint}. {LastError}";
            }

            return $"Not connected to Streamer.bot at {endpoint}.";
        }

        /// <summary>
        /// Returns true as soon as the request is queued; it is sent on the next Tick, and
        /// Streamer.bot's reply only shows up as a logged warning if it fails. Returns false for a
        /// blank name or before Subscribe has been queued, and a null args becomes an empty object.
        /// </summary>
        public bool DoAction(string actionName, JObject args)
        {
            if (string.IsNullOrWhiteSpace(actionName))
            {
                return false;
            }

            if (_state != ClientState.Connected || !_subscribeSent)
            {
                return false;
            }

            var request = new JObject
            {
                ["request"] = "DoAction",
                ["id"] = NextId(),
                ["action"] = new JObject { ["name"] = actionName },
                ["args"] = args ?? new JObject()
            };

            QueueSend(request.ToString(Formatting.None));
            return true;
        }

        public StreamerBotClient(ModConfig config)
        {
            _config = config;
        }

        public void Connect()
        {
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
            _authSent = false;
            _authRequestId = null;
            _subscribeRequestId = null;

            string url = $"ws://{_config.WebSocketHost.Value}:{_config.WebSocketPort.Value}{GetEndpoint()}";
            _ws = new WebSocket(url);
            // websocket-sharp raises these callbacks on its own threads. Enqueuing them keeps the
            // flag and state fields out of concurrent access. A callback from an earlier socket
            // that runs after a new Connect is dropped, so it can't touch the new connection.
            _ws.OnOpen += (sender, args) => MainThreadDispatcher.Enqueue(() => { if (sender == _ws) OnOpen(); });
            _ws.OnMessage += (sender, args) => MainThreadDispatcher.Enqueue(() => { if (sender == _ws) OnMessage(args.IsText ? args.Data : Encoding.UTF8.GetString(args.RawData)); });
            _ws.OnClose += (sender, args) => MainThreadDispatcher.Enqueue(() => { if (sender == _ws) OnClosed(args.Code, args.Reason); });
            _ws.OnError += (sender, args) => MainThreadDispatcher.Enqueue(() => { if (sender == _ws) OnError(args.Message); });

            // Callbacks run only after the dispatcher picks them up, so OnOpen's later Connected
            // assignment overrides this value.
            _state = ClientState.Connecting;
            LogInfo($"Connecting to Streamer.bot at {_config.WebSocketHost.Value}:{_config.WebSocketPort.Value} ...");
            _ws.ConnectAsync();
        }

        /// <summary>
        /// Marks the client Closed before CloseAsync so the resulting OnClosed stops without
        /// scheduling a reconnect, and discards any requests still queued. Connect can be called
        /// again afterwards, since it refuses only Connecting and Connected.
        /// </summary>
        public void Close()
        {
            if (_ws == null || _state == ClientState.Closed)
            {
                _state = ClientState.Closed;
                return;
            }

            _closing = true;
            _state = ClientState.Closed;

            try
            {
                _ws.CloseAsync(CloseStatusCode.Normal, "ValheimTwitch shutdown");
            }
            catch (Exception e)
            {
                LogWarn($"Error while closing the WebSocket: {e.Message}");
            }

            lock (_sendLock)
            {
                _sendQueue.Clear();
            }

            LogInfo("Disconnected from Streamer.bot (graceful shutdown).");
        }

        public void Tick()
        {
            // Draining first sends requests queued by callbacks that ran since the last Tick.
            DrainSendQueue();

            if (_state == ClientState.WaitingReconnect && Time.realtimeSinceStartup >= _reconnectAt)
            {
                Connect();
                // Returning skips the Hello-timeout check on the same Tick as a reconnect.
                return;
            }

            // Legacy fallback: the socket has been open for more than 3 seconds with no Hello and
            // no Subscribe, so it subscribes without authenticating.
            if (_state == ClientState.Connected && !_helloSeen && !_subscribeSent && Time.realtimeSinceStartup - _connectedAt > 3f)
            {
                LogInfo("No Hello message received; assuming a legacy Streamer.bot server.");
                QueueSubscribe();
            }
        }

        private void OnOpen()
        {
            // The socket is open, but the handshake still waits for Hello or for Tick's timeout.
            _state = ClientState.Connected;
            _connectedAt = Time.realtimeSinceStartup;
            LogInfo("WebSocket connection opened; waiting for Hello message...");
        }

        /// <summary>
        /// The raw text is logged only when debug logging is on. Hello takes precedence over
        /// Response, and Response over Event. A parsed message that is none of these is dropped
        /// without a log entry.
        /// </summary>
        private void OnMessage(string raw)
        {
            if (_config.WebSocketDebugLogging.Value)
            {
                LogDebug("<- " + raw);
            }

            if (!StreamerBotEventParser.TryParse(raw, out var message))
            {
                LogWarn("Received a malformed or unrecognised message from Streamer.bot; ignoring it.");
                return;
            }

            if (message.IsHello)
            {
                HandleHello(message.Hello);
            }
            else if (message.Response != null)
            {
                HandleResponse(message.Response);
            }
            else if (message.Event != null)
            {
                EventReceived?.Invoke(message.Event);
            }
        }

        /// <summary>
        /// Authentication happens only when both Salt and Challenge are present. With no password
        /// configured, the client subscribes anyway and leaves the outcome to the server.
        /// </summary>
        private void HandleHello(StreamerBotHello hello)
        {
            _helloSeen = true;
            LogInfo($"Connected to Streamer.bot instance '{hello.InstanceName ?? "unknown"}' (version {hello.Version ?? "unknown"}).");

            if (hello.Salt != null && hello.Challenge != null)
            {
                if (string.IsNullOrEmpty(_config.WebSocketPassword.Value))
                {
                    LogWarn("Streamer.bot asked for WebSocket authentication but no password is configured. Set [WebSocket] Password in BepInEx/config/TelvoNia.ValheimTwitch.cfg if you enabled 'Enforce' in Streamer.bot, otherwise the mod continues without authenticating.");
                    QueueSubscribe();
                    return;
                }

                // The id is kept so that HandleResponse can recognise the reply to this request.
                _authRequestId = NextId();
                _authSent = true;
                var authRequest = new JObject
                {
                    ["request"] = "Authenticate",
                    ["id"] = _authRequestId,
                    ["authentication"] = ComputeAuthentication(_config.WebSocketPassword.Value, hello.Salt, hello.Challenge)
                };
                QueueSend(authRequest.ToString(Formatting.None));
            }
            else
            {
                QueueSubscribe();
            }
        }

        /// <summary>
        /// The status comparison ignores case. The Authenticate reply is checked first, then the
        /// Subscribe reply, and any other response is only logged on failure.
        /// </summary>
        private void HandleResponse(StreamerBotResponse response)
        {
            bool ok = string.Equals(response.Status, "ok", StringComparison.OrdinalIgnoreCase);

            if (response.Id == _authRequestId)
            {
                if (ok)
                {
                    _authenticated = true;
                    _authSent = false;
                    LogInfo("Authenticated with Streamer.bot.");
                    QueueSubscribe();
                }
                else
                {
                    _authFailed = true;
                    LastError = "Authentication failed: the password does not match Streamer.bot. Check [WebSocket] Password in BepInEx/config/TelvoNia.ValheimTwitch.cfg.";
                    LogError(LastError);
                    // Closing with _authFailed set stops a reconnect loop from retrying a wrong
                    // password.
                    Close();
                }

                return;
            }

            if (response.Id == _subscribeRequestId)
            {
                if (ok)
                {
                    _subscribed = true;
                    LogInfo("Subscribed to Streamer.bot events (Twitch + General.Custom).");
                }
                else
                {
                    // The rejection is only logged; DoAction still works because it checks
                    // _subscribeSent rather than _subscribed.
                    LogError($"Subscribe request rejected by Streamer.bot: {response.Raw}");
                }

                return;
            }

            if (!ok)
            {
                LogWarn($"Streamer.bot reported an error for request '{response.Id}': {response.Raw}");
            }
        }

        /// <summary>
        /// An intentional close or a rejected password ends in Closed. A close that arrives while
        /// Authenticate is unanswered is reported as a password mismatch, and after that, as in any
        /// other case, the reconnect setting applies. For example, a delay of 5 sets _reconnectAt
        /// five seconds ahead, and Tick calls Connect once that time passes.
        /// </summary>
        private void OnClosed(ushort code, string reason)
        {
            if (_closing || _authFailed)
            {
                _state = ClientState.Closed;
                return;
            }

            if (_authSent && !_authenticated)
            {
                LastError = "Authentication failed: Streamer.bot closed the connection after the Authenticate request. The password in BepInEx/config/TelvoNia.ValheimTwitch.cfg does not match Streamer.bot.";
                LogError(LastError);
            }
            else
            {
                LastError = $"Connection closed (code {code}" + (string.IsNullOrEmpty(reason) ? ")." : $": {reason}).");
            }

            LogWarn($"WebSocket connection to Streamer.bot closed (code {code}" + (string.IsNullOrEmpty(reason) ? ")." : $": {reason}).") );

            if (_config.WebSocketAutoReconnect.Value)
            {
                _state = ClientState.WaitingReconnect;
                _reconnectAt = Time.realtimeSinceStartup + _config.WebSocketReconnectDelay.Value;
                LogInfo($"Reconnecting in {_config.WebSocketReconnectDelay.Value} seconds...");
            }
            else
            {
                _state = ClientState.Closed;
            }
        }

        /// <summary>
        /// Only records and logs the error; the state is left unchanged, so any reconnect depends
        /// on OnClosed. The keyword match adds a host and firewall hint to the log.
        /// </summary>
        private void OnError(string message)
        {
            LastError = message;
            LogWarn($"WebSocket error: {message}");

            if (message.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                LogWarn($"Could not reach Streamer.bot at {_config.WebSocketHost.Value}:{_config.WebSocketPort.Value}. " +
                        "If Streamer.bot runs on this machine, set [WebSocket] Host to 127.0.0.1. If it runs on another machine, " +
                        "bind its WebSocket server to 0.0.0.0 and allow the port through the firewall.");
            }
        }

        /// <summary>
        /// Runs at most once per connection, because Connect is the only place that resets
        /// _subscribeSent. It is reached from a Hello without a challenge, a Hello with no password
        /// configured, a successful Authenticate, or Tick's legacy fallback.
        /// </summary>
        private void QueueSubscribe()
        {
            if (_subscribeSent)
            {
                return;
            }

            _subscribeSent = true;
            _subscribeRequestId = NextId();

            var subscribe = new JObject
            {
                ["request"] = "Subscribe",
                ["id"] = _subscribeRequestId,
                ["events"] = new JObject
                {
                    ["Twitch"] = new JArray(StreamerBotEventParser.SubscribedTwitchEvents),
                    ["General"] = new JArray("Custom")
                }
            };
            QueueSend(subscribe.ToString(Formatting.None));
        }

        private void QueueSend(string json)
        {
            lock (_sendLock)
            {
                _sendQueue.Enqueue(json);
            }
        }

        /// <summary>
        /// Sends everything queued while holding the lock. A failed send is logged and dropped, not
        /// retried, and the loop continues. With no socket, the payloads are discarded.
        /// </summary>
        private void DrainSendQueue()
        {
            lock (_sendLock)
            {
                while (_sendQueue.Count > 0)
                {
                    string payload = _sendQueue.Dequeue();
                    if (_config.WebSocketDebugLogging.Value)
                    {
                        LogDebug($"-> (outgoing request, {payload.Length} bytes)");
                    }

                    try
                    {
                        _ws?.Send(payload);
                    }
                    catch (Exception e)
                    {
                        LogWarn($"Failed to send WebSocket message: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty becomes "/", whitespace is trimmed, and a leading slash is added if
        /// missing. For example, " events " becomes "/events", and "   " becomes "/".
        /// </summary>
        private string GetEndpoint()
        {
            string endpoint = _config.WebSocketEndpoint.Value;
            if (string.IsNullOrEmpty(endpoint))
            {
                endpoint = "/";
            }

            endpoint = endpoint.Trim();
            if (!endpoint.StartsWith("/", StringComparison.Ordinal))
            {
                endpoint = "/" + endpoint;
            }

            return endpoint;
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so ids run from vt-100000 to vt-999998.
        /// </summary>
        private string NextId()
        {
            return "vt-" + _idRandom.Next(100000, 999999);
        }

        /// <summary>
        /// Two SHA-256 rounds over UTF-8 text. The Base64 of hash(password + salt) forms a secret,
        /// and the Base64 of hash(secret + challenge) is the value sent.
        /// </summary>
        private static string ComputeAuthentication(string password, string salt, string challenge)
        {
            using (SHA256 sha = new SHA256Managed())
            {
                string secret = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password + salt)));
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(secret + challenge)));
            }
        }

        private void LogInfo(string message) => ValheimTwitchPlugin.Log.LogInfo("[StreamerBot] " + message);
        private void LogWarn(string message) => ValheimTwitchPlugin.Log.LogWarning("[StreamerBot] " + message);
        private void LogError(string message) => ValheimTwitchPlugin.Log.LogError("[StreamerBot] " + message);
        private void LogDebug(string message) => ValheimTwitchPlugin.Log.LogDebug("[StreamerBot] " + message);

        /// <summary>
        /// Disconnected is only the starting value. Closed means no reconnect happens until Connect
        /// is called again.
        /// </summary>
        private enum ClientState
        {
            Disconnected,
            Connecting,
            Connected,
            WaitingReconnect,
            Closed
        }
    }
}

using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Networking
{
    /// <summary>A raw event pushed by Streamer.bot (Twitch.* or General.Custom).</summary>
    public sealed class StreamerBotEvent
    {
        /// <summary>
        /// Source stays null when the message omits it and Type is not a known Twitch event. Data
        /// is null when "data" is missing or not an object.
        /// </summary>
        public string Source;
        public string Type;
        public JObject Data;

        public override string ToString()
        {
            return (Source ?? "Unknown") + "." + Type;
        }
    }

    /// <summary>The Hello message Streamer.bot sends on connection.</summary>
    public sealed class StreamerBotHello
    {
        public string InstanceName;
        public string Version;
        public string Salt;          // null when the server is not password protected
        public string Challenge;     // null when the server is not password protected
    }

    /// <summary>A response to one of our requests (Authenticate, Subscribe, DoAction).</summary>
    public sealed class StreamerBotResponse
    {
        public string Status;        // "ok" or "error"
        public string Id;            // echoes the id we sent
        public JObject Raw;          // the whole message, for logging
    }

    /// <summary>Parsed inbound message.</summary>
    public sealed class ParsedStreamerBotMessage
    {
        /// <summary>
        /// Only one of Hello, Response or Event is set per message.
        /// </summary>
        public bool IsHello;
        public StreamerBotHello Hello;
        public StreamerBotResponse Response;
        public StreamerBotEvent Event;
    }

    /// <summary>
    /// Parses the Streamer.bot 1.0 JSON protocol and normalises it for the rest of the mod.
    /// </summary>
    public static class StreamerBotEventParser
    {
        /// <summary>Twitch events the mod subscribes to (passed to the Subscribe request verbatim).</summary>
        public static readonly HashSet<string> SubscribedTwitchEvents = new HashSet<string>
        {
            "Follow", "Cheer", "Sub", "ReSub", "GiftSub", "GiftBomb", "Raid", "RewardRedemption"
        };

        public static bool TryParse(string raw, out ParsedStreamerBotMessage message)
        {
            message = null;
            // Null or empty input fails. Input that is not valid JSON, or whose root is not an
            // object, makes JObject.Parse throw, which also fails.
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            JObject root;
            try
            {
                root = JObject.Parse(raw);
            }
            catch
            {
                return false;
            }

            var parsed = new ParsedStreamerBotMessage();

            StreamerBotHello hello;
            // Order matters: Hello first, then any message with a string "status" counts as a
            // response. So a message with both "status" and "event" is never read as an event.
            if (TryParseHello(root, out hello))
            {
                parsed.IsHello = true;
                parsed.Hello = hello;
                message = parsed;
                return true;
            }

            StreamerBotResponse response;
            if (TryParseResponse(root, out response))
            {
                parsed.Response = response;
                message = parsed;
                return true;
            }

            StreamerBotEvent evt;
            if (TryParseEvent(root, out evt))
            {
                parsed.Event = evt;
                message = parsed;
                return true;
            }

            return false;
        }

        /// <summary>Hello messages: {"request":"Hello","info":{...},"authentication":{"salt","challenge"}}.</summary>
        private static bool TryParseHello(JObject obj, out StreamerBotHello hello)
        {
            hello = null;
            JToken requestToken = obj["request"];
            // The match on "Hello" is exact and case-sensitive.
            if (requestToken == null || requestToken.Type != JTokenType.String || requestToken.Value<string>() != "Hello")
            {
                return false;
            }

            // "as JObject" leaves the fields null when info or authentication is missing or not an
            // object.
            JObject info = obj["info"] as JObject;
            JObject authentication = obj["authentication"] as JObject;
            hello = new StreamerBotHello
            {
                InstanceName = info != null ? (string)info["name"] : null,
                Version = info != null ? (string)info["version"] : null,
                Salt = authentication != null ? (string)authentication["salt"] : null,
                Challenge = authentication != null ? (string)authentication["challenge"] : null
            };
            return true;
        }

        private static bool TryParseResponse(JObject obj, out StreamerBotResponse response)
        {
            response = null;
            JToken statusToken = obj["status"];
            // Only a string status qualifies. Id may still be null when the reply has no "id".
            if (statusToken == null || statusToken.Type != JTokenType.String)
            {
                return false;
            }
            response = new StreamerBotResponse
            {
                Status = statusToken.Value<string>(),
                Id = (string)obj["id"],
                Raw = obj
            };
            return true;
        }

        /// <summary>
        /// Event messages look like:
        ///   {"event": {"source": "Twitch", "type": "Follow"}, "data": {...}}
        /// A bare {"event":"Follow"} is accepted too; a missing source is inferred from the
        /// known Twitch event types.
        /// </summary>
        private static bool TryParseEvent(JObject obj, out StreamerBotEvent evt)
        {
            evt = null;
            JToken eventToken = obj["event"];
            if (eventToken == null)
            {
                return false;
            }

            string source = null;
            string type = null;
            // Any other token type leaves type null, and the message is rejected.
            if (eventToken.Type == JTokenType.Object)
            {
                JObject eventObj = (JObject)eventToken;
                source = (string)eventObj["source"];
                type = (string)eventObj["type"];
            }
            else if (eventToken.Type == JTokenType.String)
            {
                type = eventToken.Value<string>();
            }

            if (string.IsNullOrEmpty(type))
            {
                return false;
            }
            // A source is inferred only when absent and the type is in SubscribedTwitchEvents.
            // Editing that set changes both this inference and the Subscribe request.
            if (string.IsNullOrEmpty(source) && SubscribedTwitchEvents.Contains(type))
            {
                source = "Twitch";
            }

            evt = new StreamerBotEvent
            {
                Source = source,
                Type = type,
                Data = obj["data"] as JObject
            };
            return true;
        }
    }
}

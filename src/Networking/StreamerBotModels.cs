using System;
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

    /// <summary>
    /// Turns Twitch event data into the notification text shown in-game. Extraction tolerates
    /// plain values and nested user objects, falling back to defaults.
    /// </summary>
    public static class TwitchEventFormatter
    {
        /// <summary>
        /// Matching is on Type alone and case-sensitive, so Source is not consulted. Unknown types
        /// return false with both outputs null.
        /// </summary>
        public static bool TryFormatNotification(StreamerBotEvent evt, out string title, out string message)
        {
            title = null;
            message = null;
            if (evt == null || string.IsNullOrEmpty(evt.Type))
            {
                return false;
            }

            // A null Data becomes an empty object, so every helper returns its default.
            JObject d = evt.Data ?? new JObject();
            switch (evt.Type)
            {
                case "Raid":
                    title = "RAID INCOMING!";
                    message = Name(d) + " has raided with " + Viewers(d) + "!";
                    return true;
                case "Follow":
                    title = "New Follower!";
                    message = Name(d) + " followed the channel!";
                    return true;
                case "Sub":
                    title = "New Subscriber!";
                    message = Name(d) + " subscribed!";
                    return true;
                case "ReSub":
                    title = "Resubscription!";
                    message = Name(d) + " resubscribed" + ForMonths(d) + "!";
                    return true;
                case "GiftSub":
                    title = "Gifted Sub!";
                    message = Name(d) + " gifted a sub to " + Recipient(d) + "!";
                    return true;
                case "GiftBomb":
                    title = "Sub Bomb!";
                    message = Name(d) + " gifted " + Amount(d, "gifts", "5") + " subs to the community!";
                    return true;
                case "Cheer":
                    title = "Cheer!";
                    message = Name(d) + " cheered " + Amount(d, "bits", "0") + " bits!";
                    return true;
                case "RewardRedemption":
                    title = "Redemption!";
                    message = Name(d) + " redeemed '" + Reward(d) + "'!";
                    return true;
                default:
                    return false;
            }
        }

        private static string Name(JObject d)
        {
            // The first key present wins. If it holds an unusable value, such as a number or JSON
            // null, the later keys are not tried and the result is "Someone".
            JToken user = d["user"] ?? d["userName"] ?? d["fromUser"];
            JObject userObj = user as JObject;
            if (userObj != null)
            {
                // "login" is used only when "name" is absent. An empty "name" falls through to the
                // default.
                string n = (string)(userObj["name"] ?? userObj["login"]);
                if (!string.IsNullOrEmpty(n))
                {
                    return n;
                }
            }
            else if (user is JValue userVal && userVal.Type == JTokenType.String)
            {
                return (string)userVal;
            }
            // Capitalised because it starts the message; Recipient's default sits mid-sentence.
            return "Someone";
        }

        private static string Recipient(JObject d)
        {
            JToken recipient = d["recipient"] ?? d["recipientUser"];
            JObject recipientObj = recipient as JObject;
            if (recipientObj != null)
            {
                string n = (string)(recipientObj["name"] ?? recipientObj["login"]);
                if (!string.IsNullOrEmpty(n))
                {
                    return n;
                }
            }
            else if (recipient is JValue recipientVal && recipientVal.Type == JTokenType.String)
            {
                return (string)recipientVal;
            }
            return "someone";
        }

        private static string Viewers(JObject d)
        {
            int viewers = Int(d, "viewers");
            // For example, 1 gives "1 viewer", and 0 or a missing value gives "0 viewers".
            return string.Format("{0} {1}", viewers, viewers == 1 ? "viewer" : "viewers");
        }

        private static string Amount(JObject d, string primary, string fallback)
        {
            int value = Int(d, primary);
            // Zero, negative or missing values use the fallback. A GiftBomb without "gifts" shows
            // 5, and a Cheer without "bits" shows 0.
            if (value <= 0)
            {
                int.TryParse(fallback, out value);
            }
            return value.ToString();
        }

        private static string ForMonths(JObject d)
        {
            int months = Int(d, "months");
            // "months" is preferred over "cumulativeMonths". For example, months 1 with
            // cumulativeMonths 12 gives " for 12 months". Values of 1 or less add nothing.
            if (months > 1)
            {
                return string.Format(" for {0} months", months);
            }
            int cumulative = Int(d, "cumulativeMonths");
            if (cumulative > 1)
            {
                return string.Format(" for {0} months", cumulative);
            }
            return "";
        }

        private static string Reward(JObject d)
        {
            // A string "rewardTitle" wins; otherwise the reward object's title, then its name.
            JToken title = d["rewardTitle"];
            if (title is JValue td && td.Type == JTokenType.String)
            {
                return (string)td;
            }
            JObject reward = d["reward"] as JObject;
            if (reward != null)
            {
                string n = (string)(reward["title"] ?? reward["name"]);
                if (!string.IsNullOrEmpty(n))
                {
                    return n;
                }
            }
            return "a channel point reward";
        }

        /// <summary>
        /// Only JSON numbers are read; a numeric string such as "5" counts as 0.
        /// </summary>
        private static int Int(JObject d, string key)
        {
            if (d[key] is JValue jv)
            {
                if (jv.Type == JTokenType.Integer || jv.Type == JTokenType.Float)
                {
                    return (int)jv;
                }
            }
            return 0;
        }
    }
}

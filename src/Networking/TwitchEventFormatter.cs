/*
 * Picks wording by event type. Each case builds its text from small lookup helpers that try
 * alternative field names, read names from either a nested object or a plain string, and read
 * counts only from JSON number tokens.
 */
using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Networking
{
    /// <summary>
    /// Formats the Streamer.bot Twitch event payloads the mod subscribes to into a
    /// title/message notification.
    /// </summary>
    /// <remarks>
    /// Payload fields vary by event type, so the lookups below are defensive and fall back
    /// to generic wording when a field is missing.
    /// </remarks>
    public static class TwitchEventFormatter
    {
        /// <summary>
        /// Returns false with both outputs null for a null event, an empty type or any type not
        /// listed below. Null Data is treated as empty, so a Raid with no data reads "Someone has
        /// raided with 0 viewers!".
        /// </summary>
        public static bool TryFormatNotification(StreamerBotEvent evt, out string title, out string message)
        {
            title = null;
            message = null;

            if (evt == null || string.IsNullOrEmpty(evt.Type))
            {
                return false;
            }

            JObject d = evt.Data ?? new JObject();

            switch (evt.Type)
            {
                case "Raid":
                    title = "RAID INCOMING!";
                    message = $"{Name(d)} has raided with {Viewers(d)}!";
                    return true;
                case "Follow":
                    title = "New Follower!";
                    message = $"{Name(d)} followed the channel!";
                    return true;
                case "Sub":
                    title = "New Subscriber!";
                    message = $"{Name(d)} subscribed!";
                    return true;
                case "ReSub":
                    title = "Resubscription!";
                    message = $"{Name(d)} resubscribed{ForMonths(d)}!";
                    return true;
                case "GiftSub":
                    title = "Gifted Sub!";
                    message = $"{Name(d)} gifted a sub to {Recipient(d)}!";
                    return true;
                case "GiftBomb":
                    title = "Sub Bomb!";
                    // A missing or non-positive gift count shows 5, while a Cheer shows 0 bits.
                    message = $"{Name(d)} gifted {Amount(d, "gifts", "5")} subs to the community!";
                    return true;
                case "Cheer":
                    title = "Cheer!";
                    message = $"{Name(d)} cheered {Amount(d, "bits", "0")} bits!";
                    return true;
                case "RewardRedemption":
                    title = "Redemption!";
                    message = $"{Name(d)} redeemed '{Reward(d)}'!";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Uses the first of user, userName or fromUser that is present. An object yields its name,
        /// or its login if name is missing, and a string is returned as it is. Anything else,
        /// including an empty name, gives "Someone".
        /// </summary>
        private static string Name(JObject d)
        {
            JToken token = d["user"] ?? d["userName"] ?? d["fromUser"];
            if (token is JObject obj)
            {
                string n = (string)(obj["name"] ?? obj["login"]);
                if (!string.IsNullOrEmpty(n))
                {
                    return n;
                }
            }
            else if (token is JValue value && value.Type == JTokenType.String)
            {
                return (string)value;
            }

            return "Someone";
        }

        /// <summary>
        /// Same lookup rule as Name, with a lowercase fallback because it appears mid-sentence.
        /// </summary>
        private static string Recipient(JObject d)
        {
            JToken token = d["recipient"] ?? d["recipientUser"];
            if (token is JObject obj)
            {
                string n = (string)(obj["name"] ?? obj["login"]);
                if (!string.IsNullOrEmpty(n))
                {
                    return n;
                }
            }
            else if (token is JValue value && value.Type == JTokenType.String)
            {
                return (string)value;
            }

            return "someone";
        }

        /// <summary>
        /// Only exactly 1 takes the singular, and a missing count gives "0 viewers".
        /// </summary>
        private static string Viewers(JObject d)
        {
            int viewers = Int(d, "viewers");
            return $"{viewers} {(viewers == 1 ? "viewer" : "viewers")}";
        }

        /// <summary>
        /// The fallback string is parsed whenever the primary value is missing, zero or negative.
        /// If the fallback is not a number, TryParse leaves 0.
        /// </summary>
        private static string Amount(JObject d, string primary, string fallback)
        {
            int amount = Int(d, primary);
            if (amount <= 0)
            {
                int.TryParse(fallback, out amount);
            }

            return amount.ToString();
        }

        /// <summary>
        /// months takes priority over cumulativeMonths, and only values above 1 are shown. For
        /// example, months 1 and cumulativeMonths 12 give " for 12 months"; if both are 1 or less,
        /// the result is empty and the text reads "resubscribed!".
        /// </summary>
        private static string ForMonths(JObject d)
        {
            int months = Int(d, "months");
            if (months > 1)
            {
                return $" for {months} months";
            }

            int cumulative = Int(d, "cumulativeMonths");
            if (cumulative > 1)
            {
                return $" for {cumulative} months";
            }

            return "";
        }

        /// <summary>
        /// Prefers a string rewardTitle, then the title or name of a nested reward object.
        /// </summary>
        private static string Reward(JObject d)
        {
            if (d["rewardTitle"] is JValue t && t.Type == JTokenType.String)
            {
                return (string)t;
            }

            if (d["reward"] is JObject r)
            {
                string title = (string)(r["title"] ?? r["name"]);
                if (!string.IsNullOrEmpty(title))
                {
                    return title;
                }
            }

            return "a channel point reward";
        }

        /// <summary>
        /// Only Integer or Float tokens count, so a string such as "5" or a missing key yields 0.
        /// </summary>
        private static int Int(JObject d, string key)
        {
            if (d[key] is JValue value && (value.Type == JTokenType.Integer || value.Type == JTokenType.Float))
            {
                return (int)value;
            }

            return 0;
        }
    }
}

/*
 * Parses a status-effect request: a required status name of up to 30 characters, a duration
 * clamped to 0–3600 seconds that defaults to 10, and an all-players flag given as a boolean or a
 * boolean string. Fields are checked in order, and the first failure sets error and returns false
 * with command left null.
 */
using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Parsed request to apply a temporary status effect for a duration, optionally
    /// to all players.
    /// </summary>
    public sealed class StatusCommand
    {
        public const int DefaultDurationSeconds = 10;
        public const int MaxDurationSeconds = 3600;

        public string Status;
        public int DurationSeconds;
        public bool AllPlayers;

        public static bool TryParse(JObject p, out StatusCommand command, out string error)
        {
            command = null;

            if (!Payload.TryGetString(p, "status", required: true, 30, out string status, out error))
                return false;

            int duration = DefaultDurationSeconds;
            // Has guards TryGetInt so that an omitted duration keeps the 10-second default instead
            // of TryGetInt's omitted value of max(0, 1) = 1. An explicit 5000 clamps to 3600, and
            // an explicit 0 is kept.
            if (Payload.Has(p, "duration") &&
                !Payload.TryGetInt(p, "duration", 0, MaxDurationSeconds, out duration, out error))
                return false;

            // all-players accepts a real bool (incl. "true"/"false").
            bool allPlayers = false;
            JToken token = p?["all-players"];
            if (token != null && token.Type != JTokenType.Null)
            {
                if (token.Type == JTokenType.Boolean)
                {
                    allPlayers = token.Value<bool>();
                }
                else if (token.Type == JTokenType.String &&
                         bool.TryParse(token.Value<string>().Trim(), out bool parsed))
                {
                    allPlayers = parsed;
                }
                else
                {
                    // A number, or a string that bool.TryParse rejects such as "yes" or "1", stops
                    // parsing here.
                    error = "Field 'all-players' must be true or false.";
                    return false;
                }
            }

            command = new StatusCommand
            {
                Status = status,
                DurationSeconds = duration,
                AllPlayers = allPlayers
            };
            return true;
        }
    }
}

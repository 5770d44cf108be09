using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Parsed raid request; the optional <c>raid</c> field names the event to start.
    /// </summary>
    public sealed class RaidStartCommand
    {
        public string Raid;

        public static bool TryParse(JObject p, out string raid, out string error)
        {
            raid = null;
            // An absent or null raid succeeds with null. A non-string fails, and text over 50
            // characters is truncated.
            if (!Payload.TryGetString(p, "raid", required: false, 50, out raid, out error))
                return false;
            return true;
        }
    }
}

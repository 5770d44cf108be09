/*
 * Turns a JSON enemy payload into a typed command. Fields are checked one at a time and the first
 * failure stops parsing, so the caller gets either a filled command or an error message.
 */
using Newtonsoft.Json.Linq;

namespace ValheimTwitch.Commands
{
    /// <summary>Validated `enemy` payload.</summary>
    public sealed class EnemySpawnCommand
    {
        public string Enemy;
        public int Amount;
        public int Level;
        public string Viewer;

        /// <summary>
        /// Checks, in order, enemy (required, at most 100 characters), amount within 1..maxAmount,
        /// level within 1..maxLevel, and an optional viewer of at most 50 characters. The error
        /// text comes from the Payload helper that failed, and command stays null on any failure.
        /// </summary>
        public static bool TryParse(JObject p, int maxAmount, int maxLevel, out EnemySpawnCommand command, out string error)
        {
            command = null;
            string enemy;
            if (!Payload.TryGetString(p, "enemy", required: true, maxLength: 100, value: out enemy, error: out error)) return false;
            int amount;
            if (!Payload.TryGetInt(p, "amount", minimum: 1, maximum: maxAmount, value: out amount, error: out error)) return false;
            int level;
            if (!Payload.TryGetInt(p, "level", minimum: 1, maximum: maxLevel, value: out level, error: out error)) return false;
            string viewer;
            if (!Payload.TryGetSanitizedString(p, "viewer", required: false, maxLength: 50, value: out viewer, error: out error)) return false;
            command = new EnemySpawnCommand { Enemy = enemy, Amount = amount, Level = level, Viewer = viewer };
            return true;
        }
    }
}

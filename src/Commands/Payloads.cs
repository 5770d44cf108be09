using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimTwitch.Configuration;

namespace ValheimTwitch.Commands
{
    /// <summary>
    /// Parsed form of an item spawn request; a command is only built once every field has passed.
    /// </summary>
    public sealed class ItemSpawnCommand
    {
        /// <summary>
        /// Delivery falls back to defaultDelivery when the field is absent or null. A present but
        /// unparseable value is an error, never a silent fallback.
        /// </summary>
        public static bool TryParse(JObject p, int maxAmount, ItemDeliveryMethod defaultDelivery,
            out ItemSpawnCommand command, out string error)
        {
            command = null;
            if (!Payload.TryGetString(p, "item", true, 100, out string item, out error)) return false;
            if (!Payload.TryGetInt(p, "amount", 1, maxAmount, out int amount, out error)) return false;
            ItemDeliveryMethod delivery = defaultDelivery;
            if (Payload.Has(p, "delivery"))
            {
                if (!Payload.TryGetString(p, "delivery", true, 20, out string deliveryText, out error)) return false;
                // Matching ignores case, so "ground" and "GROUND" both select Ground.
                if (!Enum.TryParse(deliveryText, true, out delivery))
                {
                    error = "Unknown delivery '" + deliveryText + "' (expected Inventory or Ground).";
                    return false;
                }
            }
            command = new ItemSpawnCommand { Item = item, Amount = amount, Delivery = delivery };
            return true;
        }

        public string Item;
        public int Amount;
        public ItemDeliveryMethod Delivery;
    }

    /// <summary>
    /// Amount and level are clamped into [1, maxAmount] and [1, maxLevel]. The viewer field is
    /// optional and has its markup stripped because it is shown in-game.
    /// </summary>
    public sealed class EnemySpawnCommand
    {
        public static bool TryParse(JObject p, int maxAmount, int maxLevel,
            out EnemySpawnCommand command, out string error)
        {
            command = null;
            if (!Payload.TryGetString(p, "enemy", true, 100, out string enemy, out error)) return false;
            if (!Payload.TryGetInt(p, "amount", 1, maxAmount, out int amount, out error)) return false;
            if (!Payload.TryGetInt(p, "level", 1, maxLevel, out int level, out error)) return false;
            if (!Payload.TryGetSanitizedString(p, "viewer", false, 50, out string viewer, out error)) return false;
            command = new EnemySpawnCommand { Enemy = enemy, Amount = amount, Level = level, Viewer = viewer };
            return true;
        }

        public string Enemy;
        public int Amount;
        public int Level;
        public string Viewer;
    }

    public sealed class MobSpawnCommand
    {
        public static bool TryParse(JObject p, int maxAmount, int maxLevel,
            out MobSpawnCommand command, out string error)
        {
            command = null;
            if (!Payload.TryGetString(p, "mob", true, 100, out string mob, out error)) return false;
            if (!Payload.TryGetInt(p, "amount", 1, maxAmount, out int amount, out error)) return false;
            if (!Payload.TryGetInt(p, "level", 1, maxLevel, out int level, out error)) return false;
            if (!Payload.TryGetSanitizedString(p, "viewer", false, 50, out string viewer, out error)) return false;
            command = new MobSpawnCommand { Mob = mob, Amount = amount, Level = level, Viewer = viewer };
            return true;
        }

        public string Mob;
        public int Amount;
        public int Level;
        public string Viewer;
    }

    public sealed class ViewerPortraitCommand
    {
        public static bool TryParse(JObject p, out ViewerPortraitCommand command, out string error)
        {
            command = null;
            if (!Payload.TryGetSanitizedString(p, "name", true, 30, out string name, out error)) return false;
            if (!Payload.TryGetString(p, "url", true, 300, out string url, out error)) return false;
            // This check runs after the cap, so a URL longer than 300 characters is checked on its
            // first 300.
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                error = "Field 'url' must be an https:// URL.";
                return false;
            }
            command = new ViewerPortraitCommand { Name = name, Url = url };
            return true;
        }

        public string Name;
        public string Url;
    }

    public sealed class ViewerPortraitRemoveCommand
    {
        public static bool TryParse(JObject p, out ViewerPortraitRemoveCommand command, out string error)
        {
            command = null;
            if (!Payload.TryGetSanitizedString(p, "name", true, 30, out string name, out error)) return false;
            command = new ViewerPortraitRemoveCommand { Name = name };
            return true;
        }

        public string Name;
    }

    public sealed class RaidStartCommand
    {
        public string Raid;

        /// <summary>
        /// The raid name is optional: absent or null succeeds with raid left null.
        /// </summary>
        public static bool TryParse(JObject p, out string raid, out string error)
        {
            raid = null;
            if (!Payload.TryGetString(p, "raid", false, 50, out raid, out error)) return false;
            return true;
        }
    }

    public sealed class ShowMessageCommand
    {
        public string Title;
        public string Message;
        public const int MaxTitleLength = 80;
        public const int MaxMessageLength = 300;

        /// <summary>
        /// The title may be missing (Title stays null), but the message is required and must be
        /// non-empty after trimming.
        /// </summary>
        public static bool TryParse(JObject p, out ShowMessageCommand command, out string error)
        {
            command = null;
            if (!Payload.TryGetString(p, "title", false, MaxTitleLength, out string title, out error)) return false;
            if (!Payload.TryGetString(p, "message", true, MaxMessageLength, out string message, out error)) return false;
            command = new ShowMessageCommand { Title = title, Message = message };
            return true;
        }
    }

    public sealed class ShowNotificationCommand
    {
        public string Message;
        public const int MaxMessageLength = 300;

        public static bool TryParse(JObject p, out ShowNotificationCommand command, out string error)
        {
            command = null;
            if (!Payload.TryGetString(p, "message", true, MaxMessageLength, out string message, out error)) return false;
            command = new ShowNotificationCommand { Message = message };
            return true;
        }
    }

    // Shared payload field validation for the panel's command payloads.
    internal static class Payload
    {
        /// <summary>
        /// An explicit JSON null counts as absent, matching how the TryGet methods treat it.
        /// </summary>
        public static bool Has(JObject p, string key)
        {
            JToken t = p?[key];
            return t != null && t.Type != JTokenType.Null;
        }

        // Strings are trimmed and silently capped at maxLength; an absent
        // or null value is an error only when required.
        public static bool TryGetString(JObject p, string key, bool required, int maxLength,
            out string value, out string error)
        {
            value = null;
            error = null;
            JToken t = p?[key];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (required)
                {
                    error = "Missing required field '" + key + "'.";
                    return false;
                }
                return true;
            }
            // Numbers and booleans are rejected rather than converted to text.
            if (t.Type != JTokenType.String)
            {
                error = "Field '" + key + "' must be a string.";
                return false;
            }
            value = t.Value<string>().Trim();
            // A whitespace-only value trims to empty, so it fails when required. For an optional
            // field it is returned as an empty string, not null.
            if (required && value.Length == 0)
            {
                error = "Field '" + key + "' must not be empty.";
                return false;
            }
            if (value.Length > maxLength) value = value.Substring(0, maxLength);
            return true;
        }

        // A string that is about to be shown in-game: strip the angle
        // brackets so no text markup tags can be smuggled in.
        public static bool TryGetSanitizedString(JObject p, string key, bool required, int maxLength,
            out string value, out string error)
        {
            // Reads 20 characters beyond maxLength so that stripping brackets can still leave a
            // full-length value. With maxLength 50, up to 70 characters are read before stripping.
            if (!TryGetString(p, key, required, maxLength + 20, out value, out error)) return false;
            if (value != null)
            {
                // Only the brackets are removed, not the text between them, so "<b>Bob</b>"
                // becomes "bBob/b". Trimming again removes spaces the removal exposed.
                value = value.Replace("<", "").Replace(">", "").Trim();
                // Checked again because a value made only of brackets, such as "<>", is empty
                // after stripping.
                if (required && value.Length == 0)
                {
                    error = "Field '" + key + "' must not be empty.";
                    return false;
                }
                if (value.Length > maxLength) value = value.Substring(0, maxLength);
            }
            return true;
        }

        // Optional integer, clamped into [min, max]; absent or null yields
        // the larger of min and 1.
        public static bool TryGetInt(JObject p, string key, int min, int max, out int value, out string error)
        {
            // When the field is absent this default is returned even if it is greater than max.
            value = Math.Max(min, 1);
            error = null;
            JToken t = p?[key];
            if (t == null || t.Type == JTokenType.Null) return true;
            if (t.Type != JTokenType.Integer)
            {
                error = "Field '" + key + "' must be an integer.";
                return false;
            }
            // Out-of-range values are clamped, not rejected. With min 1 and max 10, 25 gives 10
            // and -3 gives 1.
            value = Math.Min(Math.Max(t.Value<int>(), min), max);
            return true;
        }
    }
}

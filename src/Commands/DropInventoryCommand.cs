using Newtonsoft.Json.Linq;
using System;

namespace ValheimTwitch.Commands
{
    /// <summary>Which part of a player's carried equipment gets discarded.</summary>
    public enum InventoryDropScope
    {
        Hand,
        Equipped,
        All
    }

    /// <summary>
    /// Parsed <c>drop_inventory</c> payload naming the scope of items to drop.
    /// </summary>
    public sealed class DropInventoryCommand
    {
        public InventoryDropScope Scope;

        public static bool TryParse(JObject p, out DropInventoryCommand command, out string error)
        {
            command = null;
            // Scope text is trimmed and cut to 20 characters before matching.
            if (!Payload.TryGetString(p, "scope", required: true, 20, out string raw, out error))
                return false;

            // Matching ignores case, so "hand", "HAND" and "Hand" all select Hand. Any other word
            // fails with the message below.
            if (!Enum.TryParse(raw, ignoreCase: true, out InventoryDropScope scope))
            {
                error = "Unknown scope '" + raw + "' (expected Hand, Equipped or All).";
                return false;
            }

            command = new DropInventoryCommand { Scope = scope };
            return true;
        }
    }
}

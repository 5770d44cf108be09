/*
 * Turns a JSON item payload into a typed command with the item name, amount and delivery method.
 * Fields are checked in order and parsing stops at the first failure, leaving the caller an error
 * message and no command.
 */
using System;
using Newtonsoft.Json.Linq;
using ValheimTwitch.Configuration;

namespace ValheimTwitch.Commands
{
    /// <summary>Validated `item` payload.</summary>
    public sealed class ItemSpawnCommand
    {
        public string Item;
        public int Amount;
        public ItemDeliveryMethod Delivery;

        /// <summary>
        /// Item is required and amount must fall in 1..maxAmount. Delivery is only read when the
        /// key is present; without it the caller's default is used.
        /// </summary>
        public static bool TryParse(JObject p, int maxAmount, ItemDeliveryMethod defaultDelivery, out ItemSpawnCommand command, out string error)
        {
            command = null;

            string item;
            if (!Payload.TryGetString(p, "item", required: true, maxLength: 100, value: out item, error: out error)) return false;

            int amount;
            if (!Payload.TryGetInt(p, "amount", minimum: 1, maximum: maxAmount, value: out amount, error: out error)) return false;

            // Starts from the caller's default, so a payload with no delivery key still yields a
            // usable command.
            ItemDeliveryMethod delivery = defaultDelivery;
            if (Payload.Has(p, "delivery"))
            {
                string word;
                if (!Payload.TryGetString(p, "delivery", required: true, maxLength: 20, value: out word, error: out error)) return false;
                // The word is matched to an ItemDeliveryMethod name ignoring case, so "inventory"
                // yields Inventory. A word with no match sets this file's own error instead of a
                // Payload error.
                if (!Enum.TryParse(word, true, out delivery))
                {
                    error = "Unknown delivery '" + word + "' (expected Inventory or Ground).";
                    return false;
                }
            }

            command = new ItemSpawnCommand { Item = item, Amount = amount, Delivery = delivery };
            return true;
        }
    }
}

/*
 * Binds every setting the mod reads to a section and key of the BepInEx config file, each with a
 * default and a description, and exposes the resulting entries as read-only properties. The plugin
 * builds one instance in Awake and hands it to the gameplay, portrait and client objects. Command
 * parsing reads each limit's Value when a command arrives, so a value changed while the game runs
 * applies from the next command on.
 */
using BepInEx.Configuration;

namespace ValheimTwitch.Configuration
{
    /// <summary>
    /// The mod's settings, bound in BepInEx/config/TelvoNia.ValheimTwitch.cfg.
    /// </summary>
    public class ModConfig
    {
        // ---------------- WebSocket ----------------
        public ConfigEntry<string> WebSocketHost { get; }
        public ConfigEntry<int> WebSocketPort { get; }
        public ConfigEntry<string> WebSocketEndpoint { get; }
        public ConfigEntry<string> WebSocketPassword { get; }
        public ConfigEntry<bool> WebSocketAutoReconnect { get; }
        public ConfigEntry<float> WebSocketReconnectDelay { get; }
        public ConfigEntry<bool> WebSocketDebugLogging { get; }

        // ---------------- Gameplay ----------------
        public ConfigEntry<bool> GameplayEnabled { get; }
        /// <summary>
        /// One cap for both kinds of spawn: the plugin passes it to the item, enemy and mob parsers
        /// alike.
        /// </summary>
        public ConfigEntry<int> MaxSpawnAmount { get; }
        /// <summary>
        /// Passed to both the enemy and the mob parsers, so both kinds of creature share this
        /// ceiling.
        /// </summary>
        public ConfigEntry<int> MaxCreatureLevel { get; }
        /// <summary>
        /// Read at each item command and handed to the item parser as the method to use when the
        /// payload names none.
        /// </summary>
        public ConfigEntry<ItemDeliveryMethod> ItemDelivery { get; }

        // ---------------- Portraits ----------------
        public ConfigEntry<bool> PortraitsEnabled { get; }
        public ConfigEntry<int> MaxPortraits { get; }
        public ConfigEntry<string> PortraitsCost { get; }

        /// <summary>
        /// The properties have no setters, so every entry is bound here exactly once. The section
        /// and key strings are what the saved file is matched against, so renaming one makes that
        /// setting fall back to its default.
        /// </summary>
        public ModConfig(ConfigFile config)
        {
            WebSocketHost = config.Bind("WebSocket", "Host", "127.0.0.1", "Host of Streamer.bot's WebSocket server.");
            WebSocketPort = config.Bind("WebSocket", "Port", 8080, "Port of Streamer.bot's WebSocket server.");
            WebSocketEndpoint = config.Bind("WebSocket", "Endpoint", "/", "Path of Streamer.bot's WebSocket server.");
            WebSocketPassword = config.Bind("WebSocket", "Password", "", "Password set in Streamer.bot when its WebSocket server enforces authentication.");
            WebSocketAutoReconnect = config.Bind("WebSocket", "AutoReconnect", true, "Reconnect when the connection drops.");
            WebSocketReconnectDelay = config.Bind("WebSocket", "ReconnectDelay", 5f, "Seconds to wait before reconnecting.");
            WebSocketDebugLogging = config.Bind("WebSocket", "DebugLogging", false, "Log every message sent and received.");

            GameplayEnabled = config.Bind("Gameplay", "Enabled", true, "Allow Streamer.bot commands to change the game.");
            MaxSpawnAmount = config.Bind("Gameplay", "MaxSpawnAmount", 10, "Most items or creatures one command may spawn.");
            MaxCreatureLevel = config.Bind("Gameplay", "MaxCreatureLevel", 3, "Highest level of a spawned creature.");
            ItemDelivery = config.Bind("Gameplay", "ItemDelivery", ItemDeliveryMethod.Inventory, "Where spawned items go when a command doesn't say: Inventory or Ground.");

            PortraitsEnabled = config.Bind("Portraits", "Enabled", true, "Add the 'VT Portrait' piece and accept viewer portraits.");
            MaxPortraits = config.Bind("Portraits", "MaxPortraits", 10, "Most viewers in the portrait list; the oldest leaves when it is full.");
            PortraitsCost = config.Bind("Portraits", "Cost", "Wood:4", "Build cost of the 'VT Portrait' piece, as Item:Amount pairs separated by commas.");
        }
    }
}

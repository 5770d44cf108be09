/*
 * Receives Streamer.bot events through StreamerBotClient and acts on them in the game. Twitch
 * events become a centered HUD message. General Custom events carry a command name that selects a
 * parser, then a call on GameplayControls, PortraitManager or the HUD. Awake builds the config
 * first and passes it to every other object, then subscribes and connects, and Update drives the
 * dispatcher, the client and the gameplay tick every frame. Every command ends as one log line:
 * rejected when its payload fails to parse or its name is unknown, otherwise succeeded or failed
 * according to the returned CommandResult.
 */
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using ValheimTwitch.Commands;
using ValheimTwitch.Configuration;
using ValheimTwitch.Gameplay;
using ValheimTwitch.Networking;
using ValheimTwitch.Portraits;

namespace ValheimTwitch
{
    /// <summary>
    /// The plugin: connects to Streamer.bot, shows Twitch events in the game and runs the commands
    /// that a Streamer.bot panel sends as General.Custom events.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ValheimTwitchPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "TelvoNia.ValheimTwitch";
        public const string PluginName = "ValheimTwitch";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Static so that other classes of the assembly can log through the plugin's source; it
        /// stays null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        private ModConfig _config;
        private GameplayControls _gameplay;
        private PortraitManager _portraits;
        private StreamerBotClient _client;

        /// <summary>
        /// Order matters here. Log is set before MainThreadDispatcher.Init receives it, the config
        /// exists before the three objects that take it, and EventReceived is attached before
        /// Connect is called.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _config = new ModConfig(Config);
            MainThreadDispatcher.Init(Log);
            _gameplay = new GameplayControls(_config);
            _portraits = new PortraitManager(_config);
            _client = new StreamerBotClient(_config);
            _client.EventReceived += OnEventReceived;
            _client.Connect();
        }

        /// <summary>
        /// Unity calls this every frame on the main thread, so this is where the dispatcher's
        /// pending work, the client and the static gameplay tick are all driven, in this order.
        /// </summary>
        private void Update()
        {
            MainThreadDispatcher.InvokePending();
            _client.Tick();
            GameplayControls.Tick();
        }

        private void OnDestroy()
        {
            // _client is still null if Awake stopped before creating it, hence the
            // null-conditional call.
            _client?.Close();
        }

        // ---------------- Events ----------------

        private void OnEventReceived(StreamerBotEvent evt)
        {
            // A Twitch event shows a message only when the formatter produces one. General events
            // of type Custom carry commands, and every other source or type is ignored.
            if (evt.Source == "Twitch")
            {
                if (TwitchEventFormatter.TryFormatNotification(evt, out string title, out string message))
                {
                    ShowMessage(MessageHud.MessageType.Center, title + "\n" + message);
                }
            }
            else if (evt.Source == "General" && evt.Type == "Custom")
            {
                RunCommand(evt.Data);
            }
        }

        private void RunCommand(JObject data)
        {
            // Without a valid command field nothing runs; the payload is only logged and dropped.
            if (!Payload.TryGetString(data, "command", true, 50, out string name, out string error))
            {
                Log.LogWarning("Custom event ignored: " + error);
                return;
            }

            // Lower-casing lets any letter case reach the lowercase switch labels, so
            // "Drop_Inventory" runs drop_inventory, while the logs keep the name as sent. A null
            // result means the command never ran, so it is reported as rejected rather than
            // failed.
            CommandResult result = Execute(name.ToLowerInvariant(), data, out error);
            if (result == null)
            {
                Log.LogWarning($"Command '{name}' rejected: {error}");
            }
            else if (result.Success)
            {
                Log.LogInfo($"Command '{name}': {result.Message}");
            }
            else
            {
                Log.LogWarning($"Command '{name}' failed: {result.Message}");
            }
        }

        /// <summary>
        /// Parses and runs one command. Returns null with the error when the payload does not parse
        /// or the command is unknown.
        /// </summary>
        private CommandResult Execute(string name, JObject data, out string error)
        {
            error = null;
            // Each case with fields runs its parser first, with the configured limits read at this
            // moment. A false parse leaves the parser's message in error and returns null, so the
            // gameplay call is skipped.
            switch (name)
            {
                case "item":
                    return ItemSpawnCommand.TryParse(data, _config.MaxSpawnAmount.Value, _config.ItemDelivery.Value, out ItemSpawnCommand item, out error)
                        ? _gameplay.SpawnItem(item.Item, item.Amount, item.Delivery) : null;
                case "enemy":
                    return EnemySpawnCommand.TryParse(data, _config.MaxSpawnAmount.Value, _config.MaxCreatureLevel.Value, out EnemySpawnCommand enemy, out error)
                        ? _gameplay.SpawnCreature(enemy.Enemy, enemy.Amount, enemy.Level, enemy.Viewer) : null;
                case "mob":
                    return MobSpawnCommand.TryParse(data, _config.MaxSpawnAmount.Value, _config.MaxCreatureLevel.Value, out MobSpawnCommand mob, out error)
                        ? _gameplay.SpawnCreature(mob.Mob, mob.Amount, mob.Level, mob.Viewer) : null;
                case "drop_inventory":
                    return DropInventoryCommand.TryParse(data, out DropInventoryCommand drop, out error) ? _gameplay.DropInventory(drop.Scope) : null;
                case "raid":
                    return RaidStartCommand.TryParse(data, out string raid, out error) ? _gameplay.StartRaid(raid) : null;
                case "status":
                    return StatusCommand.TryParse(data, out StatusCommand status, out error)
                        ? _gameplay.ApplyStatus(status.Status, status.DurationSeconds, status.AllPlayers) : null;
                case "weather":
                    if (!Payload.TryGetString(data, "weather", true, 50, out string weather, out error)) return null;
                    return _gameplay.SetWeather(weather);
                // These commands take no fields, so the rest of the payload is never read.
                case "weather_reset":
                    return _gameplay.ResetWeather();
                case "kill_enemies":
                    return _gameplay.KillAllEnemies();
                case "heal":
                    return _gameplay.HealPlayer();
                case "teleport_spawn":
                    return _gameplay.TeleportToSpawn();
                case "kill_player":
                    return _gameplay.KillPlayer();
                case "immortal":
                    // A missing enabled field reaches SetImmortal as null, while a present
                    // non-boolean one rejects the command.
                    return TryGetBool(data, "enabled", out bool? enabled, out error) ? _gameplay.SetImmortal(enabled) : null;
                case "show_message":
                    if (!ShowMessageCommand.TryParse(data, out ShowMessageCommand show, out error)) return null;
                    // With title "Raid" and message "Go", the HUD shows the two joined by a line
                    // break; a null or empty title shows the message alone.
                    return ShowMessage(MessageHud.MessageType.Center, string.IsNullOrEmpty(show.Title) ? show.Message : show.Title + "\n" + show.Message);
                case "show_notification":
                    if (!ShowNotificationCommand.TryParse(data, out ShowNotificationCommand notification, out error)) return null;
                    // Notifications go to the top-left corner and show only the message field.
                    return ShowMessage(MessageHud.MessageType.TopLeft, notification.Message);
                case "viewer_portrait":
                    return ViewerPortraitCommand.TryParse(data, out ViewerPortraitCommand portrait, out error) ? _portraits.Register(portrait.Name, portrait.Url) : null;
                case "viewer_portrait_remove":
                    return ViewerPortraitRemoveCommand.TryParse(data, out ViewerPortraitRemoveCommand remove, out error) ? _portraits.Remove(remove.Name) : null;
                default:
                    // Any name with no matching label after lower-casing ends here.
                    error = "Unknown command '" + name + "'.";
                    return null;
            }
        }

        /// <summary>An optional JSON boolean; absent or null gives null.</summary>
        private static bool TryGetBool(JObject data, string key, out bool? value, out string error)
        {
            value = null;
            error = null;
            // An absent field counts as success with a null value, so optional flags need no
            // default in this method.
            if (!Payload.Has(data, key)) return true;
            // Only a real JSON boolean passes; the string "true" or the number 1 is rejected.
            if (data[key].Type != JTokenType.Boolean)
            {
                error = "Field '" + key + "' must be true or false.";
                return false;
            }
            value = data[key].Value<bool>();
            return true;
        }

        private static CommandResult ShowMessage(MessageHud.MessageType type, string text)
        {
            // Nothing is queued for later when there is no HUD instance. A command reports this as
            // a failure, but the Twitch path discards the result, so such a notification is lost
            // without a log line.
            if (MessageHud.instance == null) return CommandResult.Fail("No HUD yet.");
            MessageHud.instance.ShowMessage(type, text);
            return CommandResult.Ok("Shown.");
        }
    }
}

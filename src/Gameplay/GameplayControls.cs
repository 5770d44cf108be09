/*
 * Carries out in-game commands: weather, killing hostile creatures, spawning items and creatures,
 * raids, healing, teleporting, dropping inventory, killing the player, status effects and
 * immortality. Each command method first checks the gameplay configuration switch and the game
 * objects it needs, mostly through the TryGet helpers. It reports the outcome as a CommandResult
 * with a message. Applied status effects are recorded in a static list that Tick walks to drain
 * health and remove expired entries. A static immortal flag is read by Tick, the drain and a
 * Harmony prefix on Damage(HitData). The constructor installs that prefix.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimTwitch.Commands;
using ValheimTwitch.Configuration;

namespace ValheimTwitch.Gameplay
{
    /// <summary>
    /// Instance methods read the configuration. The immortal flag and the timed-status list are
    /// static, so they are shared by every instance and by the static Tick.
    /// </summary>
    public class GameplayControls
    {
        private readonly ModConfig _config;

        /// <summary>
        /// Static so that the Harmony prefix and Tick can read it without an instance. It starts
        /// false and only SetImmortal changes it.
        /// </summary>
        public static bool ImmortalEnabled { get; private set; }

        public GameplayControls(ModConfig config)
        {
            _config = config;
            // Applies the prefix in ImmortalPatches to the single Damage(HitData) method chosen by
            // its TargetMethods.
            new Harmony("TelvoNia.ValheimTwitch.gameplay").PatchAll(typeof(ImmortalPatches));
        }

        // ---------------- Weather ----------------

        public IEnumerable<string> WeatherNames
        {
            get
            {
                // Yields nothing while no environment manager exists, for example before a world
                // is loaded.
                if (EnvMan.instance == null) yield break;
                foreach (EnvSetup env in EnvMan.instance.m_environments) yield return env.m_name;
            }
        }

        /// <summary>
        /// Compares the requested name against every environment name, ignoring case, and forces
        /// the first match using the game's own spelling. With no match, the error lists every
        /// available name.
        /// </summary>
        public CommandResult SetWeather(string weather)
        {
            string error;
            if (!TryGetEnvironment(out error)) return CommandResult.Fail(error);

            foreach (EnvSetup env in EnvMan.instance.m_environments)
            {
                if (string.Equals(env.m_name, weather, System.StringComparison.OrdinalIgnoreCase))
                {
                    EnvMan.instance.SetForceEnvironment(env.m_name);
                    return CommandResult.Ok("Weather set to '" + env.m_name + "'.");
                }
            }

            return CommandResult.Fail("Unknown weather '" + weather + "'. Available: " + string.Join(", ", WeatherNames) + ".");
        }

        public CommandResult ResetWeather()
        {
            string error;
            if (!TryGetEnvironment(out error)) return CommandResult.Fail(error);

            // Null is passed so that no environment stays forced.
            EnvMan.instance.SetForceEnvironment(null);
            return CommandResult.Ok("Weather reset to the natural cycle.");
        }

        // ---------------- Combat ----------------

        public CommandResult KillAllEnemies()
        {
            string error;
            // Works only where ZNet reports this process as the server.
            if (!TryGetServer(out error)) return CommandResult.Fail(error);

            // Counts every creature that was hit, not deaths confirmed afterwards.
            int killed = 0;
            foreach (Character character in Object.FindObjectsOfType<Character>())
            {
                // Skip players and tamed creatures; damage everything hostile.
                if (character == null || character.IsPlayer() || character.IsTamed()) continue;
                // Creatures in the Players faction are spared even when they are not tamed.
                if (character.GetFaction() == Character.Faction.Players) continue;

                HitData hit = new HitData();
                // A large flat damage value. KillPlayer and DrainOneHealth build the same hit.
                hit.m_damage.m_damage = 999999f;
                hit.m_point = character.GetCenterPoint();
                hit.m_dir = Vector3.up;
                character.Damage(hit);
                killed++;
            }

            return CommandResult.Ok("Killed " + killed + " enemies.");
        }

        // ---------------- Spawning ----------------

        public CommandResult SpawnItem(string itemName, int amount, ItemDeliveryMethod delivery)
        {
            Player player;
            string error;
            if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);

            // The name is looked up in ObjectDB. A prefab without an ItemDrop component is treated
            // as unknown, just like a missing one.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null) return CommandResult.Fail("Unknown item '" + itemName + "'.");

            if (delivery == ItemDeliveryMethod.Inventory)
            {
                // When AddItem reports failure, the command fails with a room message and nothing
                // is dropped on the ground instead.
                if (!player.GetInventory().AddItem(prefab, amount)) return CommandResult.Fail("Not enough room in the inventory for " + amount + "x " + itemName + ".");
                return CommandResult.Ok("Added " + amount + "x " + itemName + " to the inventory.");
            }

            // Ground delivery drops one stack 2 m in front of the player.
            Vector3 position = player.transform.position + player.transform.forward * 2.0f;
            // Lifts the drop 0.5 above the ground height, or above the player's own height when no
            // ZoneSystem exists.
            position.y = (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : player.transform.position.y) + 0.5f;
            ItemDrop dropped = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<ItemDrop>();
            // The whole requested amount is written into this single dropped stack.
            dropped.m_itemData.m_stack = amount;
            return CommandResult.Ok("Dropped " + amount + "x " + itemName + " on the ground.");
        }

        /// <summary>
        /// Spawns amount creatures in a ring around the local player, each at the given level and,
        /// when a viewer is given, named after the viewer.
        /// </summary>
        public CommandResult SpawnCreature(string creatureName, int amount, int level, string viewer)
        {
            Player player;
            string error;
            if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);

            // Creature prefabs come from ZNetScene and must carry a Character component to be
            // accepted.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(creatureName) : null;
            if (prefab == null || prefab.GetComponent<Character>() == null) return CommandResult.Fail("Unknown creature '" + creatureName + "'.");

            Vector3 forward = player.transform.forward;
            // Zeroing y keeps the spawn ring horizontal even when the player's forward vector
            // tilts.
            forward.y = 0f;
            for (int i = 0; i < amount; i++)
            {
                // Spreads the creatures evenly around the player. Amount 4 gives angles of 0, 90,
                // 180 and 270 degrees, while amount 1 puts the only creature straight ahead at
                // five times the flattened forward vector.
                Vector3 position = player.transform.position + Quaternion.Euler(0f, i * 360f / amount, 0f) * forward * 5.0f;
                // Snaps each spawn to the ground, or keeps the player's height when no ZoneSystem
                // exists.
                if (ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position);
                Character character = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Character>();
                character.SetLevel(level);
                // The creature's m_name is replaced only when a viewer name was supplied.
                if (!string.IsNullOrEmpty(viewer)) character.m_name = viewer;
            }

            string named = string.IsNullOrEmpty(viewer) ? "" : " named '" + viewer + "'";
            return CommandResult.Ok("Spawned " + amount + "x " + creatureName + " (level " + level + ")" + named + ".");
        }

        /// <summary>Starts the named random event at the local player, or a random one when raid is null or empty.</summary>
        public CommandResult StartRaid(string raid)
        {
            Player player;
            string error;
            if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);
            if (RandEventSystem.instance == null) return CommandResult.Fail("No world is loaded.");

            // Event names are collected first so a random pick and a case-insensitive lookup can
            // both work on the same list.
            List<string> names = RandEventSystem.instance.m_events.ConvertAll(delegate(RandomEvent value) { return value.m_name; });
            if (names.Count == 0) return CommandResult.Fail("This world has no raids.");

            // An empty raid picks a random index, and Random.Range's integer form excludes the
            // upper bound, so the result lies in 0..Count-1. Otherwise Find returns the first
            // case-insensitive match, or null when nothing matches.
            string name = string.IsNullOrEmpty(raid) ? names[Random.Range(0, names.Count)] : names.Find(delegate(string value) { return string.Equals(value, raid, System.StringComparison.OrdinalIgnoreCase); });
            if (name == null) return CommandResult.Fail("Unknown raid '" + raid + "'. Available: " + string.Join(", ", names) + ".");

            // Starts the event at the player's position, using the game's spelling of the name.
            RandEventSystem.instance.SetRandomEventByName(name, player.transform.position);
            return CommandResult.Ok("Raid '" + name + "' started.");
        }

        // ---------------- Player gameplay ----------------

        public CommandResult HealPlayer()
        {
            Player player;
            string error;
            if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);

            // Sets health directly to the maximum instead of going through healing.
            player.SetHealth(player.GetMaxHealth());
            return CommandResult.Ok("Healed to full.");
        }

        public CommandResult TeleportToSpawn()
        {
            Player player;
            string error;
            if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);

            Vector3 spawn;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // A custom spawn point in the player profile wins. Otherwise the player's private
            // m_spawnPoint field is read through Harmony's Traverse reflection.
            if (profile != null && profile.HaveCustomSpawnPoint())
            {
                spawn = profile.GetCustomSpawnPoint();
            }
            else
            {
                spawn = Traverse.Create(player).Field<Vector3>("m_spawnPoint").Value;
            }
            if (ZoneSystem.instance != null)
            {
                // Places the target 1 above the ground height, so a stored height is replaced
                // whenever a ZoneSystem exists.
                spawn.y = ZoneSystem.instance.GetGroundHeight(spawn) + 1.0f;
            }

            player.TeleportTo(spawn, player.transform.rotation, true);
            return CommandResult.Ok("Teleported to spawn point.");
        }

        public CommandResult DropInventory(InventoryDropScope scope)
        {
            Player player;
            string error;
            if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);

            // Items are gathered first and removed in a second loop, so the inventory never
            // changes while its item list is being enumerated.
            List<ItemDrop.ItemData> targets = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                bool include = true;
                // Hand takes weapons only. Equipped takes weapons plus anything equipped. Any
                // other scope takes every item.
                if (scope == InventoryDropScope.Hand)
                {
                    // Hand keeps weapons only, whether they are equipped or not.
                    include = item.IsWeapon();
                }
                else if (scope == InventoryDropScope.Equipped)
                {
                    include = item.IsWeapon() || item.m_equipped;
                }

                if (include) targets.Add(item);
            }

            // An empty selection counts as success, not failure.
            if (targets.Count == 0) return CommandResult.Ok("Nothing to drop (" + scope + ").");

            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            int index = 0;
            // Each stack is placed at an angle of index × 25 − 60 degrees, three forward lengths
            // away. Index 0 lands at −60°, index 2 at −10° and index 6 at 90°. From index 8 (140°)
            // onward, stacks land behind the player.
            foreach (ItemDrop.ItemData item in targets)
            {
                // Equipped items are unequipped before they are taken out of the inventory.
                if (item.m_equipped) player.UnequipItem(item, false);
                player.GetInventory().RemoveItem(item);

                // Fan the stacks out in front of the player instead of one pile.
                Vector3 position = origin + Quaternion.Euler(0f, index * 25f - 60f, 0f) * forward * 3.0f;
                if (ZoneSystem.instance != null) position.y = ZoneSystem.instance.GetGroundHeight(position) + 0.5f;
                else position.y = origin.y + 0.5f;

                // Each stack is dropped with its full m_stack count.
                ItemDrop dropped = ItemDrop.DropItem(item, item.m_stack, position, Quaternion.identity);
                if (dropped != null) dropped.m_autoPickup = false;
                index++;
            }

            // The count is of stacks, not of single items.
            return CommandResult.Ok("Dropped " + targets.Count + " item stacks (" + scope + ").");
        }

        public CommandResult KillPlayer()
        {
            Player player;
            string error;
            if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);

            // Refuses while immortal, because the Damage prefix would skip this hit on the local
            // player anyway.
            if (ImmortalEnabled) return CommandResult.Fail("Immortal mode is on; disable it first (/immortal off).");

            HitData hit = new HitData();
            hit.m_damage.m_damage = 999999f;
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.up;
            player.Damage(hit);
            return CommandResult.Ok("Player killed.");
        }

        // ---------------- Status effects ----------------

        // Status-effect names tried, in order, for each command word.
        private static readonly Dictionary<string, string[]> StatusCandidates = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "freezing", new[] { "Frost", "SE_Frost", "Freezing" } },
            { "poison", new[] { "Poison", "SE_Poison" } },
            { "tarred", new[] { "Tared", "Tarred", "SE_Tarred" } },
            { "burning", new[] { "Burning", "SE_Burning" } },
            { "wet", new[] { "Wet", "SE_Wet" } },
            { "smoked", new[] { "Smoked", "SE_Smoke" } },
            { "puke", new[] { "Puke", "SE_Puke" } },
            { "rested", new[] { "Rested", "SE_Rested" } },
            { "cozy", new[] { "Cozy", "SE_Cozy" } },
            { "shield", new[] { "Shield", "SE_Shield" } },
            { "harpooned", new[] { "Harpooned", "SE_Harpooned" } }
        };

        /// <summary>
        /// Lists only the dictionary keys. The extra words "normal" and "frozen", which ApplyStatus
        /// also accepts, are not included.
        /// </summary>
        public static IEnumerable<string> StatusNames
        {
            get { return StatusCandidates.Keys; }
        }

        /// <summary>
        /// One entry per player and effect pair, because ApplyStatus removes any earlier matching
        /// entry before adding a new one.
        /// </summary>
        private sealed class TimedStatus
        {
            public Player Player;
            public StatusEffect Effect;
            public float Expires;     // -1 = permanent, no timer
            public float NextTick;    // time of the next one-point health drain
        }

        /// <summary>
        /// Filled by ApplyStatus and pruned by UpdateTimedStatuses. Because it is static, every
        /// GameplayControls instance shares it.
        /// </summary>
        private static readonly List<TimedStatus> TimedStatuses = new List<TimedStatus>();

        /// <summary>
        /// Applies a status effect to the local player or, when allPlayers is set,
        /// to every player that has one. durationSeconds greater than zero removes
        /// it again; 0 keeps it until status normal is applied.
        /// </summary>
        public CommandResult ApplyStatus(string status, int durationSeconds, bool allPlayers)
        {
            // Checks the switch directly, because the "normal" path for all players needs no local
            // player and so skips TryGetLocalPlayer.
            if (!_config.GameplayEnabled.Value) return CommandResult.Fail("Gameplay commands are disabled in the configuration.");

            if (string.Equals(status, "normal", System.StringComparison.OrdinalIgnoreCase))
            {
                if (allPlayers)
                {
                    int cleared = 0;
                    foreach (Player target in GetAllPlayers())
                    {
                        if (target == null || target.GetSEMan() == null) continue;
                        target.GetSEMan().RemoveAllStatusEffects(false);
                        cleared++;
                    }

                    // Drops every tracked entry, including those of players not found above, so no
                    // drain continues anywhere.
                    TimedStatuses.Clear();
                    return CommandResult.Ok("Removed all status effects from " + cleared + " player(s).");
                }

                Player player;
                string error;
                if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);
                player.GetSEMan().RemoveAllStatusEffects(false);
                // Only the local player's entries are dropped, so other players' timers keep
                // running.
                TimedStatuses.RemoveAll(delegate(TimedStatus entry) { return entry.Player == player; });
                return CommandResult.Ok("All status effects removed.");
            }

            List<Player> targets;
            if (allPlayers)
            {
                targets = GetAllPlayers();
                if (targets.Count == 0) return CommandResult.Fail("No players found.");
            }
            else
            {
                Player player;
                string error;
                if (!TryGetLocalPlayer(out player, out error)) return CommandResult.Fail(error);
                targets = new List<Player> { player };
            }

            // "frozen" is accepted as another word for "freezing" before the lookup.
            if (string.Equals(status, "frozen", System.StringComparison.OrdinalIgnoreCase)) status = "freezing";
            string[] candidates;
            if (!StatusCandidates.TryGetValue(status, out candidates))
            {
                return CommandResult.Fail("Unknown status '" + status + "'. Available: normal, " + string.Join(", ", StatusNames) + ".");
            }

            // Resolves the first candidate name that matches any loaded StatusEffect, so candidate
            // order decides which effect is used.
            StatusEffect effect = FindStatusEffect(candidates);
            if (effect == null)
            {
                // When nothing matches, the error lists the effects active on the first target and
                // the game's SE_ effect names.
                Player sample = targets[0];
                List<string> active = sample.GetSEMan() != null
                    ? sample.GetSEMan().GetStatusEffects().ConvertAll(delegate(StatusEffect value) { return value.name; })
                    : new List<string>();
                return CommandResult.Fail(
                    "Status '" + status + "' was not found in this world. Active on player: " + string.Join(", ", active) +
                    ". Game effects: " + string.Join(", ", GameStatusNames()) + ".");
            }

            foreach (Player player in targets)
            {
                if (player == null || player.GetSEMan() == null) continue;
                player.GetSEMan().AddStatusEffect(effect, true, 0, 0f, -1);
                // Replaces any earlier entry for the same player and effect, so reapplying
                // restarts the timer rather than doubling the drain. Poison for 30 s followed by
                // poison for 10 s leaves only the 10 s timer.
                TimedStatuses.RemoveAll(delegate(TimedStatus entry) { return entry.Player == player && entry.Effect == effect; });
                TimedStatuses.Add(new TimedStatus
                {
                    Player = player,
                    Effect = effect,
                    Expires = durationSeconds > 0 ? Time.time + durationSeconds : -1f,
                    NextTick = Time.time + 1.0f
                });
            }

            string duration = durationSeconds > 0 ? " for " + durationSeconds + "s" : " until normal";
            string scope = allPlayers ? "all players" : "the local player";
            return CommandResult.Ok("Applied " + status + " to " + scope + duration + ".");
        }

        private static List<Player> GetAllPlayers()
        {
            List<Player> players = new List<Player>();
            // Only Player objects currently in the scene are returned, with null entries filtered
            // out.
            foreach (Player player in Object.FindObjectsOfType<Player>())
            {
                if (player != null) players.Add(player);
            }
            return players;
        }

        private static void UpdateTimedStatuses()
        {
            if (TimedStatuses.Count == 0) return;
            // Walks backwards so that RemoveAt never shifts an entry that has not been visited
            // yet.
            for (int i = TimedStatuses.Count - 1; i >= 0; i--)
            {
                TimedStatus entry = TimedStatuses[i];
                Player player = entry.Player;
                // A destroyed Unity object compares equal to null, so entries for players that no
                // longer exist are discarded.
                if (player == null)
                {
                    TimedStatuses.RemoveAt(i);
                    continue;
                }

                // An effect that the game has already ended, by its own lifetime or otherwise,
                // drains no more.
                if (player.GetSEMan() == null || !player.GetSEMan().HaveStatusEffect(entry.Effect.NameHash()))
                {
                    TimedStatuses.RemoveAt(i);
                    continue;
                }

                // Entries with Expires −1 never reach this branch and stay until the effect ends
                // or "normal" clears them.
                if (entry.Expires >= 0f && Time.time >= entry.Expires)
                {
                    player.GetSEMan().RemoveStatusEffect(entry.Effect, true);
                    TimedStatuses.RemoveAt(i);
                    continue;
                }

                // Drain one health point per second while the effect remains
                // active. Immortal mode suppresses the drain.
                if (Time.time >= entry.NextTick)
                {
                    // NextTick advances by exactly one second rather than to now plus one. After a
                    // stall, one point is drained per call until the schedule catches up.
                    entry.NextTick += 1.0f;
                    // The schedule still advances while immortal, so turning immortality off does
                    // not release a backlog of drains.
                    if (!ImmortalEnabled) DrainOneHealth(player);
                }
            }
        }

        private static void DrainOneHealth(Player player)
        {
            // Above 1 health, exactly one point is taken. At 1 or below, a lethal hit is applied
            // instead. Health 1.5 drops to 0.5, and the next tick then deals the hit.
            if (player.GetHealth() > 1f)
            {
                player.SetHealth(player.GetHealth() - 1f);
                return;
            }

            HitData hit = new HitData();
            hit.m_damage.m_damage = 999999f;
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.up;
            player.Damage(hit);
        }

        // ---------------- Status resolution ----------------

        private static StatusEffect FindStatusEffect(string[] candidates)
        {
            // Resources.FindObjectsOfTypeAll also returns loaded assets that are not placed in the
            // scene, which is where the status-effect definitions are found.
            StatusEffect[] all = Resources.FindObjectsOfTypeAll<StatusEffect>();
            // Candidates form the outer loop, so an earlier candidate wins even if a later one
            // appears first in the array.
            foreach (string candidate in candidates)
            {
                foreach (StatusEffect value in all)
                {
                    if (value != null && string.Equals(value.name, candidate, System.StringComparison.OrdinalIgnoreCase)) return value;
                }
            }
            return null;
        }

        private static IEnumerable<string> GameStatusNames()
        {
            foreach (StatusEffect value in Resources.FindObjectsOfTypeAll<StatusEffect>())
            {
                // Only names starting with SE_, ignoring case, are listed.
                if (value != null && value.name.StartsWith("SE_", System.StringComparison.OrdinalIgnoreCase)) yield return value.name;
            }
        }

        // ---------------- Immortality ----------------

        public CommandResult SetImmortal(bool? enabled)
        {
            if (!_config.GameplayEnabled.Value) return CommandResult.Fail("Gameplay commands are disabled in the configuration.");

            // Null toggles the flag, while true or false sets it. With the flag off, null turns it
            // on.
            ImmortalEnabled = enabled ?? !ImmortalEnabled;
            return CommandResult.Ok(ImmortalEnabled ? "Immortal mode enabled." : "Immortal mode disabled.");
        }

        /// <summary>Runs each frame: updates the timed statuses and restores health while immortal.</summary>
        public static void Tick()
        {
            // Timed statuses are updated whether or not immortality is on.
            UpdateTimedStatuses();
            if (!ImmortalEnabled) return;

            Player player = Player.m_localPlayer;
            // While immortal, any local player health at or below zero is reset to the maximum,
            // whatever lowered it.
            if (player != null && player.GetHealth() <= 0f)
            {
                player.SetHealth(player.GetMaxHealth());
            }
        }

        // ---------------- Local validation ----------------

        private bool TryGetEnvironment(out string error)
        {
            // Each helper checks the configuration switch first and the needed game object second.
            // It sets error to null on success.
            if (!_config.GameplayEnabled.Value) { error = "Gameplay commands are disabled in the configuration."; return false; }
            if (EnvMan.instance == null) { error = "No world is loaded."; return false; }
            error = null;
            return true;
        }

        private bool TryGetLocalPlayer(out Player player, out string error)
        {
            player = null;
            if (!_config.GameplayEnabled.Value) { error = "Gameplay commands are disabled in the configuration."; return false; }
            player = Player.m_localPlayer;
            if (player == null) { error = "No local player yet."; return false; }
            error = null;
            return true;
        }

        private bool TryGetServer(out string error)
        {
            if (!_config.GameplayEnabled.Value) { error = "Gameplay commands are disabled in the configuration."; return false; }
            // Requires both a ZNet instance and IsServer to be true.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { error = "Killing enemies can only be done on the host/server."; return false; }
            error = null;
            return true;
        }
    }

    /// <summary>
    /// Patched by the GameplayControls constructor. The prefix reads
    /// GameplayControls.ImmortalEnabled on every damage call.
    /// </summary>
    [HarmonyPatch]
    internal static class ImmortalPatches
    {
        /// <summary>
        /// Only one method is ever yielded. If none of the three types declares Damage(HitData)
        /// itself, nothing is patched.
        /// </summary>
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Patch the most derived declared Damage(HitData).
            foreach (System.Type type in new[] { typeof(Player), typeof(Humanoid), typeof(Character) })
            {
                MethodInfo method = AccessTools.DeclaredMethod(type, "Damage", new[] { typeof(HitData) });
                if (method != null)
                {
                    yield return method;
                    yield break;
                }
            }
        }

        [HarmonyPrefix]
        private static bool BlockDamage(Character __instance)
        {
            // Returning false makes Harmony skip the original Damage. That happens only while
            // immortal and only for the local player, so other players and creatures still take
            // damage.
            return !(GameplayControls.ImmortalEnabled && __instance is Player && __instance == Player.m_localPlayer);
        }
    }
}

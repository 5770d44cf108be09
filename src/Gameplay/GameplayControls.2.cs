using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimTwitch.Commands;
using ValheimTwitch.Configuration;

namespace ValheimTwitch.Gameplay
{
    /// <summary>
    /// Viewer-driven in-game controls: weather, an enemy wipe, healing and an immortal mode.
    /// The immortal mode is a Harmony prefix on the damage entry point, backed by a
    /// per-tick heal.
    /// </summary>
    public class GameplayControls
    {
        /// <summary>
        /// Static so the Harmony prefix and the static Tick can read it without an instance. It is
        /// only changed through SetImmortal.
        /// </summary>
        public static bool ImmortalEnabled { get; private set; }

        private readonly ModConfig _config;

        public GameplayControls(ModConfig config)
        {
            _config = config;

            // The damage prefix is kept as its own patch class with its own Harmony instance.
            new Harmony("TelvoNia.ValheimTwitch.gameplay").PatchAll(typeof(ImmortalPatches));
        }

        /// <summary>
        /// Evaluated lazily, so EnvMan is checked when enumerated. The sequence is empty when no
        /// world is loaded.
        /// </summary>
        public IEnumerable<string> WeatherNames
        {
            get
            {
                if (EnvMan.instance == null)
                {
                    yield break;
                }
                foreach (EnvSetup env in EnvMan.instance.m_environments)
                {
                    yield return env.m_name;
                }
            }
        }

        public CommandResult SetWeather(string weather)
        {
            string error;
            if (!TryGetEnvironment(out error))
            {
                return CommandResult.Fail(error);
            }

            foreach (EnvSetup env in EnvMan.instance.m_environments)
            {
                // The match ignores case, but the environment's own spelling is what gets forced
                // and reported.
                if (string.Equals(env.m_name, weather, StringComparison.OrdinalIgnoreCase))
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
            if (!TryGetEnvironment(out error))
            {
                return CommandResult.Fail(error);
            }
            // Null clears the forced environment.
            EnvMan.instance.SetForceEnvironment(null);
            return CommandResult.Ok("Weather reset to the natural cycle.");
        }

        public CommandResult KillAllEnemies()
        {
            string error;
            if (!TryGetServer(out error))
            {
                return CommandResult.Fail(error);
            }

            int killed = 0;
            // Only active loaded objects are found, so characters in unloaded areas are untouched.
            Character[] characters = UnityEngine.Object.FindObjectsOfType<Character>();
            foreach (Character character in characters)
            {
                // Players, tamed creatures and anything in the Players faction are skipped.
                if (character == null || character.IsPlayer() || character.IsTamed())
                {
                    continue;
                }
                if (character.GetFaction() == Character.Faction.Players)
                {
                    continue;
                }

                HitData hit = new HitData();
                // The damage goes through Character.Damage so the game's normal death handling
                // runs. The count includes every character hit.
                hit.m_damage.m_damage = 999999f;
                hit.m_point = character.GetCenterPoint();
                hit.m_dir = Vector3.up;
                character.Damage(hit);
                killed++;
            }

            return CommandResult.Ok(string.Format("Killed {0} enemies.", killed));
        }

        /// <summary>
        /// This acts only on the local player.
        /// </summary>
        public CommandResult HealPlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return CommandResult.Fail("No local player yet.");
            }

            player.SetHealth(player.GetMaxHealth());
            return CommandResult.Ok("Healed to full.");
        }

        /// <summary>
        /// Enables/disables immortal mode. Null toggles the current state.
        /// </summary>
        public CommandResult SetImmortal(bool? enabled)
        {
            if (!_config.GameplayEnabled.Value)
            {
                return CommandResult.Fail("Gameplay commands are disabled in the configuration.");
            }

            ImmortalEnabled = enabled ?? !ImmortalEnabled;
            return CommandResult.Ok(ImmortalEnabled ? "Immortal mode enabled." : "Immortal mode disabled.");
        }

        /// <summary>
        /// Restores the local player to full health if it reaches zero while immortal mode is on.
        /// </summary>
        public static void Tick()
        {
            // Backstop for damage that reaches health without going through the patched Damage. It
            // restores health only once it is at or below zero.
            if (!ImmortalEnabled)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player != null && player.GetHealth() <= 0f)
            {
                player.SetHealth(player.GetMaxHealth());
            }
        }

        private bool TryGetEnvironment(out string error)
        {
            if (!_config.GameplayEnabled.Value)
            {
                error = "Gameplay commands are disabled in the configuration.";
                return false;
            }
            if (EnvMan.instance == null)
            {
                error = "No world is loaded.";
                return false;
            }
            error = null;
            return true;
        }

        private bool TryGetServer(out string error)
        {
            if (!_config.GameplayEnabled.Value)
            {
                error = "Gameplay commands are disabled in the configuration.";
                return false;
            }
            // Fails when there is no network instance or this peer is not the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                error = "Killing enemies can only be done on the host/server.";
                return false;
            }
            error = null;
            return true;
        }
    }

    /// <summary>
    /// The immortal-mode hook, patched separately from the plugin's other patches.
    /// </summary>
    [HarmonyPatch]
    internal static class ImmortalPatches
    {
        /// <summary>Patches the first of Player, Humanoid and Character that declares Damage(HitData).</summary>
        [HarmonyTargetMethods]
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // The most derived type is tried first, and DeclaredMethod ignores inherited members.
            // Only the first declared override is patched; otherwise the method on Character is.
            foreach (Type type in new[] { typeof(Player), typeof(Humanoid), typeof(Character) })
            {
                MethodInfo method = AccessTools.DeclaredMethod(type, "Damage", new[] { typeof(HitData) });
                if (method != null)
                {
                    yield return method;
                    yield break;
                }
            }
        }

        /// <summary>
        /// Returning false skips the original Damage. That happens only for the local player while
        /// immortal; every other character, other players included, is damaged normally.
        /// </summary>
        [HarmonyPrefix]
        private static bool BlockDamage(Character __instance)
        {
            return !(__instance is Player && __instance == Player.m_localPlayer && GameplayControls.ImmortalEnabled);
        }
    }
}

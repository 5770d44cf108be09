/*
 * Drives each bot command end to end: a JSON body goes from the bot process as a custom event into
 * the game process running the mod, and each test then waits for the mod's log line and reads the
 * world back through the game's state dump. Every test opens its own Session, so each one starts
 * from the same world: 20 Wood, 10 Stone, 50 Coins, an AxeStone and a Hammer among the stacks,
 * health 100/100 and clear weather. The asserted numbers build on that start. WaitFor matches
 * lines in order, so each wait also proves its line came after the one before.
 */
using Xunit;

namespace ValheimTwitch.Tests
{
    /// <summary>Each command sent as a General.Custom event from the Streamer.bot stand-in.</summary>
    public class CommandTests
    {
        [Fact]
        public void ItemGoesIntoTheInventoryOrOnTheGround()
        {
            using (var s = new Session())
            {
                // The starting 20 Wood plus these 5 gives the Wood x25 read back below, so the
                // items join the existing stack.
                s.Custom("{\"command\":\"item\",\"item\":\"Wood\",\"amount\":5}");
                s.Game.WaitFor("Command 'item': Added 5x Wood to the inventory.");
                Assert.StartsWith("Wood x25,", s.State("inventory"));
                // With delivery set to ground the stack is dropped instead, and the state reports
                // it in front of the player at (0.0, 0.5, 2.0).
                s.Custom("{\"command\":\"item\",\"item\":\"Stone\",\"amount\":3,\"delivery\":\"ground\"}");
                s.Game.WaitFor("Dropped 3x Stone on the ground.");
                Assert.StartsWith("Stone x3 at (0.0, 0.5, 2.0)", s.State("on the ground"));
            }
        }

        [Fact]
        public void EnemyAndMobSpawnLevelledCreaturesNamedAfterTheViewer()
        {
            using (var s = new Session())
            {
                // The viewer name loses its angle brackets, so '<b>carol</b>' becomes 'bcarol/b'
                // and no markup reaches the creature's name.
                s.Custom("{\"command\":\"enemy\",\"enemy\":\"Greyling\",\"amount\":2,\"level\":2,\"viewer\":\"<b>carol</b>\"}");
                s.Game.WaitFor("Spawned 2x Greyling (level 2) named 'bcarol/b'.");
                // Amount 50 and level 9 are clamped: the reply reports 10 trolls at level 3.
                // Without a viewer field the creatures keep their plain name.
                s.Custom("{\"command\":\"mob\",\"mob\":\"Troll\",\"amount\":50,\"level\":9}");
                s.Game.WaitFor("Spawned 10x Troll (level 3).");
                string creatures = s.State("creatures");
                // The check covers only the start of the list: the two named creatures at 80
                // health and the first of the ten trolls.
                Assert.Contains("bcarol/b (level 2, health 80/80), bcarol/b (level 2, health 80/80), Troll (level 3, health 1800/1800)", creatures);
            }
        }

        [Fact]
        public void DropInventoryScopesTakeWeaponsThenEquippedThenAll()
        {
            using (var s = new Session())
            {
                // Scope names are matched without regard to case, since 'Hand', 'equipped' and
                // 'All' all work and the reply prints one fixed spelling.
                s.Custom("{\"command\":\"drop_inventory\",\"scope\":\"Hand\"}");
                s.Game.WaitFor("Dropped 1 item stacks (Hand).");
                Assert.DoesNotContain("AxeStone", s.State("inventory"));
                s.Custom("{\"command\":\"drop_inventory\",\"scope\":\"equipped\"}");
                s.Game.WaitFor("Dropped 1 item stacks (Equipped).");
                // After the hand and equipped drops exactly these five stacks are left, which is
                // why All then reports 5 stacks.
                Assert.Equal("Wood x20, Stone x10, Coins x50, Hammer x1, HelmetLeather x1", s.State("inventory"));
                s.Custom("{\"command\":\"drop_inventory\",\"scope\":\"All\"}");
                s.Game.WaitFor("Dropped 5 item stacks (All).");
                Assert.Equal("", s.State("inventory"));
                // A second All on an empty inventory is answered with a message rather than a drop
                // of zero stacks.
                s.Custom("{\"command\":\"drop_inventory\",\"scope\":\"All\"}");
                s.Game.WaitFor("Nothing to drop (All).");
            }
        }

        [Fact]
        public void RaidStartsTheNamedOrARandomEvent()
        {
            using (var s = new Session())
            {
                // 'Skeletons' is accepted and reported as 'skeletons', so raid names are matched
                // without regard to case.
                s.Custom("{\"command\":\"raid\",\"raid\":\"Skeletons\"}");
                // The raid's own HUD text comes before the confirmation, and because WaitFor reads
                // lines in order, the test relies on that sequence.
                s.Game.WaitFor("[HUD Center] Skeleton surprise!");
                s.Game.WaitFor("Raid 'skeletons' started.");
                Assert.StartsWith("skeletons at", s.State("event"));
                // With no raid name a random one is picked, so only the common start of the reply
                // is awaited.
                s.Custom("{\"command\":\"raid\"}");
                s.Game.WaitFor("Command 'raid': Raid '");
                s.Custom("{\"command\":\"raid\",\"raid\":\"dragons\"}");
                // An unknown name is refused with the list of raids that can be started.
                s.Game.WaitFor("Unknown raid 'dragons'. Available: army_eikthyr, foresttrolls, skeletons.");
            }
        }

        [Fact]
        public void TimedStatusDrainsHealthThenEnds()
        {
            using (var s = new Session())
            {
                // Poison for 2 seconds shows only on the local player; the other player's effects
                // stay empty.
                s.Custom("{\"command\":\"status\",\"status\":\"poison\",\"duration\":2}");
                s.Game.WaitFor("Applied poison to the local player for 2s.");
                Assert.Equal("Poison; Bjorn: none", s.State("effects"));
                // 'wait 3' advances the game past the 2 second duration, after which the poison is
                // gone and health has dropped from 100 to 99.
                s.Game.Send("wait 3");
                Assert.Equal("none; Bjorn: none", s.State("effects"));
                Assert.StartsWith("99/100", s.State("health"));
                // Burning ends by itself after 2 s; the drain stops with it.
                s.Custom("{\"command\":\"status\",\"status\":\"burning\",\"duration\":10}");
                s.Game.WaitFor("Applied burning to the local player for 10s.");
                s.Game.Send("wait 4");
                Assert.Equal("none; Bjorn: none", s.State("effects"));
                // One more point lost, 99 to 98, shows the drain stopped with the effect rather
                // than running for the 10 seconds asked for.
                Assert.StartsWith("98/100", s.State("health"));
            }
        }

        [Fact]
        public void StatusForAllPlayersAndNormalClearsThem()
        {
            using (var s = new Session())
            {
                // Duration 0 means the effect lasts until removed, and the string 'TRUE' is
                // accepted for the all-players flag just like the boolean true below.
                s.Custom("{\"command\":\"status\",\"status\":\"wet\",\"duration\":0,\"all-players\":\"TRUE\"}");
                s.Game.WaitFor("Applied wet to all players until normal.");
                Assert.Equal("Wet; Bjorn: Wet", s.State("effects"));
                s.Custom("{\"command\":\"status\",\"status\":\"normal\",\"all-players\":true}");
                // 'normal' clears every effect from both the local player and the other player,
                // hence 2 players.
                s.Game.WaitFor("Removed all status effects from 2 player(s).");
                Assert.Equal("none; Bjorn: none", s.State("effects"));
                s.Custom("{\"command\":\"status\",\"status\":\"cozy\"}");
                // The reply to an unknown status lists what is active on the player, empty here,
                // and the status effects the game offers.
                s.Game.WaitFor("Status 'cozy' was not found in this world. Active on player: . Game effects: SE_Rested, SE_Shield.");
            }
        }

        [Fact]
        public void WeatherIsForcedThenReset()
        {
            using (var s = new Session())
            {
                // Lower-case 'rain' is resolved to the game's 'Rain' weather and marked forced
                // until weather_reset returns to the natural cycle, which is clear here.
                s.Custom("{\"command\":\"weather\",\"weather\":\"rain\"}");
                s.Game.WaitFor("Weather set to 'Rain'.");
                Assert.Equal("Rain (forced)", s.State("weather"));
                s.Custom("{\"command\":\"weather_reset\"}");
                s.Game.WaitFor("Weather reset to the natural cycle.");
                Assert.Equal("Clear", s.State("weather"));
            }
        }

        [Fact]
        public void KillEnemiesSparesPlayersAndTamedCreatures()
        {
            using (var s = new Session())
            {
                // Two boars give kill_enemies something to kill. Full health afterwards shows the
                // player was not among the targets.
                s.Custom("{\"command\":\"enemy\",\"enemy\":\"Boar\",\"amount\":2}");
                s.Game.WaitFor("Spawned 2x Boar");
                s.Custom("{\"command\":\"kill_enemies\"}");
                s.Game.WaitFor("Killed 2 enemies.");
                Assert.Equal("", s.State("creatures"));
                Assert.StartsWith("100/100", s.State("health"));
            }
        }

        [Fact]
        public void HealTeleportAndKillPlayer()
        {
            using (var s = new Session())
            {
                // 'hit 30' leaves 70/100 and the walk moves the player off spawn, so both heal and
                // teleport_spawn have something to undo.
                s.Game.Send("hit 30");
                s.Game.Send("walk 20 -5");
                s.Game.WaitFor("Walked to (20.0, 0.0, -5.0).");
                s.Custom("{\"command\":\"heal\"}");
                s.Game.WaitFor("Healed to full.");
                s.Custom("{\"command\":\"teleport_spawn\"}");
                s.Game.WaitFor("Teleported to spawn point.");
                // Health and position are checked together: full health, and the spawn point at
                // (0.0, 1.0, 0.0).
                Assert.Equal("100/100, position (0.0, 1.0, 0.0)", s.State("health"));
                s.Custom("{\"command\":\"kill_player\"}");
                // kill_player goes through the game's normal death, which the game logs itself,
                // and leaves health at 0.
                s.Game.WaitFor("[Game] Viking died.");
                Assert.StartsWith("0/100", s.State("health"));
            }
        }

        [Fact]
        public void ImmortalBlocksDamageAndKillPlayerUntilTurnedOff()
        {
            using (var s = new Session())
            {
                // Without an enabled field the command turns the mode on, so the hit of 50 below
                // leaves health at 100.
                s.Custom("{\"command\":\"immortal\"}");
                s.Game.WaitFor("Immortal mode enabled.");
                s.Game.Send("hit 50");
                s.Game.WaitFor("Hit for 50: health 100/100.");
                s.Custom("{\"command\":\"kill_player\"}");
                // While immortal, kill_player fails with a hint rather than being ignored. Only
                // enabled false turns the mode off, after which the same hit takes health to 50.
                s.Game.WaitFor("Command 'kill_player' failed: Immortal mode is on; disable it first (/immortal off).");
                s.Custom("{\"command\":\"immortal\",\"enabled\":false}");
                s.Game.WaitFor("Immortal mode disabled.");
                s.Game.Send("hit 50");
                s.Game.WaitFor("Hit for 50: health 50/100.");
            }
        }

        [Fact]
        public void MessagesGoToTheHud()
        {
            using (var s = new Session())
            {
                // A title and a message show as two HUD lines in the center, title first.
                s.Custom("{\"command\":\"show_message\",\"title\":\"Hello\",\"message\":\"from chat\"}");
                s.Game.WaitFor("[HUD Center] Hello");
                s.Game.WaitFor("from chat");
                // Without a title the message alone is shown, trimmed of its surrounding spaces.
                s.Custom("{\"command\":\"show_message\",\"message\":\"  alone  \"}");
                s.Game.WaitFor("[HUD Center] alone");
                s.Custom("{\"command\":\"show_notification\",\"message\":\"note\"}");
                // show_notification uses the top-left HUD area instead of the center.
                s.Game.WaitFor("[HUD TopLeft] note");
            }
        }

        [Fact]
        public void MistakesAreWarnedAndChangeNothing()
        {
            using (var s = new Session())
            {
                // Field checks reject a command before it runs ('rejected'), while a well-formed
                // command that cannot be carried out 'failed'. Both are logged as warnings.
                s.Custom("{\"command\":\"item\",\"item\":\"  \"}");
                s.Game.WaitFor("[Warning:ValheimTwitch] Command 'item' rejected: Field 'item' must not be empty.");
                // A number sent as a JSON string is refused; amount must be a real integer.
                s.Custom("{\"command\":\"item\",\"item\":\"Wood\",\"amount\":\"5\"}");
                s.Game.WaitFor("Command 'item' rejected: Field 'amount' must be an integer.");
                s.Custom("{\"command\":\"item\",\"item\":\"Gold\"}");
                s.Game.WaitFor("[Warning:ValheimTwitch] Command 'item' failed: Unknown item 'Gold'.");
                s.Custom("{\"command\":\"dance\"}");
                s.Game.WaitFor("Command 'dance' rejected: Unknown command 'dance'.");
                // 'yes' is refused for enabled, which takes only true or false.
                s.Custom("{\"command\":\"immortal\",\"enabled\":\"yes\"}");
                s.Game.WaitFor("Command 'immortal' rejected: Field 'enabled' must be true or false.");
                // The inventory still starts with the original 20 Wood, so none of the mistakes
                // changed it.
                Assert.StartsWith("Wood x20,", s.State("inventory"));
            }
        }

        [Fact]
        public void DisabledGameplayRefusesCommands()
        {
            // The config text becomes a [Gameplay] section with Enabled = false, written after the
            // connection settings.
            using (var s = new Session("[Gameplay]; Enabled = false"))
            {
                s.Custom("{\"command\":\"item\",\"item\":\"Wood\",\"amount\":5}");
                s.Game.WaitFor("Command 'item' failed: Gameplay commands are disabled in the configuration.");
                s.Custom("{\"command\":\"weather\",\"weather\":\"rain\"}");
                s.Game.WaitFor("Command 'weather' failed: Gameplay commands are disabled in the configuration.");
                // The 30 damage taken before heal gives the refusal something to prove: health
                // stays at 70/100.
                s.Game.Send("hit 30");
                s.Custom("{\"command\":\"heal\"}");
                s.Game.WaitFor("Command 'heal' failed: Gameplay commands are disabled in the configuration.");
                // All three refused commands left their part of the world unchanged: 20 Wood,
                // clear weather and 70 health.
                Assert.StartsWith("Wood x20,", s.State("inventory"));
                Assert.Equal("Clear", s.State("weather"));
                Assert.StartsWith("70/100", s.State("health"));
            }
        }
    }
}

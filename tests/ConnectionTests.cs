/*
 * Tests the link between the mod and the bot process: password login, event delivery to the HUD,
 * the path for a server that sends no Hello, reconnects, and the client's status text and DoAction
 * call. The first four tests run full game sessions. The last two build the client directly and
 * drive it from the test thread with Pump, which runs queued main-thread work and Tick in place of
 * the game loop.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using ValheimTwitch.Configuration;
using ValheimTwitch.Networking;
using Xunit;

namespace ValheimTwitch.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void PasswordAuthenticatesAndTwitchEventsShowInTheHud()
        {
            // The password line lands in the [WebSocket] section after the port, and the bot is
            // started requiring the same password.
            using (var s = new Session("Password = secret", "--password secret"))
            {
                Assert.Contains("Authenticated with Streamer.bot.", s.Game.Output);
                s.Bot.Send("twitch Follow {\"user\":\"alice\"}");
                s.Game.WaitFor("[HUD Center] New Follower!");
                s.Game.WaitFor("alice followed the channel!");
                s.Bot.Send("twitch Raid {\"user\":\"bob\",\"viewers\":3}");
                s.Game.WaitFor("bob has raided with 3 viewers!");
            }
        }

        [Fact]
        public void WrongPasswordIsReportedAndNotRetried()
        {
            // waitSubscribed is off because a failed login never subscribes.
            using (var s = new Session("Password = wrong", "--password secret", waitSubscribed: false))
            {
                s.Game.WaitFor("Authentication failed");
                // 2.5 seconds is longer than the 1 second reconnect delay the session writes, so
                // any retry would have logged a second connecting line.
                Thread.Sleep(2500);
                Assert.Equal(1, s.Game.Count("Connecting to Streamer.bot"));
                Assert.Equal(0, s.Game.Count("Subscribed to Streamer.bot events"));
            }
        }

        [Fact]
        public void ServerWithoutHelloGetsASubscribeAfterThreeSeconds()
        {
            using (var s = new Session(botArgs: "--no-hello", waitSubscribed: false))
            {
                // When no Hello comes, the mod subscribes anyway after about three seconds. The
                // timeout is raised to 6, and the elapsed time must exceed 2.5.
                s.Game.WaitFor("waiting for Hello");
                var clock = System.Diagnostics.Stopwatch.StartNew();
                s.Game.WaitFor("assuming a legacy Streamer.bot server", 6);
                Assert.True(clock.Elapsed.TotalSeconds > 2.5);
                s.Game.WaitFor("Subscribed to Streamer.bot events");
            }
        }

        [Fact]
        public void ClosedConnectionReconnectsAfterTheDelay()
        {
            using (var s = new Session())
            {
                s.Bot.Send("close");
                s.Game.WaitFor("WebSocket connection to Streamer.bot closed");
                // The delay of 1 comes from the ReconnectDelay the session writes into the config.
                s.Game.WaitFor("Reconnecting in 1 seconds...");
                s.Game.WaitFor("Subscribed to Streamer.bot events");
            }
        }

        [Fact]
        public void DoActionReachesStreamerBotAndDescribeStatusFollowsTheConnection()
        {
            int port = Proc.FreePort();
            // A 30 second reconnect delay keeps the client from retrying while the test reads its
            // status after the bot closes.
            var client = NewClient(port, 30);
            string endpoint = "127.0.0.1:" + port;
            using (Proc bot = Proc.Bot(port))
            {
                bot.WaitFor("Listening");
                Assert.Equal("Not connected to Streamer.bot at " + endpoint + ".", client.DescribeStatus());
                // Without a connection DoAction returns false rather than sending anything.
                Assert.False(client.DoAction("Greet", null));
                client.Connect();
                Assert.Equal("Connecting to Streamer.bot at " + endpoint + "...", client.DescribeStatus());
                Pump(client, () => client.IsSubscribed);
                Assert.Equal("Connected to Streamer.bot at " + endpoint + " (subscribed to events).", client.DescribeStatus());

                Assert.True(client.DoAction("Greet", new JObject { ["who"] = "alice" }));
                Pump(client, () => bot.Output.Contains("DoAction 'Greet' args {\"who\":\"alice\"}"));

                bot.Send("close");
                Pump(client, () => !client.IsConnected);
                // With auto reconnect on, the status after a lost connection says it is retrying
                // and includes the close code. After Close it no longer says retrying.
                Assert.StartsWith("Not connected to Streamer.bot at " + endpoint + "; retrying. Connection closed (code", client.DescribeStatus());
                client.Close();
                Assert.StartsWith("Not connected to Streamer.bot at " + endpoint + ". Connection closed (code", client.DescribeStatus());
            }
        }

        [Fact]
        public void ConnectRightAfterCloseIgnoresTheOldSocketsClose()
        {
            int port = Proc.FreePort();
            // A reconnect delay of 0 means a stale close could reconnect at once; the connection
            // count of 2 and the null LastError rule that out.
            var client = NewClient(port, 0);
            using (Proc bot = Proc.Bot(port))
            {
                bot.WaitFor("Listening");
                client.Connect();
                Pump(client, () => client.IsSubscribed);
                client.Close();
                // The old socket's close callback is queued before the new Connect.
                Thread.Sleep(500);
                client.Connect();
                Pump(client, () => client.IsSubscribed);
                Thread.Sleep(500);
                Assert.Equal(2, bot.Count("Client connected."));
                Assert.Null(client.LastError);
                client.Close();
            }
        }

        /// <summary>A client run directly against the Streamer.bot stand-in on the given port.</summary>
        private static StreamerBotClient NewClient(int port, int reconnectDelay)
        {
            string cfg = Path.Combine(Path.GetTempPath(), "vt-client-" + port + ".cfg");
            File.WriteAllText(cfg, "[WebSocket]\nPort = " + port + "\nAutoReconnect = true\nReconnectDelay = " + reconnectDelay + "\n");
            // The client logs through the plugin's static Log field. No plugin instance exists
            // outside the game, so the field is set here by reflection.
            typeof(ValheimTwitchPlugin).GetField("Log", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new ManualLogSource("test"));
            return new StreamerBotClient(new ModConfig(new ConfigFile(cfg)));
        }

        /// <summary>
        /// Runs queued main-thread work and the client's Tick every 20 ms, up to 500 times or about
        /// 10 seconds, then asserts that the condition holds.
        /// </summary>
        private static void Pump(StreamerBotClient client, System.Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
            {
                MainThreadDispatcher.InvokePending();
                client.Tick();
                Thread.Sleep(20);
            }
            Assert.True(done());
        }
    }
}

/*
 * Pins down how raw Streamer.bot messages, Twitch event notifications and command payloads are
 * parsed, by feeding literal JSON through the static TryParse and TryFormatNotification methods.
 * Each test then asserts on the parsed fields, the formatted text or the exact error string. The
 * tests share no state and can run in any order.
 */
using Newtonsoft.Json.Linq;
using ValheimTwitch.Commands;
using ValheimTwitch.Configuration;
using ValheimTwitch.Networking;
using Xunit;

namespace ValheimTwitch.Tests
{
    /// <summary>The rules that the jobs rest on: message parsing, event wording and payload checks.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Asserts that parsing succeeded before handing the message back, so a rejected input
        /// fails the test here instead of surfacing later as a null.
        /// </summary>
        private static ParsedStreamerBotMessage Parse(string raw)
        {
            Assert.True(StreamerBotEventParser.TryParse(raw, out ParsedStreamerBotMessage message));
            return message;
        }

        [Fact]
        public void ParserTakesHelloThenResponseThenEvent()
        {
            // A request of "Hello" with authentication counts as a hello; InstanceName stays null
            // because the JSON has no such field.
            ParsedStreamerBotMessage hello = Parse("{\"request\":\"Hello\",\"status\":\"ok\",\"authentication\":{\"salt\":\"s\",\"challenge\":\"c\"}}");
            Assert.True(hello.IsHello);
            Assert.Equal("s", hello.Hello.Salt);
            Assert.Null(hello.Hello.InstanceName);
            // Lowercase "hello" with an id is read as a response rather than a hello, and its
            // "event" string is not turned into an Event.
            ParsedStreamerBotMessage response = Parse("{\"request\":\"hello\",\"status\":\"ok\",\"id\":\"vt-1\",\"event\":\"Follow\"}");
            Assert.False(response.IsHello);
            Assert.Equal("vt-1", response.Response.Id);
            Assert.Null(response.Event);
            // A non-string status, a top-level array and an event object without a type are all
            // rejected.
            Assert.False(StreamerBotEventParser.TryParse("{\"status\":5}", out _));
            Assert.False(StreamerBotEventParser.TryParse("[1]", out _));
            Assert.False(StreamerBotEventParser.TryParse("{\"event\":{\"source\":\"Twitch\"}}", out _));
        }

        [Fact]
        public void ParserInfersTwitchOnlyForKnownTypesWithoutSource()
        {
            // The bare string "Follow" gets Source "Twitch" inferred, but "follow" does not, so
            // the type match is case-sensitive; an object of unknown type keeps a null source.
            Assert.Equal("Twitch", Parse("{\"event\":\"Follow\"}").Event.Source);
            Assert.Null(Parse("{\"event\":\"follow\"}").Event.Source);
            Assert.Null(Parse("{\"event\":{\"type\":\"Custom\"}}").Event.Source);
            // ToString joins source and type with a dot, and "data" given as an array rather than
            // an object leaves Data null.
            StreamerBotEvent custom = Parse("{\"event\":{\"source\":\"General\",\"type\":\"Custom\"},\"data\":[1]}").Event;
            Assert.Equal("General.Custom", custom.ToString());
            Assert.Null(custom.Data);
        }

        /// <summary>
        /// Returns "title|message" when the formatter accepts the event, and null when it declines.
        /// </summary>
        private static string Format(string type, string data)
        {
            var evt = new StreamerBotEvent { Source = "Twitch", Type = type, Data = data == null ? null : JObject.Parse(data) };
            return TwitchEventFormatter.TryFormatNotification(evt, out string title, out string message) ? title + "|" + message : null;
        }

        [Fact]
        public void FormatterFallsBackToDefaults()
        {
            Assert.Equal("Gifted Sub!|Someone gifted a sub to someone!", Format("GiftSub", null));
            // A zero gift count comes out as 5, and the user shows as Someone even though login
            // and userName are set, because name is empty.
            Assert.Equal("Sub Bomb!|Someone gifted 5 subs to the community!", Format("GiftBomb", "{\"user\":{\"login\":\"x\",\"name\":\"\"},\"userName\":\"y\",\"gifts\":0}"));
            // Bits given as the string "50" are not read as a number and show as 0; the name falls
            // back to user.login.
            Assert.Equal("Cheer!|ann cheered 0 bits!", Format("Cheer", "{\"user\":{\"login\":\"ann\"},\"bits\":\"50\"}"));
            // cumulativeMonths (12) is shown rather than months (1).
            Assert.Equal("Resubscription!|bo resubscribed for 12 months!", Format("ReSub", "{\"userName\":\"bo\",\"months\":1,\"cumulativeMonths\":12}"));
            // One viewer gives the singular "viewer".
            Assert.Equal("RAID INCOMING!|cy has raided with 1 viewer!", Format("Raid", "{\"fromUser\":\"cy\",\"viewers\":1}"));
            // A numeric rewardTitle and an empty reward.title fall back to the placeholder text;
            // the next case shows reward.name is used when present.
            Assert.Equal("Redemption!|Someone redeemed 'a channel point reward'!", Format("RewardRedemption", "{\"rewardTitle\":5,\"reward\":{\"title\":\"\"}}"));
            Assert.Equal("Redemption!|Someone redeemed 'Hydrate'!", Format("RewardRedemption", "{\"reward\":{\"name\":\"Hydrate\"}}"));
            Assert.Null(Format("Unknown", "{}"));
        }

        [Fact]
        public void StringFieldsAreTrimmedCappedAndStripped()
        {
            // Trace: the name is trimmed, then only the '<' and '>' characters are dropped, so
            // "<i>" leaves "i", and the result is cut to 30 characters: "i" plus 29 n. The https
            // check ignores case.
            Assert.True(ViewerPortraitCommand.TryParse(JObject.Parse("{\"name\":\" <i>" + new string('n', 40) + "</i> \",\"url\":\"HTTPS://x\"}"), out ViewerPortraitCommand portrait, out _));
            Assert.Equal("i" + new string('n', 29), portrait.Name);
            // "<>" is empty once stripped, so it fails the emptiness check.
            Assert.False(ViewerPortraitCommand.TryParse(JObject.Parse("{\"name\":\"<>\",\"url\":\"https://x\"}"), out _, out string error));
            Assert.Equal("Field 'name' must not be empty.", error);
            Assert.False(ViewerPortraitCommand.TryParse(JObject.Parse("{\"name\":\"a\",\"url\":\"http://x\"}"), out _, out error));
            Assert.Equal("Field 'url' must be an https:// URL.", error);
            Assert.False(ShowMessageCommand.TryParse(JObject.Parse("{\"title\":7,\"message\":\"m\"}"), out _, out error));
            Assert.Equal("Field 'title' must be a string.", error);
            // A null title is accepted as null, and the 400-character message is cut to 300.
            Assert.True(ShowMessageCommand.TryParse(JObject.Parse("{\"title\":null,\"message\":\"" + new string('m', 400) + "\"}"), out ShowMessageCommand show, out _));
            Assert.Null(show.Title);
            Assert.Equal(300, show.Message.Length);
        }

        [Fact]
        public void IntegersDefaultClampAndRejectOtherTypes()
        {
            // The amount of -3 is raised to 1 and the level of 25 is capped at 3, the value passed
            // as the level limit.
            Assert.True(EnemySpawnCommand.TryParse(JObject.Parse("{\"enemy\":\"Troll\",\"amount\":-3,\"level\":25}"), 10, 3, out EnemySpawnCommand enemy, out _));
            Assert.Equal(1, enemy.Amount);
            Assert.Equal(3, enemy.Level);
            Assert.True(MobSpawnCommand.TryParse(JObject.Parse("{\"mob\":\"Boar\"}"), 10, 3, out MobSpawnCommand mob, out _));
            Assert.Equal(1, mob.Amount);
            // A fractional level is rejected rather than truncated.
            Assert.False(MobSpawnCommand.TryParse(JObject.Parse("{\"mob\":\"Boar\",\"level\":2.5}"), 10, 3, out _, out string error));
            Assert.Equal("Field 'level' must be an integer.", error);
        }

        [Fact]
        public void StatusDurationAndAllPlayers()
        {
            // A null duration takes the default of 10, and the string " TRUE " is trimmed and
            // matched ignoring case.
            Assert.True(StatusCommand.TryParse(JObject.Parse("{\"status\":\"poison\",\"duration\":null,\"all-players\":\" TRUE \"}"), out StatusCommand status, out _));
            Assert.Equal(10, status.DurationSeconds);
            Assert.True(status.AllPlayers);
            // 5000 seconds is capped at 3600, and the next case raises -5 to 0.
            Assert.True(StatusCommand.TryParse(JObject.Parse("{\"status\":\"poison\",\"duration\":5000,\"all-players\":false}"), out status, out _));
            Assert.Equal(3600, status.DurationSeconds);
            Assert.False(status.AllPlayers);
            Assert.True(StatusCommand.TryParse(JObject.Parse("{\"status\":\"poison\",\"duration\":-5}"), out status, out _));
            Assert.Equal(0, status.DurationSeconds);
            // The number 1 is not accepted as a boolean.
            Assert.False(StatusCommand.TryParse(JObject.Parse("{\"status\":\"poison\",\"all-players\":1}"), out _, out string error));
            Assert.Equal("Field 'all-players' must be true or false.", error);
        }

        [Fact]
        public void ScopeAndDeliveryParseIgnoringCase()
        {
            // The scope is trimmed and matched ignoring case.
            Assert.True(DropInventoryCommand.TryParse(JObject.Parse("{\"scope\":\" hAND \"}"), out DropInventoryCommand drop, out _));
            Assert.Equal(InventoryDropScope.Hand, drop.Scope);
            Assert.False(DropInventoryCommand.TryParse(JObject.Parse("{\"scope\":\"Weapons\"}"), out _, out string error));
            Assert.Equal("Unknown scope 'Weapons' (expected Hand, Equipped or All).", error);
            // A null delivery falls back to the default passed in, here Ground.
            Assert.True(ItemSpawnCommand.TryParse(JObject.Parse("{\"item\":\"Wood\",\"delivery\":null}"), 10, ItemDeliveryMethod.Ground, out ItemSpawnCommand item, out _));
            Assert.Equal(ItemDeliveryMethod.Ground, item.Delivery);
            Assert.False(ItemSpawnCommand.TryParse(JObject.Parse("{\"item\":\"Wood\",\"delivery\":\"Mail\"}"), 10, ItemDeliveryMethod.Inventory, out _, out error));
            Assert.Equal("Unknown delivery 'Mail' (expected Inventory or Ground).", error);
            // An empty payload is accepted and yields a null raid value.
            Assert.True(RaidStartCommand.TryParse(JObject.Parse("{}"), out string raid, out _));
            Assert.Null(raid);
        }
    }
}

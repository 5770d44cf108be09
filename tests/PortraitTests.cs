/*
 * Tests the portrait feature: a viewer roster fed by viewer_portrait commands, avatar images
 * fetched over HTTPS from a local server, the buildable portrait piece, and the picker that
 * assigns a viewer to it. Through the xUnit class fixture, one AvatarHost serves image files to
 * every test in the class. Register sends a command and waits for its acknowledgement before the
 * test goes on. The game's build, use, pick, blank, esc and close lines act as the player. Results
 * are read from the state dump, the log and the roster file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ValheimTwitch.Tests
{
    /// <summary>The avatar host stand-in, serving stubs/avatars over HTTPS on localhost.</summary>
    public sealed class AvatarHost : IDisposable
    {
        internal readonly int Port = Proc.FreePort();
        private readonly Process _server;

        public AvatarHost()
        {
            // The serve script gets the chosen port. Its first output line is awaited, and a short
            // sleep follows before any test uses the server.
            _server = Process.Start(new ProcessStartInfo("bash", Path.Combine(Proc.Root, "stubs/avatars/serve.sh") + " " + Port) { UseShellExecute = false, RedirectStandardOutput = true });
            _server.StandardOutput.ReadLine();
            Thread.Sleep(300);
        }

        internal string Url(string file) => "https://localhost:" + Port + "/" + file;

        public void Dispose() => _server.Kill();
    }

    public class PortraitTests : IClassFixture<AvatarHost>
    {
        private readonly AvatarHost _host;

        public PortraitTests(AvatarHost host) => _host = host;

        private void Register(Session s, string name, string url)
        {
            // The name and url are pasted into the JSON unescaped, so callers pass plain text
            // without quotes.
            s.Custom("{\"command\":\"viewer_portrait\",\"name\":\"" + name + "\",\"url\":\"" + url + "\"}");
            s.Game.WaitFor("Command 'viewer_portrait': '" + name + "'");
        }

        [Fact]
        public void BuildPlacesABlankPortraitAndTakesItsCost()
        {
            using (var s = new Session())
            {
                // Build places the piece in front of the player and charges the default cost,
                // taking Wood from 20 to 16. A new portrait has no viewer and a 2x2 placeholder
                // picture.
                s.Game.Send("build");
                s.Game.WaitFor("[Portraits] Placement ghost activated.");
                s.Game.WaitFor("Placed a blank portrait at (0.0, 1.0, 2.0) (active=True, networked=True).");
                Assert.StartsWith("Wood x16,", s.State("inventory"));
                Assert.Equal("at (0.0, 1.0, 2.0) viewer '' picture  2x2", s.State("portraits"));
            }
        }

        [Fact]
        public void PickerAssignsViewersAndBlocksInputWhileOpen()
        {
            using (var s = new Session())
            {
                // Before any portrait exists, use finds nothing.
                s.Game.Send("use");
                s.Game.WaitFor("Nothing to use here.");
                Register(s, "dave", _host.Url("dave.png"));
                s.Game.WaitFor("Avatar downloaded from '" + _host.Url("dave.png") + "' (16x16).");
                // The serve script itself is not an image, so this viewer keeps the 2x2
                // placeholder while the first gets the 16x16 download.
                Register(s, "erin", _host.Url("serve.sh"));
                s.Game.WaitFor("is not a valid PNG/JPEG; keeping the placeholder.");
                s.Game.Send("build");
                s.Game.Send("use");
                // Rows are listed in registration order, and pick takes a row number starting at
                // 1.
                Assert.Equal("open, rows: dave | erin", s.State("picker"));
                s.Game.Send("walk 3 3");
                // While the picker is open, movement commands are ignored.
                s.Game.WaitFor("Input is blocked; 'walk' ignored.");
                s.Game.Send("pick 1");
                Assert.EndsWith("viewer 'dave' picture  16x16", s.State("portraits"));
                s.Game.Send("use");
                // '(shown)' marks the viewer currently on the portrait.
                Assert.Equal("open, rows: dave  (shown) | erin", s.State("picker"));
                s.Game.Send("pick 2");
                s.Game.Send("wait 1");
                Assert.EndsWith("viewer 'erin' picture  2x2", s.State("portraits"));
                s.Game.Send("use");
                // blank clears the viewer and puts back the 2x2 placeholder.
                s.Game.Send("blank");
                Assert.EndsWith("viewer '' picture  2x2", s.State("portraits"));
                s.Game.Send("use");
                s.Game.Send("esc");
                // esc closes the picker only after a short delay, hence the wait before reading
                // state.
                s.Game.Send("wait 0.2");
                Assert.Equal("closed", s.State("picker"));
                s.Game.Send("use");
                s.Game.Send("close");
                Assert.Equal("closed", s.State("picker"));
            }
        }

        [Fact]
        public void PickerClosesWhenThePlayerIsMovedAway()
        {
            using (var s = new Session())
            {
                // The portrait is built 20 units from spawn, so the teleport moves the player far
                // from the open picker, which closes it.
                s.Game.Send("walk 20 0");
                s.Game.Send("build");
                s.Game.Send("use");
                Assert.Equal("open, rows: No viewers registered yet.", s.State("picker"));
                s.Custom("{\"command\":\"teleport_spawn\"}");
                s.Game.WaitFor("Teleported to spawn point.");
                s.Game.Send("wait 0.2");
                Assert.Equal("closed", s.State("picker"));
            }
        }

        [Fact]
        public void RosterAndAssignedPortraitsSurviveARestart()
        {
            string dir;
            using (var s = new Session())
            {
                // Keeping the folder lets the second session start from the same files.
                s.KeepDir = true;
                dir = s.Dir;
                Register(s, "dave", _host.Url("dave.png"));
                s.Game.Send("build");
                s.Game.Send("use");
                s.Game.Send("pick 1");
                s.Game.Send("quit");
                s.Game.WaitFor("[Game] Quit.");
            }
            using (var s = new Session(dir: dir))
            {
                // On restart the roster is loaded and the avatar is downloaded again, and the
                // placed portrait shows the same viewer at the same spot.
                s.Game.WaitFor("Avatar downloaded");
                Assert.Equal("at (0.0, 1.0, 2.0) viewer 'dave' picture  16x16", s.State("portraits"));
                s.Game.Send("use");
                Assert.Equal("open, rows: dave  (shown)", s.State("picker"));
            }
        }

        [Fact]
        public void DisabledPortraitsLeaveTheHammerWithoutThePiece()
        {
            using (var s = new Session("[Portraits]; Enabled = false"))
            {
                s.Game.Send("build");
                // With portraits off the hammer has no piece, and the command fails before the
                // roster file is ever written.
                s.Game.WaitFor("The hammer has no 'VT Portrait' piece to build.");
                s.Custom("{\"command\":\"viewer_portrait\",\"name\":\"dave\",\"url\":\"https://localhost/dave.png\"}");
                s.Game.WaitFor("Command 'viewer_portrait' failed: Portraits are disabled in the configuration.");
                Assert.False(File.Exists(s.RosterPath));
            }
        }

        [Fact]
        public void CostStringTakesKnownItemsAndSkipsTheRest()
        {
            // Entries accept ':' or '=', and a missing count means 1, as for Coins. Unknown items
            // are logged and skipped, and entries with a bad count or no name drop out, leaving 2
            // Wood, 1 Stone and 1 Coins.
            using (var s = new Session("[Portraits]; Cost = Wood:2, Stone=1, Gold:3, Resin:x, :4, Coins"))
            {
                Assert.Contains("Cost item 'Gold' is not a known item prefab; skipped.", s.Game.Output);
                Assert.Contains("VT Portrait build cost: 2x Wood, 1x Stone, 1x Coins.", s.Game.Output);
                s.Game.Send("build");
                // Building once takes Wood from 20 to 18, Stone from 10 to 9 and Coins from 50 to
                // 49.
                Assert.StartsWith("Wood x18, Stone x9, Coins x49,", s.State("inventory"));
            }
        }

        [Fact]
        public void RosterDropsTheOldestWhenFullAndUpdatesByName()
        {
            using (var s = new Session("[Portraits]; MaxPortraits = 2"))
            {
                // Nothing listens on port 1 of localhost, so these avatars never download; the
                // test looks only at the roster.
                Register(s, "a", "https://localhost:1/a.png");
                Register(s, "b", "https://localhost:1/b.png");
                // With room for 2, adding c pushes out the oldest entry, a.
                Register(s, "c", "https://localhost:1/c.png");
                // 'B' matches 'b' without regard to case, and it replaces that entry's name and
                // URL instead of adding a new one.
                Register(s, "B", "https://localhost:1/b2.png");
                s.Custom("{\"command\":\"viewer_portrait\",\"name\":\"c\",\"url\":\"https://localhost:1/c.png\"}");
                s.Game.WaitFor("'c' is already in the portrait viewer list.");
                string roster = File.ReadAllText(s.RosterPath);
                Assert.DoesNotContain("a.png", roster);
                // The roster file is indented JSON. Carriage returns are removed so the check
                // holds with either line ending.
                Assert.Contains("\"Name\": \"B\",\n    \"Url\": \"https://localhost:1/b2.png\"", roster.Replace("\r", ""));
                s.Custom("{\"command\":\"viewer_portrait_remove\",\"name\":\"zed\"}");
                s.Game.WaitFor("No viewer 'zed' in the portrait list. Registered viewers: B, c.");
                // Angle brackets are stripped from names, so '<c>' removes c.
                s.Custom("{\"command\":\"viewer_portrait_remove\",\"name\":\"<c>\"}");
                s.Game.WaitFor("'c' removed from the portrait viewer list.");
                Assert.DoesNotContain("c.png", File.ReadAllText(s.RosterPath));
            }
        }

        [Fact]
        public void AvatarIsDownloadedOnceAndAFailedDownloadKeepsThePlaceholder()
        {
            using (var s = new Session())
            {
                Register(s, "dave", _host.Url("dave.png"));
                // The second viewer uses the same URL as the first, and the single 'Avatar
                // downloaded' line shows the image is fetched once and reused.
                Register(s, "dave2", _host.Url("dave.png"));
                Register(s, "fred", "https://localhost:1/fred.png");
                s.Game.WaitFor("Avatar download from 'https://localhost:1/fred.png' failed");
                s.Game.Send("build");
                s.Game.Send("use");
                s.Game.Send("pick 2");
                s.Game.Send("wait 0.5");
                Assert.EndsWith("viewer 'dave2' picture  16x16", s.State("portraits"));
                Assert.Equal(1, s.Game.Count("Avatar downloaded"));
                s.Game.Send("use");
                s.Game.Send("pick 3");
                s.Game.Send("wait 0.5");
                // A failed download leaves the 2x2 placeholder on the portrait.
                Assert.EndsWith("viewer 'fred' picture  2x2", s.State("portraits"));
            }
        }
    }
}

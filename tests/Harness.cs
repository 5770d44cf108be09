/*
 * Runs the game and bot programs under Mono as child processes and talks to them through their
 * standard streams. Proc collects every output line on background threads and lets tests wait for
 * lines in order. Session pairs one bot and one game on a free port inside a temporary folder,
 * writes the mod's config before the game starts, and reads the game's state dump. Disposing a
 * Session stops the game, then the bot, then deletes the folder unless KeepDir is set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ValheimTwitch.Tests
{
    /// <summary>A stand-in program run under Mono: typed lines in, printed lines read in order.</summary>
    internal sealed class Proc : IDisposable
    {
        internal static readonly string Root = FindRoot();
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the first line WaitFor has not yet passed; lines before it are never matched
        /// again.
        /// </summary>
        private int _cursor;

        private Proc(string exe, string args, string dir)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = Process.Start(info);
            // Both streams feed the same list, so stdout and stderr lines interleave in the order
            // they arrive.
            Read(_process.StandardOutput);
            Read(_process.StandardError);
        }

        /// <summary>Reads on a thread of its own, so that lines arrive when printed.</summary>
        private void Read(StreamReader reader)
        {
            new Thread(() =>
            {
                string line;
                while ((line = reader.ReadLine()) != null) lock (_lines) _lines.Add(line);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The game runs in the session folder and is given the path of the built mod.
        /// </summary>
        internal static Proc Game(string dir) => new Proc(Path.Combine(Root, "stubs/Game/bin/Debug/net48/Game.exe"), "\"" + Path.Combine(Root, "src/bin/Debug/net48") + "\"", dir);
        internal static Proc Bot(int port, string args = "") => new Proc(Path.Combine(Root, "stubs/StreamerBot/bin/Debug/net48/StreamerBot.exe"), "--port " + port + " " + args, Root);

        /// <summary>
        /// Every line received so far, whatever the cursor.
        /// </summary>
        internal string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        internal void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for the next line, after the last one matched, that contains the text.</summary>
        internal string WaitFor(string text, double seconds = 15)
        {
            // Scans from the cursor every 20 ms, and a match moves the cursor just past it, so two
            // waits for the same text need two lines. On timeout the exception carries the whole
            // output.
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                lock (_lines)
                {
                    for (int i = _cursor; i < _lines.Count; i++)
                    {
                        if (!_lines[i].Contains(text)) continue;
                        _cursor = i + 1;
                        return _lines[i];
                    }
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("No line with '" + text + "' in:\n" + Output);
        }

        /// <summary>
        /// Counts across all output and ignores the cursor, so lines already matched count too.
        /// </summary>
        internal int Count(string text) { lock (_lines) return _lines.Count(l => l.Contains(text)); }

        public void Dispose()
        {
            try
            {
                // Standard input is closed first. A process still running after 5 seconds is
                // killed.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000)) _process.Kill();
            }
            catch (Exception)
            {
                // Already gone.
            }
        }

        internal static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read and then released
            // for the caller to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src/ValheimTwitch.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>The Streamer.bot stand-in and the game with the mod, in a folder of their own.</summary>
    internal sealed class Session : IDisposable
    {
        internal readonly Proc Bot;
        internal readonly Proc Game;
        internal readonly string Dir;
        /// <summary>
        /// The field initializer runs before the constructor body, so WriteConfig already has the
        /// port.
        /// </summary>
        internal readonly int Port = Proc.FreePort();
        internal bool KeepDir;

        /// <summary>Config holds extra "[Section]" lines for the mod's config file; dir reuses an earlier session's folder.</summary>
        internal Session(string config = "", string botArgs = "", bool waitSubscribed = true, string dir = null)
        {
            // A new folder per session keeps tests apart; a given dir reuses the files of an
            // earlier run.
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "vt-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx/config"));
            // The config must exist before the game starts, and the bot must be listening before
            // the game tries to connect.
            WriteConfig(config);
            Bot = Proc.Bot(Port, botArgs);
            Bot.WaitFor("Listening");
            Game = Proc.Game(Dir);
            if (waitSubscribed) Game.WaitFor("Subscribed to Streamer.bot events");
        }

        internal string ConfigPath => Path.Combine(Dir, "BepInEx/config/TelvoNia.ValheimTwitch.cfg");
        internal string RosterPath => Path.Combine(Dir, "BepInEx/config/TelvoNia.ValheimTwitch.portraits.json");

        internal void WriteConfig(string config) =>
            File.WriteAllText(ConfigPath, "[WebSocket]\nPort = " + Port + "\nReconnectDelay = 1\n" + config.Replace("; ", "\n"));

        internal void Custom(string json) => Bot.Send("custom " + json);

        /// <summary>The value of one "[State] NAME: ..." line.</summary>
        internal string State(string name)
        {
            Game.Send("state");
            string line = Game.WaitFor("[State] " + name);
            // Waiting for the picker line also moves the cursor past the rest of this dump, so the
            // next State call reads a fresh one.
            if (name != "picker") Game.WaitFor("[State] picker");
            // Returns the text after the name with spaces and colons trimmed; '[State] health:
            // 70/100, position ...' gives '70/100, position ...'.
            return line.Substring(line.IndexOf(name, StringComparison.Ordinal) + name.Length).Trim(' ', ':');
        }

        public void Dispose()
        {
            Game.Dispose();
            Bot.Dispose();
            // A kept folder lets a second Session with dir reopen the same config and roster.
            if (KeepDir) return;
            try { Directory.Delete(Dir, true); }
            catch (IOException) { }
        }
    }
}

/*
 * Runs the built host as separate processes, one dedicated server and two clients on a free
 * loopback port, and plays a whole session through their consoles. The test checks that each
 * client gets its own offer and reward, and that the server's clock and global keys reach the
 * clients. It also checks that the world save holds each player's quests, and that raw frames from
 * an extra TCP client are checked before a binding or quest message takes effect. HostProcess
 * gathers each process's output, and Type marks where the next WaitFor starts reading, so each
 * step types first and then waits for its text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WhisperOfTheWorld.Tests
{
    public class MultiplayerTests
    {
        [Fact]
        public void ADedicatedServerServesTwoClientsTheirOwnQuestsRewardsAndBossCredit()
        {
            int port = FreePort();
            // Each process gets its own data folder under one temporary folder, which is deleted
            // at the end.
            string data = Directory.CreateTempSubdirectory("wow-mp").FullName;
            using var server = new HostProcess("--server", "--port", port.ToString(), "--data", Path.Combine(data, "server"));
            // Clients connect only after the server prints that it is listening.
            server.WaitFor($"Listening on 127.0.0.1:{port}.");
            using var alice = new HostProcess("--connect", $"127.0.0.1:{port}", "--name", "Alice", "--id", "101", "--data", Path.Combine(data, "alice"));
            using var bob = new HostProcess("--connect", $"127.0.0.1:{port}", "--name", "Bob", "--id", "202", "--data", Path.Combine(data, "bob"));
            // The server binds each client's player by name and id once the client has its
            // content.
            alice.WaitFor("Content (config synchronized)");
            server.WaitFor("Player bound: Alice (101)");
            server.WaitFor("Player bound: Bob (202)");

            // Offers come to each player; each accepts; Bob walks 300 m away.
            server.Type("wait 10");
            alice.WaitFor("[hud center] The story goes on");
            bob.WaitFor("[hud center] The story goes on");
            // Alice's offer window is open once the screen shows an Accept button, and Enter
            // accepts it.
            alice.Type("wait 2", "screen").WaitFor("[Accept]");
            alice.Type("key enter").WaitFor("[hud] Quest accepted: The Stag of Thunder");
            // Bob accepts and then walks 300 m away, so the boss death below finds only Alice in
            // the zone.
            bob.Type("wait 2", "key enter", "goto 300 0");
            bob.WaitFor("[hud] Quest accepted: The Stag of Thunder");
            // Forcing an offer is refused on a client.
            Assert.Contains("wow_offer only works on the host/server.", alice.Type("wow_offer").WaitFor("server."));

            // Alice plays the quest through; her boss kill credits her alone and sets the world's key.
            alice.Type("kill Deer", "kill Deer", "kill Deer", "pickup TrophyDeer 2");
            alice.WaitFor("[hud] New stage: The Stag of Thunder");
            alice.Type("kill Eikthyr");
            alice.WaitFor("[hud] Reward: Coins x50");
            bob.WaitFor("[hud] Eikthyr has fallen.");
            // The server's death report ends with the key it set, and the text up to that point
            // lists who was near and who was credited.
            string death = server.WaitFor("+defeated_eikthyr");
            Assert.Contains("1 player(s) in the zone, 1 quest(s) credited", death);
            // Alice, 2 m away with the killing blow using Clubs, is credited; Bob at 300 m is
            // listed but is not counted in the zone.
            Assert.Contains("Alice 2m (killing blow, Clubs)", death);
            Assert.Contains("Bob 300m", death);
            // Only Alice received the 50 coins and the Clubs skill. Bob still has his starting
            // club and torch and no skills.
            Assert.Contains("Coins x50\nSkills: Clubs", alice.Type("inv").WaitFor("Skills: Clubs"));
            Assert.Contains("Inventory: Club x1 (in hand), Torch x1\nSkills: none", bob.Type("inv").WaitFor("none"));
            Assert.Contains("[Done (1)]", alice.Type("key j", "screen").WaitFor("[Chronicle]"));

            // The world's clock and keys are the server's.
            server.Type("sleep");
            server.WaitFor("You sleep until morning.");
            Assert.Contains("Day 2", bob.Type("wait 30", "wow_status").WaitFor("Global keys (1): defeated_eikthyr"));
            // The server lists Bob as a peer at the position he walked to.
            Assert.Contains("[peer] Bob id=202", server.Type("wow_status").WaitFor("pos=(300,0)"));

            // The world save writes the quests; then a stray peer's packages are dropped as QuestNetwork writes.
            server.Type("save", "wow_quests");
            // The save path is read from the 'Authority save:' line that save prints.
            string save = Regex.Match(server.WaitFor(".wotw.json"), @"Authority save: (\S+)").Groups[1].Value;
            // Player 101, Alice, has her quest saved as Completed.
            Assert.Equal("Completed", (string)JObject.Parse(File.ReadAllText(save))["players"]["101"]["quests"][0]["status"]);
            // Alice's peer id comes from her own connect log and is the target of the stray quest
            // message below.
            long aliceUid = long.Parse(Regex.Match(alice.All, @"Connected to \S+ as peer (\d+)").Groups[1].Value);
            using (var stray = new TcpClient("127.0.0.1", port))
            {
                var w = new BinaryWriter(stray.GetStream());
                // The first frame of the new connection gives peer id 999, character id 303 and
                // the name Mallory.
                Frame(w, 1, b => { b.Write(999L); b.Write(303L); b.Write("Mallory"); });
                string hello = "{\"playerId\":303,\"name\":\"Mallory\"";
                // Three hellos follow: one with protocol 2, one padded with 17000 characters, and
                // a plain one. Only one binding may result, and the protocol-2 hello is logged as
                // ignored.
                Frame(w, 5, Rpc(1L, 2, 1, hello + "}"));
                Frame(w, 5, Rpc(1L, 1, 1, hello + ",\"pad\":\"" + new string('x', 17000) + "\"}"));
                Frame(w, 5, Rpc(1L, 1, 1, hello + "}"));
                // A quest message addressed to Alice's peer comes from peer 999, and Alice ignores
                // it because it does not come from the server.
                Frame(w, 5, Rpc(aliceUid, 1, 100, "{\"revision\":99}"));
                server.WaitFor("Player bound: Mallory (303) via 999.");
                alice.WaitFor("Ignored quest message from non-server peer 999.");
            }
            // A peer whose character id the game has not reported yet cannot claim Alice's.
            using (var early = new TcpClient("127.0.0.1", port))
            {
                var w = new BinaryWriter(early.GetStream());
                // Eve reports character id 0 and then claims player 101 in her hello, so the
                // server rejects the claim because the ids differ.
                Frame(w, 1, b => { b.Write(998L); b.Write(0L); b.Write("Eve"); });
                Frame(w, 5, Rpc(1L, 1, 1, "{\"playerId\":101,\"name\":\"Eve\"}"));
                server.WaitFor("Peer 998 claimed player 101 but the game reports 0; rejected.");
            }
            // The rejected claim bound no one, the protocol-2 hello was dropped, and Mallory was
            // bound exactly once.
            Assert.DoesNotContain("Player bound: Eve", server.All);
            Assert.Contains("Ignored message with protocol 2 (expected 1).", server.All);
            Assert.Single(Regex.Matches(server.All, "Player bound: Mallory"));

            // Quitting saves again: the stray peer's binding is in the file.
            alice.Quit();
            bob.Quit();
            server.Quit();
            Assert.NotNull(JObject.Parse(File.ReadAllText(save))["players"]["303"]);
            // The temporary folder is removed only when every assertion before it passed.
            Directory.Delete(data, true);
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system pick a free loopback port, and the listener is
            // stopped so the server can take it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A frame of the stand-in network: its length, its kind and its body.</summary>
        private static void Frame(BinaryWriter w, byte kind, Action<BinaryWriter> body)
        {
            // The body is built in memory first so its length can go ahead of it; that length
            // counts the kind byte too.
            var stream = new MemoryStream();
            var b = new BinaryWriter(stream);
            b.Write(kind);
            body(b);
            w.Write((int)stream.Length);
            w.Write(stream.ToArray());
            w.Flush();
        }

        /// <summary>A quest RPC body to the target: QuestNetwork's package of protocol version, message type and JSON.</summary>
        private static Action<BinaryWriter> Rpc(long target, int version, int type, string json) => b =>
        {
            var package = new ZPackage();
            package.Write(version);
            package.Write(type);
            package.Write(json);
            // The package bytes go out with their length, after the channel name 'WotW_Quests', a
            // long and the target peer.
            byte[] data = package.GetArray();
            b.Write("WotW_Quests");
            b.Write(0L);
            b.Write(target);
            b.Write(data.Length);
            b.Write(data);
        };

        /// <summary>The built host as a child process: typed lines in, printed lines out, killed on dispose.</summary>
        private sealed class HostProcess : IDisposable
        {
            /// <summary>
            /// Each WaitFor gives up after 30 seconds.
            /// </summary>
            private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
            private readonly Process process;
            private readonly StringBuilder output = new StringBuilder();
            /// <summary>
            /// mark is the output length at the last Type, and WaitFor searches only from there. It
            /// moves only on Type, so several WaitFor calls after one Type read from the same
            /// point, and a process that never typed is read from the start.
            /// </summary>
            private int mark;

            public HostProcess(params string[] args)
            {
                var start = new ProcessStartInfo("dotnet")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
                };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
                foreach (string a in args) start.ArgumentList.Add(a);
                process = new Process { StartInfo = start };
                // Both streams go into one buffer with each line ending in '\n', which lets checks
                // span lines as 'Coins x50\nSkills: Clubs' does. The lock is needed because the
                // handlers run on other threads.
                process.OutputDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
                process.ErrorDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public string All { get { lock (output) return output.ToString(); } }

            /// <summary>Types the lines; <see cref="WaitFor"/> reads what is printed from here on.</summary>
            public HostProcess Type(params string[] lines)
            {
                // mark is taken before writing, so output caused by these lines lies after it.
                lock (output) mark = output.Length;
                foreach (string line in lines) process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
                return this;
            }

            /// <summary>Waits, at most <see cref="Patience"/>, for the text; returns what was printed up to it.</summary>
            public string WaitFor(string text)
            {
                for (DateTime until = DateTime.UtcNow + Patience; ; Thread.Sleep(50))
                {
                    // Once the process has ended, all it printed is read first.
                    bool exited = process.WaitForExit(0);
                    if (exited) process.WaitForExit();
                    string all = All;
                    // The returned text runs from mark to the end of the match.
                    int at = all.IndexOf(text, mark, StringComparison.Ordinal);
                    if (at >= 0) return all.Substring(mark, at + text.Length - mark);
                    // A process that has ended fails at once, with its exit code, instead of
                    // waiting out the 30 seconds.
                    if (exited || DateTime.UtcNow > until)
                        Assert.Fail($"'{text}' was not shown{(exited ? " (exit code " + process.ExitCode + ")" : "")}. Output:\n{all}");
                }
            }

            public void Quit()
            {
                // quit must print the close message, and the process must then end within 10
                // seconds.
                Type("quit").WaitFor("The game has closed.");
                Assert.True(process.WaitForExit(10000));
            }

            public void Dispose()
            {
                // Kill ends processes still running after a failed assertion, and the exception it
                // can throw is ignored so disposal goes on.
                try { process.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                process.WaitForExit(5000);
                process.Dispose();
            }
        }
    }
}

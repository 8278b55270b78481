// Host program (the start): reads the options, starts a session and feeds it the lines typed on standard input.
using System;
using System.IO;

namespace WhisperOfTheWorld.Host
{
    /// <summary>The host's command line.</summary>
    public sealed class HostOptions
    {
        /// <summary>The world file; by default world.json beside the host.</summary>
        public string WorldPath = Path.Combine(AppContext.BaseDirectory, "world.json");
        /// <summary>The game's data folder (config, saves).</summary>
        public string DataDir = Path.Combine(Directory.GetCurrentDirectory(), "host-data");
        /// <summary>The plug-in folder: where WhisperOfTheWorld.dll, packs/ and Localization/ lie.</summary>
        public string PluginDirectory = AppContext.BaseDirectory;
        public bool Server;
        public int Port = 2456;
        public string Connect;
        public string Name;
        public long Id;

        public static HostOptions Parse(string[] args)
        {
            var o = new HostOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--world": o.WorldPath = Path.GetFullPath(Next()); break;
                    case "--data": o.DataDir = Path.GetFullPath(Next()); break;
                    case "--server": o.Server = true; break;
                    case "--port": o.Port = int.Parse(Next()); break;
                    case "--connect": o.Connect = Next(); break;
                    case "--name": o.Name = Next(); break;
                    case "--id": o.Id = long.Parse(Next()); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            return o;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            HostOptions options;
            try { options = HostOptions.Parse(args); }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                System.Console.Error.WriteLine(e.Message);
                System.Console.Error.WriteLine("usage: Host [--world FILE] [--data DIR] [--server] [--port N] [--connect 127.0.0.1:N] [--name NAME] [--id N]");
                return 2;
            }

            var session = new HostSession();
            try { session.Start(options); }
            catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException || e is FormatException)
            {
                System.Console.Error.WriteLine($"Cannot {(options.Server ? "listen on port " + options.Port : "join " + options.Connect)}: {e.Message}");
                return 1;
            }
            bool online = options.Server || options.Connect != null;
            string line;
            while ((line = online ? NextLineRunningFrames(session) : System.Console.In.ReadLine()) != null)
            {
                // A pasted or piped session shows each line as it is typed.
                if (System.Console.IsInputRedirected) System.Console.Out.WriteLine("> " + line);
                if (!session.Execute(line)) return 0;
            }
            session.Quit();
            return 0;
        }

        private static System.Collections.Concurrent.BlockingCollection<string> typed;

        /// <summary>
        /// Online, the game goes on while nobody types: a frame runs every frame's time of real time (so peers'
        /// messages are handled) until the next typed line, which a reader thread queues; null at the end of input.
        /// </summary>
        private static string NextLineRunningFrames(HostSession session)
        {
            if (typed == null)
            {
                typed = new System.Collections.Concurrent.BlockingCollection<string>();
                new System.Threading.Thread(() =>
                {
                    string l;
                    while ((l = System.Console.In.ReadLine()) != null) typed.Add(l);
                    typed.CompleteAdding();
                }) { IsBackground = true }.Start();
            }
            while (true)
            {
                if (typed.TryTake(out string line, (int)(HostSession.FrameSeconds * 1000))) return line;
                if (typed.IsCompleted) return null;
                session.Frame();
            }
        }
    }
}

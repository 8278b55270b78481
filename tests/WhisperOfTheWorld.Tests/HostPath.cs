using System;
using System.IO;
using WhisperOfTheWorld.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WhisperOfTheWorld.Tests
{
    /// <summary>
    /// A game session in the stand-in host, on a fresh data folder: typed lines in, printed lines out,
    /// the way a player uses the host. The plug-in keeps static state, so sessions run one at a time.
    /// </summary>
    internal sealed class HostRun : IDisposable
    {
        private readonly HostSession session = new HostSession();
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter previous = System.Console.Out;

        public string DataDir { get; }

        public HostRun(string dataDir = null, Action<HostOptions> configure = null)
        {
            DataDir = dataDir ?? NewData();
            var options = new HostOptions { DataDir = DataDir };
            configure?.Invoke(options);
            System.Console.SetOut(output);
            session.Start(options);
        }

        /// <summary>A fresh data folder whose config file holds these lines (none: the defaults).</summary>
        public static string NewData(string config = null)
        {
            string data = Directory.CreateTempSubdirectory("wow-host").FullName;
            if (config == null) return data;
            Directory.CreateDirectory(Path.Combine(data, "config"));
            File.WriteAllText(Path.Combine(data, "config", "codex.whisperoftheworld.cfg"), config);
            return data;
        }

        /// <summary>Types each line and returns what was printed meanwhile.</summary>
        public string Type(params string[] lines)
        {
            int start = output.GetStringBuilder().Length;
            foreach (string line in lines) session.Execute(line);
            return output.GetStringBuilder().ToString(start, output.GetStringBuilder().Length - start);
        }

        /// <summary>Everything printed since the session started.</summary>
        public string All => output.ToString();

        public void Dispose()
        {
            if (session.IsRunning) session.Quit();
            System.Console.SetOut(previous);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Telvomex.Tests
{
    /// <summary>
    /// One run of the program as a user drives it: the console of one mode on its own data folder,
    /// fed command lines.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public Host Host { get; private set; }
        public string DataDir { get; private set; }
        readonly bool ownsData;

        /// <summary>
        /// Starts the console of the mode; unless atLoader, runs until the main scene has loaded
        /// and started (3.5 s of game time: the splash fades out at about 3 s), as a user sees it after the splash.
        /// </summary>
        public Session(string mode, string dataDir = null, bool atLoader = false)
        {
            ownsData = dataDir == null;
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "telvomex-test-" + Guid.NewGuid().ToString("N"));
            Host = Host.Start(mode, DataDir);
            if (!atLoader)
            {
                Do("wait 3.5");
            }
        }

        /// <summary>Runs one line and returns its output as it is (errors included).</summary>
        public string Run(string line)
        {
            return Host.Execute(line);
        }

        /// <summary>Runs the lines in order; any line answering with an error fails the test.</summary>
        public string Do(params string[] lines)
        {
            List<string> outputs = new List<string>();
            foreach (string line in lines)
            {
                string output = Host.Execute(line);
                Assert.False(output.StartsWith("error:"), line + " -> " + output);
                if (output.Length > 0)
                {
                    outputs.Add(output);
                }
            }
            return string.Join("\n", outputs);
        }

        public void Dispose()
        {
            if (ownsData && Directory.Exists(DataDir))
            {
                try
                {
                    Directory.Delete(DataDir, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}

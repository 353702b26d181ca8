/*
 * Starts the host program (stubs/Host) as its own process on a data folder and talks to it as a
 * player would: typed lines on its standard input, the log and console on its standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace ConfigurableBiomeGeneration.Tests
{
    internal sealed class HostRun : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        public readonly string Data;

        public const string Presets = "BepInEx/config/ConfigurableBiomeGeneration/presets/";
        public const string BrokenPreset = "name: Broken\nworldRadius: 50\n";

        /// <summary>A new data folder holding the given files (paths relative to it).</summary>
        public static string NewDataFolder(params (string path, string text)[] files)
        {
            string data = Path.Combine(Path.GetTempPath(), "cbg-tests", Guid.NewGuid().ToString("N"));
            foreach (var (path, text) in files)
            {
                string full = Path.Combine(data, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, text);
            }
            return data;
        }

        public HostRun(string data, params string[] args)
        {
            Data = data ?? NewDataFolder();
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(Data);
            foreach (var a in args) start.ArgumentList.Add(a);
            _process = new Process { StartInfo = start };
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine("[stderr] " + e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        public string PresetsDir => Path.Combine(Data, "BepInEx", "config", "ConfigurableBiomeGeneration", "presets");
        public string PreviewsDir => Path.Combine(Data, "BepInEx", "config", "ConfigurableBiomeGeneration", "previews");

        public void Send(string line) => _process.StandardInput.WriteLine(line);

        /// <summary>Waits until the output after position <paramref name="from"/> holds the text; returns that part.</summary>
        public string WaitFor(string text, int from = 0, int seconds = 120)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                string output = Output;
                if (output.Length > from && output.IndexOf(text, from, StringComparison.Ordinal) >= 0) return output.Substring(from);
                if (_process.HasExited && Output.Length == output.Length) break;
                Thread.Sleep(50);
            }
            throw new TimeoutException("no '" + text + "' in the host's output:\n" + Output);
        }

        /// <summary>Sends the lines, then quit, and returns everything the host printed.</summary>
        public string Run(params string[] lines)
        {
            foreach (var line in lines) Send(line);
            Send("quit");
            return Finish();
        }

        /// <summary>Waits until the host ends by itself and returns everything it printed.</summary>
        public string Finish()
        {
            if (!_process.WaitForExit(300000)) throw new TimeoutException("the host did not quit:\n" + Output);
            _process.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}

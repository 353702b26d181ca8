/*
 * A client joining a server's world through the host: the preset travels with the peer info.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ConfigurableBiomeGeneration.Core;
using Xunit;

namespace ConfigurableBiomeGeneration.Tests
{
    /// <summary>
    /// Each test drives one host process, first as server and then as a client joining the same
    /// world.
    /// </summary>
    public class NetworkTests
    {
        /// <summary>
        /// Keeps the cbg_probe echo and its "base height" and "preset" lines from the console,
        /// trimmed of line endings. Each probe gives three lines, so two probes give six.
        /// </summary>
        private static string[] Probes(string log) =>
            Regex.Matches(log, @"\[Console\] (cbg_probe \(.*|  base height .*|  preset .*)").Select(m => m.Groups[1].Value.TrimEnd()).ToArray();

        [Fact]
        public void AClientGeneratesTheServersPresetWorld()
        {
            using var host = new HostRun(null);
            host.Send("new w1 alpha inverted-compact");
            host.Send("play w1");
            host.Send("cbg_probe 300 -200");
            host.Send("cbg_probe -1500 700");
            host.Send("logout");
            string server = host.WaitFor("logged out of 'w1'");
            // A round preset placed as the client's own local copy of w1. The client must ignore
            // it in favour of the server's preset, which is why "(round)" must not appear.
            string stray = Path.Combine(host.Data, "client", "worlds_local", "w1.cbg.yaml");
            Directory.CreateDirectory(Path.GetDirectoryName(stray));
            File.WriteAllText(stray, PresetTexts.RoundPreset);
            // Only output after this mark belongs to the client's session.
            int mark = host.Output.Length;
            string client = host.Run("join w1", "cbg_probe 300 -200", "cbg_probe -1500 700").Substring(mark);
            Assert.Contains("Server (mod 1.0.2) sent the world preset", client);
            Assert.Contains("World 'w1' (server) uses preset 'Inverted Compact': world radius 2500 m", client);
            Assert.DoesNotContain("(round)", client);
            Assert.Equal(6, Probes(server).Length);
            // Identical probe lines mean the client's terrain matches the server's at both points.
            Assert.Equal(Probes(server), Probes(client));
        }

        [Fact]
        public void AClientOfAVanillaOrForeignServerGeneratesVanilla()
        {
            using var host = new HostRun(null);
            // One host run covers three cases: a vanilla server world, a server speaking protocol
            // 7, and a server without the mod.
            string log = host.Run("new w1 alpha inverted-compact", "new w2 beta vanilla", "join w2", "logout",
                "join w1 protocol 7", "logout", "join w1 nomod");
            Assert.Contains("Server (mod 1.0.2): this world is vanilla.", log);
            Assert.Contains("World 'w2' is vanilla on the server.", log);
            Assert.Contains("The server sent world-preset protocol 7 (mod 9.9.9); this client speaks 1 (1.0.2). Generating vanilla", log);
            // The message must appear exactly twice in this run's output.
            Assert.Equal(2, Regex.Matches(log, "The server sent no world preset \\(server without Configurable Biome Generation\\?\\): generating vanilla.").Count);
            Assert.DoesNotContain("(server) uses preset", log);
        }
    }
}

/*
 * Sends the host's world preset to each connecting client and turns what a client received into a
 * Shape for terrain generation. The server adds a package to every SendPeerInfo call. On each new
 * connection a client registers the handler and clears what it received before. RPC_WorldPreset
 * stores either the preset text or a vanilla marker, and ClientShape later reads that state to
 * build a shape from the text and the world's seed, or returns null for vanilla.
 */
using HarmonyLib;
using UnityEngine;

namespace ConfigurableBiomeGeneration.Patches
{
    // Worlds are generated on the host: clients build the same terrain from the preset the server sends.
    // The server sends it with its peer info; the package holds the protocol number, the mod version,
    // whether the world has a preset, and the preset text.
    internal static class NetworkPatches
    {
        /// <summary>
        /// RPC name shared by both sides: the client registers its handler under it and the server
        /// invokes it.
        /// </summary>
        private const string Rpc = "CBG_WorldPreset";
        /// <summary>
        /// A client accepts only a package that carries this same number.
        /// </summary>
        private const int Protocol = 1;

        /// <summary>
        /// Preset text the server sends; null sends the world as vanilla.
        /// </summary>
        internal static string ServerPresetText;
        private static bool s_received;
        private static string s_receivedText;

        public static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(NetworkPatches), nameof(OnNewConnectionPostfix))));
            harmony.Patch(AccessTools.Method(typeof(ZNet), "SendPeerInfo"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(NetworkPatches), nameof(SendPeerInfoPrefix))));
        }

        private static void OnNewConnectionPostfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer())
            {
                return; // only clients receive the preset
            }
            // Cleared on every connection, so a preset from an earlier server is not reused if
            // this server sends nothing.
            s_received = false;
            s_receivedText = null;
            peer.m_rpc.Register<ZPackage>(Rpc, RPC_WorldPreset);
        }

        private static void SendPeerInfoPrefix(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer())
            {
                return;
            }
            // As a prefix, this invokes the RPC before vanilla's SendPeerInfo body runs.
            Log.Guard("Send world preset", () =>
            {
                var pkg = new ZPackage();
                pkg.Write(Protocol);
                pkg.Write(Plugin.PluginVersion);
                // A flag plus an empty string for vanilla, because the reader always reads all
                // four fields in this order.
                pkg.Write(ServerPresetText != null);
                pkg.Write(ServerPresetText ?? "");
                rpc.Invoke(Rpc, pkg);
            });
        }

        private static void RPC_WorldPreset(ZRpc rpc, ZPackage pkg)
        {
            Log.Guard("Receive world preset", () =>
            {
                // All four fields are read before the protocol is checked, in the same order
                // SendPeerInfoPrefix writes them.
                int protocol = pkg.ReadInt();
                string version = pkg.ReadString();
                bool hasPreset = pkg.ReadBool();
                string text = pkg.ReadString();
                if (protocol != Protocol)
                {
                    Log.Error($"The server sent world-preset protocol {protocol} (mod {version}); this client " +
                        $"speaks {Protocol} ({Plugin.PluginVersion}). Generating vanilla - " +
                        $"update the mod on both sides.");
                    // On a protocol mismatch s_received stays false, so ClientShape falls back to
                    // vanilla.
                    return;
                }
                s_received = true;
                s_receivedText = hasPreset ? text : null;
                Log.Info(hasPreset
                    ? $"Server (mod {version}) sent the world preset ({text.Length} characters)."
                    : $"Server (mod {version}): this world is vanilla.");
            });
        }

        // The preset to generate heights from on a client: the preset text the server sent and the world's
        // seed. Null = leave the terrain vanilla.
        internal static Core.Shape ClientShape(World world)
        {
            if (!s_received)
            {
                Log.Warning("The server sent no world preset (server without Configurable Biome Generation?): generating vanilla.");
                return null;
            }
            if (s_receivedText == null)
            {
                Log.Info($"World '{world.m_name}' is vanilla on the server.");
                return null;
            }
            Core.Preset preset = Game.PresetFiles.Parse(s_receivedText, "The server's world preset");
            if (preset == null)
            {
                Log.Error("The server's world preset can't be used on this client: generating VANILLA, " +
                    "the terrain will not match the server.");
                return null;
            }
            // Combines the client's own world seed with the server's text; the raw text is handed
            // to the shape as well.
            var shape = new Core.Shape(preset, world.m_seed, s_receivedText);
            Log.Info($"World '{world.m_name}' (server) uses preset {shape.Describe()}");
            return shape;
        }
    }
}

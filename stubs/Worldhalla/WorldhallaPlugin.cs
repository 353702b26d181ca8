/*
 * Stand-in for the Worldhalla plugin: which generator a world is bound to, kept beside the world
 * save as "<world>.worldhalla" (the generator's GUID on the first line, its settings blob after).
 */
using System.IO;
using System.Text;

namespace Worldhalla.Plugin.Core.Extensions
{
    public sealed class GeneratorBinding
    {
        public string Guid { get; set; }
        public byte[] Settings { get; set; }
    }

    public static class WorldExtensions
    {
        public static string BindingPath(global::World world) =>
            Path.Combine(SaveSystem.GetWorldsSaveRootPath(world.m_fileSource), world.m_name + ".worldhalla");

        /// <summary>The generator recorded for a world, or null for a vanilla-format world.</summary>
        public static GeneratorBinding GetGenerator(this global::World world)
        {
            string path = BindingPath(world);
            if (!File.Exists(path)) return null;
            byte[] data = File.ReadAllBytes(path);
            int newline = System.Array.IndexOf(data, (byte)'\n');
            if (newline < 0) return new GeneratorBinding { Guid = Encoding.UTF8.GetString(data), Settings = new byte[0] };
            return new GeneratorBinding { Guid = Encoding.UTF8.GetString(data, 0, newline), Settings = data[(newline + 1)..] };
        }
    }
}

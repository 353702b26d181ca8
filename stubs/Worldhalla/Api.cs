/*
 * Stand-in for Worldhalla's API: a world generator and its settings, the settings form and its
 * controls, the attribute that marks a generator class, and the world state a generator returns,
 * which Worldhalla asks for biomes, heights and the poles.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Worldhalla.API.Settings;
using Worldhalla.API.Settings.Controls;
using Worldhalla.API.World;

namespace Worldhalla.API
{
    public interface IWorldGenerator
    {
        enum Feature { None }

        string Name { get; }
        string Moniker { get; }
        string Description { get; }
        string Version { get; }
        Feature[] Features { get; }
        IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation);
    }
}

namespace Worldhalla.API.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WorldhallaWorldGeneratorAttribute : Attribute
    {
        public string Guid { get; }
        public WorldhallaWorldGeneratorAttribute(string guid) { Guid = guid; }
    }
}

namespace Worldhalla.API.Settings
{
    public interface ISettings
    {
        byte[] SaveToBinaryBlob();
        string Summary();
    }

    public interface ISettingsHandler
    {
        ISettings DefaultSettings { get; }
        string CommandLineUsage { get; }
        ISettings BuildSettingsFromBinaryBlob(byte[] data);
        ISettings BuildSettingsFromCommandLine(string settings);
        ISettingsForm CreateForm(ISettings current);
    }

    public interface ISettingsForm
    {
        IReadOnlyList<Control> Controls { get; }
        ISettings Build();
    }

    public class SettingsException : Exception
    {
        public SettingsException(string message) : base(message) { }
    }
}

namespace Worldhalla.API.Settings.Controls
{
    public abstract class Control
    {
        public string Label { get; }
        public string Tooltip { get; }
        protected Control(string label, string tooltip) { Label = label; Tooltip = tooltip; }
    }

    /// <summary>A choice of one option from a list.</summary>
    public sealed class Select : Control
    {
        public IReadOnlyList<string> Options { get; }
        public int Selected { get; set; }
        public Select(string label, IReadOnlyList<string> options, int selected, string tooltip) : base(label, tooltip)
        {
            Options = options;
            Selected = selected;
        }
    }
}

namespace Worldhalla.API.World
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public interface IWorldState
    {
        struct PointData
        {
            public Biome biome;
            public float height, dirt, snow, pave, fertility, lava;
        }

        Biome GetBiome(float x, float y);
        float GetForestation(float x, float y);
        PointData RenderPoint(float x, float y, Biome biome);
    }

    public interface IWorldGeography
    {
        float WorldSize { get; }
        bool IsAshlands(float x, float y);
        bool IsDeepNorth(float x, float y);
        float GetAshlandsOceanGradient(float x, float y);
        float GetDeepNorthWaveFade(float x, float y);
    }
}

/*
 * Turns preset YAML text into a Preset and collects every problem as a readable message: empty
 * text, YAML syntax or mapping errors with line and column, an empty document, and whatever
 * Preset.Validate reports. Any error yields null.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ConfigurableBiomeGeneration.Core
{
    public static class PresetYaml
    {
        /// <summary>
        /// A fresh deserializer per call maps camelCase keys such as worldRadius onto the Preset
        /// members.
        /// </summary>
        private static IDeserializer Deserializer() =>
            new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();

        /// <summary>Parse YAML text; errors / Validate problems are reported, null on failure.</summary>
        public static Preset Parse(string yaml, out List<string> errors)
        {
            errors = new List<string>();
            if (string.IsNullOrWhiteSpace(yaml))
            {
                errors.Add("the file is empty");
                return null;
            }

            Preset preset;
            try
            {
                preset = Deserializer().Deserialize<Preset>(yaml);
            }
            catch (YamlDotNet.Core.YamlException e)
            {
                string at = e.Start.Line > 0
                    ? $"line {e.Start.Line}, column {e.Start.Column}: "
                    : "";
                errors.Add(at + Innermost(e).Message);
                return null;
            }

            if (preset == null)
            {
                errors.Add("the file has no settings");
                return null;
            }

            errors.AddRange(preset.Validate());
            return errors.Count == 0 ? preset : null;
        }

        private static Exception Innermost(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }
    }
}

/*
 * Sends messages to the plugin's BepInEx log source once Init has set it, and drops them silently
 * before then. Guard runs code that may throw and reports only the first exception from each site
 * name.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ConfigurableBiomeGeneration
{
    internal static class Log
    {
        private static ManualLogSource _source;
        private static readonly HashSet<string> Reported = new HashSet<string>();

        public static void Init(ManualLogSource source) => _source = source;

        public static void Info(string message) => _source?.LogInfo(message);

        public static void Warning(string message) => _source?.LogWarning(message);

        public static void Error(string message) => _source?.LogError(message);

        public static void Guard(string site, Action body)
        {
            try { body(); }
            catch (Exception e) { Once(site, e); }
        }

        /// <summary>Logs the first failure at a site; later ones at the same site stay silent.</summary>
        public static void Once(string site, Exception e)
        {
            lock (Reported)
            {
                // HashSet.Add returns false for a site that is already recorded, so only the first
                // failure per site gets logged, even with concurrent callers.
                if (!Reported.Add(site)) return;
            }
            Error($"{site} failed (further errors here are not logged): {e}");
        }
    }
}

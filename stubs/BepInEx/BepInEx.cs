/*
 * Stand-in for the BepInEx mod loader, which is not on these machines. It holds only the members
 * that FastAssetBundleLoader and its example host call: the chainloader's start that the patcher
 * hooks, log sources that write to the console, BepInEx's folders under the game's folder (the
 * working directory) and a config file of "[Section]" and "Key = Value" lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        public static string CachePath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "cache");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Kept from inlining, so that a Harmony postfix on it runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize()
        {
            Logging.Logger.CreateLogSource("BepInEx").LogInfo("Chainloader initialized");
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps the file's own lines, so a player's comments and entries that nothing binds survive
    /// when a missing entry is added.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string m_ConfigPath;
        private readonly List<string> m_Lines = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_ConfigPath = configPath;
            if (File.Exists(configPath))
            {
                m_Lines.AddRange(File.ReadAllLines(configPath));
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Returns the stored value, or writes the default with its description when the entry is
        /// missing.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int sectionStart = m_Lines.FindIndex(line => line.Trim() == $"[{section}]");
            int sectionEnd = sectionStart < 0 ? -1 : m_Lines.FindIndex(sectionStart + 1, line => line.TrimStart().StartsWith("["));
            sectionEnd = sectionEnd < 0 ? m_Lines.Count : sectionEnd;
            for (int i = sectionStart + 1; sectionStart >= 0 && i < sectionEnd; i++)
            {
                string[] parts = m_Lines[i].Split(new[] { '=' }, 2);
                if (parts.Length == 2 && !m_Lines[i].TrimStart().StartsWith("#") && parts[0].Trim() == key)
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(parts[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
            }

            if (sectionStart < 0)
            {
                m_Lines.Add($"[{section}]");
                sectionEnd = m_Lines.Count;
            }

            m_Lines.InsertRange(sectionEnd, new[] { string.Empty, $"## {description}", $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}" });
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_ConfigPath)!);
            File.WriteAllLines(m_ConfigPath, m_Lines);
        }
    }

    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; } = value;
    }
}

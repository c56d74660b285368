// Plain stand-in for the BepInEx 5 mod loader's config files: a plug-in's <guid>.cfg holds
// [Section] headers and `Key = value` lines (# starts a comment). A user edits the file before
// the next start to change a setting.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<string> lines;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            lines = File.Exists(configPath) ? File.ReadAllLines(configPath).ToList() : new List<string>();
        }

        public string ConfigFilePath { get; }

        /// <summary>The entry's value is read from the file when it holds the key under
        /// [section]; otherwise it is the default, written to the file under its description.
        /// Supports float, int, bool and string.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            int at = Find(section, key);
            if (at >= 0)
            {
                var text = lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
                try { entry.value = (T)Parse(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
                {
                    new ManualLogSource("BepInEx").LogWarning(
                        $"{Path.GetFileName(ConfigFilePath)}: [{section}] {key} = '{text}' is not a {typeof(T).Name}; using {Format(defaultValue)}");
                }
            }
            else Write(section, key, Format(defaultValue), description);
            return entry;
        }

        static object Parse(string text, Type type) =>
            type == typeof(bool) ? bool.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal static string Format(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>The line index of <c>key = ...</c> under [section], or -1.</summary>
        int Find(string section, string key)
        {
            string current = null;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && !line.StartsWith("#") && line.Contains("=")
                         && line.Substring(0, line.IndexOf('=')).Trim() == key) return i;
            }
            return -1;
        }

        /// <summary>Replaces the key's line, or adds it with its description at the end of its
        /// section (adding the section if missing), keeping every other line.</summary>
        internal void Write(string section, string key, string value, string description)
        {
            var line = key + " = " + value;
            int at = Find(section, key);
            if (at >= 0) lines[at] = line;
            else
            {
                int header = lines.FindIndex(l => l.Trim() == "[" + section + "]");
                if (header < 0)
                {
                    if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                    lines.Add("[" + section + "]");
                    header = lines.Count - 1;
                }
                int end = header + 1;
                while (end < lines.Count && !lines[end].Trim().StartsWith("[")) end++;
                while (end > header + 1 && lines[end - 1].Trim() == "") end--;
                var added = new List<string> { "" };
                if (!string.IsNullOrEmpty(description))
                    added.AddRange(description.Split('\n').Select(d => "## " + d.TrimEnd('\r')));
                added.Add(line);
                lines.InsertRange(end, added);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue)
        {
            this.file = file; Section = section; Key = key; value = defaultValue;
        }

        public string Section { get; }
        public string Key { get; }

        /// <summary>Setting it saves the file, as BepInEx does.</summary>
        public T Value
        {
            get => value;
            set { this.value = value; file.Write(Section, Key, ConfigFile.Format(value), null); }
        }
    }
}

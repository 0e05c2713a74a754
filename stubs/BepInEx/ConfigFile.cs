// Stand-in for the BepInEx loader's settings file. Not the real BepInEx: a plain text file of
// "[Section]" headers and "Key = Value" lines, each entry preceded by "## description", "# Setting type" and
// "# Default value" comments. A value already in the file wins when a setting is bound; the file is rewritten
// with every bound entry (and the file's not yet bound keys, so a later Bind still finds them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), IBoundEntry> entries = new Dictionary<(string, string), IBoundEntry>();
        // Values read from the file whose setting is not bound (yet).
        private readonly Dictionary<(string Section, string Key), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath ?? throw new ArgumentNullException(nameof(configPath));
            if (File.Exists(configPath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>The setting [section] key: the file's value if it has a readable one, else defaultValue.
        /// Binding the same setting again returns the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out IBoundEntry bound))
            {
                if (bound is ConfigEntry<T> same) return same;
                throw new ArgumentException("[" + section + "] " + key + " is already bound as " + bound.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, key, defaultValue, description);
            if (orphans.TryGetValue((section, key), out string text))
            {
                orphans.Remove((section, key));
                if (!entry.TrySetText(text))
                {
                    Console.Out.WriteLine("[Warning:BepInEx] " + Path.GetFileName(ConfigFilePath) + ": [" + section + "] " + key
                        + " = \"" + text + "\" is not a " + typeof(T).Name + ", using the default");
                }
            }
            entries[(section, key)] = entry;
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry and the file's unbound keys, sections and keys in order.</summary>
        public void Save()
        {
            var lines = new List<(string Section, string Key, string Text)>();
            foreach (var pair in entries) lines.Add((pair.Key.Section, pair.Key.Key, EntryText(pair.Value)));
            foreach (var pair in orphans) lines.Add((pair.Key.Section, pair.Key.Key, pair.Key.Key + " = " + pair.Value + "\n"));

            var file = new StringBuilder();
            foreach (var section in lines.GroupBy(line => line.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                file.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var line in section.OrderBy(line => line.Key, StringComparer.Ordinal)) file.Append(line.Text).Append('\n');
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, file.ToString());
        }

        private static string EntryText(IBoundEntry entry)
        {
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(entry.Description))
            {
                foreach (string line in entry.Description.Replace("\r\n", "\n").Split('\n')) text.Append("## ").Append(line).Append('\n');
            }
            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(entry.DefaultText).Append('\n');
            if (entry.SettingType.IsEnum)
            {
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
            }
            text.Append(entry.Key).Append(" = ").Append(entry.ValueText).Append('\n');
            return text.ToString();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        // ---- value text: invariant culture, bools lower case, enums by name, strings escaped to one line ----

        internal static string Format(object value, Type type)
        {
            if (value == null) return "";
            if (value is bool flag) return flag ? "true" : "false";
            if (value is string text) return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (type.IsEnum) return value.ToString();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                if (type == typeof(string)) value = Unescape(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                value = null;
                return false;
            }
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[++i];
                    result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }
    }

    // What the file writer needs of an entry, whatever its type.
    internal interface IBoundEntry
    {
        string Key { get; }
        string Description { get; }
        Type SettingType { get; }
        string ValueText { get; }
        string DefaultText { get; }
    }
}

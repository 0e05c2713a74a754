// Stand-in for the BepInEx loader's ConfigEntry<T>. Not the real BepInEx: one setting of a ConfigFile; setting
// Value rewrites the file, so a change made by code is kept like one made by the user in the file.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> : IBoundEntry
    {
        private readonly ConfigFile file;
        private readonly string key;
        private readonly string description;
        private T value;

        internal ConfigEntry(ConfigFile file, string key, T defaultValue, string description)
        {
            this.file = file;
            this.key = key;
            this.description = description;
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
            }
        }

        string IBoundEntry.Key => key;

        string IBoundEntry.Description => description;

        Type IBoundEntry.SettingType => typeof(T);

        string IBoundEntry.ValueText => ConfigFile.Format(value, typeof(T));

        string IBoundEntry.DefaultText => ConfigFile.Format(DefaultValue, typeof(T));

        internal bool TrySetText(string text)
        {
            if (!ConfigFile.TryParse(text, typeof(T), out object parsed)) return false;
            value = (T)parsed;
            return true;
        }
    }
}

// Stand-in for the Plugin.Settings package (Xam.Plugins.Settings), which is not served here: the
// app's settings, kept as JSON in settings.json in the app's data folder
// (Environment.SpecialFolder.LocalApplicationData, which follows XDG_DATA_HOME).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        static readonly Settings _current = new Settings();

        public static Settings Current
        {
            get { return _current; }
        }
    }

    public class Settings
    {
        readonly object _lock = new object();

        string FilePath
        {
            get
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
                return Path.Combine(folder, "settings.json");
            }
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                JToken value;
                return Load().TryGetValue(key, out value) ? value.ToObject<T>() : defaultValue;
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (_lock)
            {
                var values = Load();
                values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, values.ToString(Formatting.Indented));
                return true;
            }
        }

        JObject Load()
        {
            return File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
        }
    }
}

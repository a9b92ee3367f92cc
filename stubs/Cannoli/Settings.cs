// Stand-in for the Cannoli framework's settings store (the library is not available here; this is not it).
// A process-wide key/value store kept as JSON in <LocalApplicationData>/<entry assembly>/UniversalSettings.json
// (on Linux: $XDG_DATA_HOME or $HOME/.local/share), loaded on first use and written by Save().
// Values are kept as invariant strings and converted to the requested type on read.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;

namespace Cannoli.UniversalSettings
{
    public static class Settings
    {
        private static readonly object _sync = new object();
        private static Dictionary<string, string> _values;

        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Assembly.GetEntryAssembly()?.GetName().Name ?? "Cannoli", "UniversalSettings.json");

        /// <summary>Reads the value stored under the property's member name.</summary>
        public static T Get<T>(Expression<Func<T>> i_Property, T i_DefaultValue)
        {
            return Get(MemberName(i_Property), i_DefaultValue);
        }

        public static T Get<T>(string i_Key, T i_DefaultValue)
        {
            string text;
            lock (_sync)
            {
                if (!Values.TryGetValue(i_Key, out text) || text == null)
                    return i_DefaultValue;
            }

            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is NotSupportedException || e is InvalidCastException)
            {
                // A stored text that does not fit the requested type reads as absent.
                return i_DefaultValue;
            }
        }

        public static T Get<T>(string i_Section, string i_Key, T i_DefaultValue = default)
        {
            return Get(SectionKey(i_Section, i_Key), i_DefaultValue);
        }

        /// <summary>Stores the property's current value under its member name.</summary>
        public static void Set<T>(Expression<Func<T>> i_Property)
        {
            Set(MemberName(i_Property), i_Property.Compile()());
        }

        public static void Set<T>(string i_Key, T i_Value)
        {
            var text = i_Value == null ? null : Convert.ToString(i_Value, CultureInfo.InvariantCulture);
            lock (_sync)
            {
                Values[i_Key] = text;
            }
        }

        public static void Set<T>(string i_Section, string i_Key, T i_Value)
        {
            Set(SectionKey(i_Section, i_Key), i_Value);
        }

        public static void Remove(string i_Section, string i_Key)
        {
            lock (_sync)
            {
                Values.Remove(SectionKey(i_Section, i_Key));
            }
        }

        /// <summary>Writes all values to the settings file; IO errors reach the caller.</summary>
        public static void Save()
        {
            lock (_sync)
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        // Callers hold _sync.
        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values == null)
                {
                    var path = FilePath;
                    _values = File.Exists(path)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>()
                        : new Dictionary<string, string>();
                }

                return _values;
            }
        }

        private static string SectionKey(string i_Section, string i_Key) => i_Section + "." + i_Key;

        private static string MemberName<T>(Expression<Func<T>> i_Property) =>
            ((MemberExpression)i_Property.Body).Member.Name;
    }
}

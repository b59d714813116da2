/*
 * Stand-in for the phone's IsolatedStorageSettings: application settings kept in a file of the
 * application's isolated store, written on every change, so that what one launch sets the next
 * launch reads back with its type (enums and numbers alike).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "ApplicationSettings.txt";
        private static IsolatedStorageSettings s_applicationSettings;
        private Dictionary<string, object> m_values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (s_applicationSettings == null)
                {
                    s_applicationSettings = new IsolatedStorageSettings();
                    s_applicationSettings.Load();
                }
                return s_applicationSettings;
            }
        }

        public bool Contains(string key)
        {
            return m_values.ContainsKey(key);
        }

        public object this[string key]
        {
            get { return m_values[key]; }
            set
            {
                m_values[key] = value;
                // Unlike the phone's IsolatedStorageSettings, whose public Save writes the changes
                // held in memory, this stub rewrites the whole file on every assignment, and its
                // own Save is private.
                Save();
            }
        }

        private void Load()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                {
                    return;
                }
                using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // key, type and value, separated by tabs
                        string[] parts = line.Split('\t');
                        Type type = (parts.Length == 3) ? Type.GetType(parts[1]) : null;
                        if (type != null)
                        {
                            m_values[parts[0]] = type.IsEnum ? Enum.Parse(type, parts[2]) : Convert.ChangeType(parts[2], type, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
        }

        private void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamWriter writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create)))
            {
                foreach (KeyValuePair<string, object> pair in m_values)
                {
                    writer.WriteLine(pair.Key + "\t" + pair.Value.GetType().AssemblyQualifiedName + "\t" + Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                }
            }
        }
    }
}

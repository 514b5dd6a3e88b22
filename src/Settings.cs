/*
 * Keeps settings in memory after a lazy first read and writes them back to disk on every change.
 * Keys compare case-insensitively. Read and write errors are swallowed, so a broken file simply
 * means defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DalvoNia
{
    // Prosty magazyn ustawień w %AppData%\DalvoNia\ustawienia.ini (klucz=wartość)
    static class Settings
    {
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalvoNia");
        private static readonly string FilePath = Path.Combine(Dir, "ustawienia.ini");
        private static Dictionary<string, string> values;

        private static void Load()
        {
            if (values != null) return;
            values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        // Splits at the first '=' and trims both sides; lines with no key or no
                        // '=' are skipped, and a repeated key keeps its last value.
                        if (eq > 0) values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
        }

        public static string Get(string key, string def)
        {
            Load();
            string v;
            // Missing keys and empty values both return the default.
            return values.TryGetValue(key, out v) && v.Length > 0 ? v : def;
        }

        public static void Set(string key, string value)
        {
            Load();
            // The whole file is rewritten from the in-memory dictionary, so any skipped lines are
            // dropped.
            values[key] = value;
            try
            {
                Directory.CreateDirectory(Dir);
                var lines = new List<string>();
                foreach (var kv in values) lines.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }

        public static string ServerUrl
        {
            get
            {
                string s = Get("server", Program.DefaultUrl);
                if (!s.EndsWith("/")) s += "/";
                return s;
            }
        }
    }
}

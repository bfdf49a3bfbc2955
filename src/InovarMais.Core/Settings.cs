/*
 * Loads the flat string-to-string JSON file from the program's folder on the first Get or Set and
 * keeps it in memory; Set changes only that copy, never the file. Both calls lock on the type, so
 * the single load and later reads and writes don't race.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace InovarMais.Core
{
    /// <summary>
    /// The program's settings, read from Faturacao.settings.json beside the program. A value set here
    /// replaces the file's for the rest of the process.
    /// </summary>
    public static class Settings
    {
        public const string Ficheiro = "Faturacao.settings.json";

        private static Dictionary<string, string> Valores;

        private static Dictionary<string, string> Carrega()
        {
            // A missing file gives an empty dictionary, so every Get returns its default.
            if (Valores == null)
            {
                string path = Path.Combine(AppContext.BaseDirectory, Ficheiro);
                Valores = File.Exists(path)
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path))
                    : new Dictionary<string, string>();
            }
            return Valores;
        }

        public static string Get(string key, string defaultValue = "")
        {
            lock (typeof(Settings))
            {
                string valor;
                // An empty stored value counts as absent, so after Set(key, "") Get returns the
                // default.
                return Carrega().TryGetValue(key, out valor) && !string.IsNullOrEmpty(valor) ? valor : defaultValue;
            }
        }

        public static void Set(string key, string value)
        {
            lock (typeof(Settings))
                Carrega()[key] = value;
        }
    }
}

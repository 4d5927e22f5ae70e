// Stand-in for the LandeRen translation loader's shared types: the adapter contract and package files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LandeRen.Core
{
    public interface ITranslationAdapter
    {
        string Id { get; }

        void Load(Package package, Action<string> info, Action<string> warning);
    }

    public sealed class Package
    {
        public int SchemaVersion { get; set; }

        public string Game { get; set; }

        public string Adapter { get; set; }

        public string Language { get; set; }

        public string FilePath { get; set; }
    }

    public static class Packages
    {
        public static Package ReadHeader(string path)
        {
            using (JsonDocument file = JsonDocument.Parse(File.ReadAllText(path)))
            {
                JsonElement root = file.RootElement;
                return new Package { SchemaVersion = root.GetProperty("schemaVersion").GetInt32(), Game = root.GetProperty("game").GetString(), Adapter = root.GetProperty("adapter").GetString(), Language = root.GetProperty("language").GetString(), FilePath = path };
            }
        }

        public static Dictionary<string, string> ReadTranslations(string path)
        {
            using (JsonDocument file = JsonDocument.Parse(File.ReadAllText(path)))
            {
                return file.RootElement.GetProperty("translations").EnumerateObject().ToDictionary(entry => entry.Name, entry => entry.Value.GetString(), StringComparer.Ordinal);
            }
        }
    }
}

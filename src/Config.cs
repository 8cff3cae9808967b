using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Newtonsoft.Json.Linq;

namespace Villain
{
    internal static class Config
    {
        static readonly string GameAssemblyPath = Path.Combine(MelonUtils.GameDirectory, "GameAssembly.dll");
        static readonly string ModPath = Path.Combine(MelonUtils.GameDirectory, "Mods", "Villain");
        static readonly string SettingsPath = Path.Combine(ModPath, "config.json");
        static readonly string PatchesPath = Path.Combine(ModPath, "patches");

        public static readonly string GameAssemblyTimestamp = File.Exists(GameAssemblyPath)
            ? File.GetLastWriteTimeUtc(GameAssemblyPath).ToString("o")
            : null;

        // No settings file, or no "DumpConf" in it, means patch mode.
        public static readonly bool DumpConf = File.Exists(SettingsPath)
            && (bool?)JObject.Parse(File.ReadAllText(SettingsPath))["DumpConf"] == true;

        public static string DumpedConfPath => Directory.CreateDirectory(Path.Combine(ModPath, "dumped")).FullName;

        // confName -> id -> fields. A patch file is in the dump's format; "id" is taken out of each entry,
        // as every other property is read as a field.
        public static readonly Dictionary<string, Dictionary<int, JObject>> Patches = !Directory.Exists(PatchesPath)
            ? new()
            : Directory.GetFiles(PatchesPath, "*.json").ToDictionary(
                Path.GetFileNameWithoutExtension,
                file => JArray.Parse(File.ReadAllText(file)).Cast<JObject>().ToDictionary(
                    item => (int)item["id"],
                    item =>
                    {
                        item.Remove("id");
                        return item;
                    }));
    }
}

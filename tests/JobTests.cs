/*
 * Runs the game program end to end on a new temporary game folder, then checks its console output
 * and dumped files. Each test calls Run, which lays out the mod, Hero and Weapon patch files and
 * optional settings, starts Game.dll under dotnet with that folder as its argument, and returns
 * the output and mod folder. Without settings the mod runs in patch mode, and each run has its own
 * folder, so tests share no state.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Villain
{
    public class JobTests
    {
        // Starts the stand-in game on a new game folder holding the mod, its patches and, if given, its settings.
        static (string Output, string ModPath) Run(string hero, string weapon = "[]", string config = null)
        {
            var game = Directory.CreateTempSubdirectory().FullName;
            // The parent of patches is Mods/Villain, where Config reads config.json and patches.
            var modPath = Directory.CreateDirectory(Path.Combine(game, "Mods", "Villain", "patches")).Parent.FullName;
            File.Copy(typeof(Villain).Assembly.Location, Path.Combine(game, "Mods", "Villain.dll"));
            // An empty GameAssembly.dll with a fixed write time gives Config a known timestamp,
            // which the first test expects at the start of the output.
            File.WriteAllText(Path.Combine(game, "GameAssembly.dll"), "");
            File.SetLastWriteTimeUtc(Path.Combine(game, "GameAssembly.dll"), new DateTime(2021, 3, 4));
            File.WriteAllText(Path.Combine(modPath, "patches", "Hero.json"), hero);
            File.WriteAllText(Path.Combine(modPath, "patches", "Weapon.json"), weapon);
            if (config != null)
                File.WriteAllText(Path.Combine(modPath, "config.json"), config);
            using var process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Game.dll"), game]) { RedirectStandardOutput = true });
            // The output is read to the end before waiting, so a full pipe cannot stall the child
            // process.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, modPath);
        }

        [Fact]
        public void StartHooksEveryTable()
        {
            var (output, _) = Run("[]");
            Assert.StartsWith("2021-03-04T00:00:00", output);
            Assert.Contains("Loadded conf items in Hero total: 2, old: 2, new: 0", output);
            Assert.Contains("Loadded conf items in Weapon total: 3, old: 3, new: 0", output);
        }

        [Fact]
        public void PatchSetsFieldsAndOnlyLogsUnknownOnes()
        {
            // mana is no ConfHeroItem property, so only it is logged; hp and name still apply, and
            // speed keeps its loaded 2.25.
            var (output, _) = Run("[{ \"id\": 2, \"mana\": 5, \"hp\": 99, \"name\": \"Ranger\" }]");
            Assert.Contains("Hero has an invalid field `mana`", output);
            Assert.Contains("Hero id=2 name=Ranger hp=99 speed=2.25", output);
        }

        [Fact]
        public void AddBuildsNewEntriesAndDropsBadOnes()
        {
            // Id 5 supplies all three fields; id 6 lacks speed, and ids 7 and 8 give hp an array
            // or a string.
            var (output, _) = Run("[{ \"id\": 5, \"name\": \"Mage\", \"hp\": 60, \"speed\": 1.75 },"
                + " { \"id\": 6, \"name\": \"NoSpeed\", \"hp\": 60 }, { \"id\": 7, \"name\": \"Array\", \"hp\": [1], \"speed\": 1 },"
                + " { \"id\": 8, \"name\": \"Text\", \"hp\": \"many\", \"speed\": 1 }]");
            Assert.Contains("Hero id=5 name=Mage hp=60 speed=1.75", output);
            Assert.Contains("Mismatched field count at item(id: 6)", output);
            Assert.Contains("Mismatched field type at field(hp) at item(id: 7)", output);
            Assert.Contains("Mismatched field type at field(hp) at item(id: 8)", output);
            Assert.DoesNotContain("Hero id=6", output);
            Assert.DoesNotContain("Hero id=7", output);
        }

        [Fact]
        public void DumpWritesEveryTableAndAppliesNoPatch()
        {
            // In dump mode the hp patch for id 1 is ignored, so Knight keeps 120.
            var (output, modPath) = Run("[{ \"id\": 1, \"hp\": 1 }]", config: "{ \"DumpConf\": true }");
            Assert.Contains("Hero id=1 name=Knight hp=120 speed=1.5", output);
            var weapons = JArray.Parse(File.ReadAllText(Path.Combine(modPath, "dumped", "Weapon.json")));
            Assert.Equal("{\"id\":11,\"damage\":20,\"weight\":1.25,\"label\":\"Dagger\"}", weapons[1].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal(2, JArray.Parse(File.ReadAllText(Path.Combine(modPath, "dumped", "Hero.json"))).Count);
        }

        [Fact]
        public void FailureIsLoggedAndOtherTablesStillLoad()
        {
            // The null name fails the Hero patch, and the logged trailer shows nonzero this and
            // header addresses; Weapon is still patched.
            var (output, _) = Run("[{ \"id\": 1, \"name\": null }]", "[{ \"id\": 12, \"damage\": 40 }]");
            Assert.Matches(@"Exception in proxy[\s\S]*this: 0x[1-9A-F]\w*\ninfo: hooked: 0x[1-9A-F]\w*, original: 0x[1-9A-F]\w*, proxy: 0x[1-9A-F]", output);
            Assert.Contains("Weapon id=12 damage=40", output);
        }
    }
}

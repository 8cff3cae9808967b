// Stand-in for the game, started by the mod loader: given the game's folder, it starts each mod in its Mods
// folder, then loads every table and prints its entries.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;

namespace Game
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            MelonUtils.GameDirectory = Path.GetFullPath(args[0]);
            foreach (var mod in Directory.GetFiles(Path.Combine(MelonUtils.GameDirectory, "Mods"), "*.dll"))
            {
                foreach (var type in Assembly.LoadFrom(mod).GetTypes().Where(t => t.IsSubclassOf(typeof(MelonMod))))
                    ((MelonMod)Activator.CreateInstance(type)).OnApplicationStart();
            }
            ConfMgr.Load();
            foreach (var conf in ConfMgr.confs)
            {
                foreach (var item in conf.allConfBase)
                {
                    var fields = item.GetType().GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                    Console.WriteLine($"{conf.confName} id={item.id} " + string.Join(" ", fields.Select(f => $"{f.Name}={f.GetValue(item)}")));
                }
            }
        }
    }
}

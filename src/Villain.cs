/*
 * On startup, logs the game assembly timestamp, then patches every config function returned by
 * ConfFuncScanner.Scan.
 */
using MelonLoader;

namespace Villain
{
    public class Villain : MelonMod
    {
        public override void OnApplicationStart()
        {
            MelonLogger.Msg(Config.GameAssemblyTimestamp ?? "");
            var parsedConfs = ConfFuncScanner.Scan();
            foreach (var conf in parsedConfs)
            {
                ConfInitPatcher.Patch(conf);
            }
        }
    }
}

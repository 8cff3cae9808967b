using System;
using MelonLoader;

namespace Villain
{
    internal static class ConfInitPatcher
    {
        public static unsafe void Patch(IntPtr init)
        {
            var header = TrampolineManager.Create(init, out var trampoline);
            var original = init;
            // The hook leaves `original` holding an address that runs the game's own initialiser.
            MelonUtils.NativeHookAttach((IntPtr)(&original), trampoline);
            header->Original = original;
        }
    }
}

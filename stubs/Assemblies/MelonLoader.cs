// Stand-in for MelonLoader, the mod loader: only the members the mod calls.
using System;
using System.Runtime.InteropServices;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnApplicationStart() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);
        public static void Warning(string txt) => Console.WriteLine("[Warning] " + txt);
    }

    public static class MelonDebug
    {
        public static void Msg(string txt) => Console.WriteLine("[Debug] " + txt);
    }

    public static class MelonUtils
    {
        // The game's folder, set by the loader as the game starts.
        public static string GameDirectory { get; set; }

        // `target` holds a function's address: calls to that function now go to `detour`, and `target` is
        // left holding an address that runs the original.
        public static unsafe void NativeHookAttach(IntPtr target, IntPtr detour)
        {
            var original = *(IntPtr*)target;
            Native.Detours[original] = detour;
            *(IntPtr*)target = Native.Address(Marshal.GetDelegateForFunctionPointer<Native.Code>(original).Invoke);
        }
    }

    public static class UnhollowerSupport
    {
        public static T Il2CppObjectPtrToIl2CppObject<T>(IntPtr ptr)
        {
            return ptr == IntPtr.Zero ? default : (T)Activator.CreateInstance(typeof(T), ptr);
        }
    }
}

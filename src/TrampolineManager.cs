using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Villain
{
    internal struct TrampolineHeader
    {
        public IntPtr Hooked, Original, Proxy;
    }

    internal static unsafe class TrampolineManager
    {
        delegate void Trampoline(IntPtr @this);
        delegate void ProxyFunction(IntPtr @this, nint trampolineHeader);

        // The delegates behind the function pointers handed out, kept alive.
        static readonly List<Delegate> alive = new();
        static readonly IntPtr proxy = FunctionPointer(new ProxyFunction(ConfInitProxy.Proxy));

        static IntPtr FunctionPointer(Delegate function)
        {
            alive.Add(function);
            return Marshal.GetFunctionPointerForDelegate(function);
        }

        // A trampoline for the function at `hooked`: it runs the original, then the proxy, both found
        // through its header; the caller sets the header's Original once the hook is attached.
        public static TrampolineHeader* Create(IntPtr hooked, out IntPtr trampoline)
        {
            var header = (TrampolineHeader*)Marshal.AllocHGlobal(sizeof(TrampolineHeader));
            *header = new TrampolineHeader { Hooked = hooked, Proxy = proxy };
            var headerAddress = (nint)header;
            trampoline = FunctionPointer(new Trampoline(@this =>
            {
                var info = (TrampolineHeader*)headerAddress;
                ((delegate* unmanaged[Cdecl]<IntPtr, void>)info->Original)(@this);
                ((delegate* unmanaged[Cdecl]<IntPtr, nint, void>)info->Proxy)(@this, headerAddress);
            }));
            return header;
        }

        public static string TracebackTrampolineInfo(nint trampolineHeader)
        {
            var header = (TrampolineHeader*)trampolineHeader;
            return $"hooked: 0x{header->Hooked.ToInt64():X}, original: 0x{header->Original.ToInt64():X}, proxy: 0x{header->Proxy.ToInt64():X}";
        }
    }
}

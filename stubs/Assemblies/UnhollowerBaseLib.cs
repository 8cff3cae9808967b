// Stand-in for UnhollowerBaseLib, the Il2Cpp interop library: a game object lives behind its Pointer, so
// every wrapper made over the same pointer reads and changes that same object.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnhollowerBaseLib
{
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
        }

        // A new game object, its fields kept where its pointer leads.
        protected Il2CppObjectBase() : this(GCHandle.ToIntPtr(GCHandle.Alloc(new Dictionary<string, object>()))) { }

        public IntPtr Pointer { get; }

        Dictionary<string, object> Fields => (Dictionary<string, object>)GCHandle.FromIntPtr(Pointer).Target;

        protected T Get<T>([CallerMemberName] string name = null)
        {
            return Fields.TryGetValue(name, out var value) ? (T)value : default;
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            Fields[name] = value;
        }
    }
}

using System;

namespace Villain
{
    internal static class Il2CppHelper
    {
        // The object of the generated `type` over `ptr`, made through the type's (IntPtr) constructor.
        public static object Il2CppObjectPtrToIl2CppObjectByType(IntPtr ptr, Type type)
        {
            return Activator.CreateInstance(type, ptr);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Villain
{
    internal static class ConfFuncScanner
    {
        // The native address of each table's own Init: the first word of the method info that its
        // NativeMethodInfoPtr_Init... field points at.
        public static unsafe IEnumerable<IntPtr> Scan()
        {
            return typeof(ConfMgr).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(ConfBase))
                    && t.GetMethod("Init", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public) != null)
                .Select(t => t.GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                    .First(f => f.Name.StartsWith("NativeMethodInfoPtr_Init")))
                .Select(f => *(IntPtr*)(IntPtr)f.GetValue(null));
        }
    }
}

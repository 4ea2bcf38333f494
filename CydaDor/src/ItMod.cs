using System;
using System.Reflection;

namespace CydaDor
{
    // ImmersiveTrader, reached by name: loaded once an assembly of that name is there (asked again
    // until it is), and its types (with its HypnoCode parts) by full name.
    internal static class ItMod
    {
        private static Assembly asm;

        public static bool Loaded => Asm != null;

        private static Assembly Asm
        {
            get
            {
                if (asm != null) return asm;
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name.IndexOf("ImmersiveTrader", StringComparison.OrdinalIgnoreCase) >= 0) return asm = a;
                return null;
            }
        }

        // Null when the trader is absent or has no such type.
        public static Type Type(string fullName)
        {
            var a = Asm;
            if (a == null) return null;
            var t = a.GetType(fullName, false);
            if (t != null) return t;
            foreach (var o in AppDomain.CurrentDomain.GetAssemblies())
                if (o != a && (t = o.GetType(fullName, false)) != null) return t;
            return null;
        }
    }
}

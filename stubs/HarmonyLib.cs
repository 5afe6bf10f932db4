// Stand-in for the loader's Harmony build (HarmonyX), whose Patch also takes an IL manipulator: the
// six-argument form is handed on to the real Lib.Harmony's five-argument Patch.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null)
            {
                throw new NotSupportedException("Lib.Harmony has no IL manipulators.");
            }
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}

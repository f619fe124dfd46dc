// Stand-in for HarmonyX (the mod loader's Harmony fork; not the real library): its
// Harmony.UnpatchSelf(), as an extension over Lib.Harmony 2.4.3's Harmony that hands on to UnpatchAll(Id).
using System;

namespace HarmonyLib
{
    public static class HarmonyXStandInExtensions
    {
        /// <summary>Removes every patch this Harmony instance (its Id) applied, and no one else's.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            if (harmony == null) throw new ArgumentNullException(nameof(harmony));
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

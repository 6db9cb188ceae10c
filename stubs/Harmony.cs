// Stand-in for the one member that the loader's own Harmony build has and Lib.Harmony (the real
// Harmony, used here) lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

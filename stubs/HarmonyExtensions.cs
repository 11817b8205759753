/*
 * The one HarmonyX member that the plug-in calls and Lib.Harmony lacks: UnpatchSelf, handed on to
 * Lib.Harmony's UnpatchAll for this instance's id, so that only this plug-in's patches go.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

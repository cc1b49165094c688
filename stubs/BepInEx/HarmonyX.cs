// Stand-in for the one HarmonyX call the plugin makes that Lib.Harmony lacks: BepInEx ships
// HarmonyX, whose Harmony.UnpatchSelf removes the patches made under this Harmony's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

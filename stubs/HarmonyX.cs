// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony lacks: it hands on to
// Lib.Harmony's UnpatchAll(harmony.Id), which removes only the patches made under that id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

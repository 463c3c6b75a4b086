// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx ships HarmonyX; here Lib.Harmony is used):
// handed on to Lib.Harmony's UnpatchAll(Id), which removes only the patches made under this id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

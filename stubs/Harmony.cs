// Stand-in for Harmony.UnpatchSelf(), which AimEngine and BuildEsp call and the served
// Lib.Harmony 2.4.3 lacks: it hands on to UnpatchAll(Id), removing only this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

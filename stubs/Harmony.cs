// Stand-in for UnpatchSelf, which the mod loader's own Harmony build has and Lib.Harmony 2.4.3
// lacks.
namespace HarmonyLib {
  public static class HarmonyExtensions {
    public static void UnpatchSelf(this Harmony harmony) {
      harmony.UnpatchAll(harmony.Id);
    }
  }
}

// The two loader-flavoured Harmony calls the plug-in makes, handed on to the real Lib.Harmony,
// which lacks them.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                var created = new Harmony(harmonyInstanceId);
                created.PatchAll(assembly);
                return created;
            }

            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}

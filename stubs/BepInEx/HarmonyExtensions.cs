// Stand-in for the plug-in loader's Harmony build: the one call the plug-ins use that the served Harmony package lacks.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        extension(Harmony)
        {
            /// <summary>Makes a Harmony instance with the id and applies every patch class of the assembly.</summary>
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId = null)
            {
                var harmony = new Harmony(harmonyInstanceId ?? assembly.GetName().Name);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}

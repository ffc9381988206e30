/*
 * BepInEx plugin entry point. On load it runs the NativeStatus self-check, which throws before
 * anything is patched if it fails, then applies every Harmony patch in the assembly. The nested
 * patch runs after VitalsUI.Awake and passes that UI's private poison and fire widgets to
 * NativeStatus.Attach; Harmony fills each parameter from the instance field named after the
 * leading four underscores.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NativeStatusUI
{
    [BepInPlugin(Id, "NativeStatusUI", "0.2.2")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "LanvoRo.NativeStatusUI";

        internal static ManualLogSource Log { get; private set; }

        public static string Name => "NativeStatusUI";

        public static string Version => "0.2.2";

        private void Awake()
        {
            Log = Logger;
            NativeStatus.Validate();
            Harmony.CreateAndPatchAll(typeof(Plugin).Assembly, Id);
            Log.LogInfo($"Plugin {Name} is loaded!");
        }

        [HarmonyPatch(typeof(VitalsUI), "Awake")]
        private static class VitalsUiPatch
        {
            private static void Postfix(
                CanvasGroup ____poisonGroup,
                CanvasGroup ____fireGroup,
                Image ____fireImage,
                Image ____firePercent,
                Image ____firePercentLerped) =>
                NativeStatus.Attach(____poisonGroup, ____fireGroup, ____fireImage, ____firePercent, ____firePercentLerped);
        }
    }
}

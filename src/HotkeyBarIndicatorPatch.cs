using HarmonyLib;
using UnityEngine;

namespace SyvaRio
{
    /// <summary>
    /// After the game's <c>HotkeyBar.UpdateIcons</c> has run, reapply the bar
    /// transition on the active bar, and drop the indicator from any other bar.
    /// </summary>
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class HotkeyBarIndicatorPatch
    {
        static void Postfix(HotkeyBar __instance, Player player)
        {
            // Bars not named "HotKeyBar" take the indicator's inactive path.
            if (__instance.name != HotbarIndicator.MainBarName)
            {
                HotbarIndicator.RemoveClone(__instance);
                return;
            }

            HotbarTransition.Reapply(__instance);
        }
    }
}

/*
 * Runs after PlayerController.UpdateHudInventoryState and, for the local player only, records the
 * player with ModMenu and then drives TimerHud and DeadList.
 */
using System;
using HarmonyLib;

namespace BridaLin.Features
{
    // Drives the mod's HUD pieces whenever the local player's HUD state updates.
    [HarmonyPatch(typeof(PlayerController), "UpdateHudInventoryState")]
    internal static class PlayerControllerHudPatch
    {
        private static void Postfix(PlayerController __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // If reading the networking state throws, the player is treated as local and the HUD
            // still updates.
            try
            {
                // Only the local player's HUD drives the overlays.
                if (__instance.networking != null && !__instance.networking.IsLocalPlayer)
                {
                    return;
                }
            }
            catch
            {
                // treat as local
            }

            ModMenu.NotePlayer(__instance);

            // Each HUD piece has its own try block, so a failure in TimerHud is logged and
            // DeadList still runs.
            try
            {
                TimerHud.Drive(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[TimerHud] {ex.Message}");
            }

            try
            {
                DeadList.Drive(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[DeadList] {ex.Message}");
            }
        }
    }
}

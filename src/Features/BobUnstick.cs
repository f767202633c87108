using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BridaLin.Features
{
    /// <summary>
    /// Makes Bob free an item that is stuck in a player or against a wall before he
    /// carries it home.
    ///
    /// When Bob's carried item is set, the item is told it was picked up by Bob
    /// (<see cref="StealableObject.OnPickedUpByBob"/>), which frees it so he can carry it.
    /// </summary>
    [HarmonyPatch(typeof(Bob), nameof(Bob.CarriedStealable), MethodType.Setter)]
    internal static class BobCarriedStealableSetterPatch
    {
        /// <summary>
        /// Runs after the setter. Clearing the carried item (null) is ignored.
        /// </summary>
        private static void Postfix(Bob __instance, StealableObject value)
        {
            if (value != null) BobUnstick.OnGrab(__instance, value);
        }
    }

    internal static class BobUnstick
    {
        private static ConfigEntry<bool> _enabled;
        private static int _logged;

        /// <summary>
        /// Counts as on before Bind has run.
        /// </summary>
        internal static bool Enabled => _enabled == null || _enabled.Value;

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind("Bob", "UnstickOnGrab", true,
                "HOST ONLY. When Bob grabs something that is stuck in a player or a wall (the fork, the plunger), make it actually come loose so he can carry it home and you get the resources. The game has this built in but never switches it on.");
        }

        internal static void OnGrab(Bob bob, StealableObject item)
        {
            // Only the server acts. Clients running the same setter do nothing.
            if (!Enabled || item == null || bob == null || !bob.IsServer) return;
            try
            {
                item.OnPickedUpByBob();
                // Logging is capped at 10 lines; failures are always logged.
                if (_logged < 10)
                {
                    _logged++;
                    Plugin.Log.LogInfo($"[Bob] grabbed '{item.name}' - told it so (unsticks forks and plungers).");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning($"[Bob] unstick on grab failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Longer blowgun darts: sets the blowgun's maximum projectile travel distance from
    /// the config before each use. Applies to the shooter's own darts.
    /// </summary>
    [HarmonyPatch(typeof(Blowgun), "OnUsageStart")]
    internal static class BlowgunOnUsageStartPatch
    {
        /// <summary>
        /// Runs before OnUsageStart so the range applies to this very shot.
        /// </summary>
        private static void Prefix(Blowgun __instance)
        {
            DartRange.Apply(__instance);
        }
    }

    internal static class DartRange
    {
        private static ConfigEntry<float> _range;
        private static bool _logged;

        internal static ConfigEntry<float> RangeEntry => _range;

        internal static void Bind(ConfigFile cfg)
        {
            _range = cfg.Bind("Darts", "Range", 66f,
                "How far a blowgun dart can hit, in game units. The game's own range is 22. Applies to darts YOU shoot - each player's own setting counts for their own shots. Clamped 5-500.");
        }

        internal static void Apply(Blowgun gun)
        {
            if (_range == null || gun == null) return;
            // Example: 1000 in the config becomes 500, and 2 becomes 5.
            float r = UnityEngine.Mathf.Clamp(_range.Value, 5f, 500f);
            if (!_logged)
            {
                _logged = true;
                // Logged once, showing the gun's value before it is overwritten.
                Plugin.Log.LogInfo($"[Darts] blowgun range {gun.maxProjectileTravelDistance:0.#} -> {r:0.#}.");
            }
            // Written on every use, so a config change takes effect on the next shot.
            gun.maxProjectileTravelDistance = r;
        }
    }
}

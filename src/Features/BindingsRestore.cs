using System.Collections.Generic;
using BepInEx.Configuration;
using Kamgam.SettingsGenerator;
using UnityEngine;

namespace BridaLin.Features
{
    /// <summary>
    /// Puts the game's own key bindings back to their defaults.
    ///
    /// It uses Kamgam.SettingsGenerator.Settings.Reset(IDs), which the library ships for exactly this — it
    /// sets each key back to its default value and fires OnValueChanged, which is what the game's resolver
    /// listens on to re-apply the bindings to the live InputSystem.
    /// </summary>
    internal static class BindingsRestore
    {
        private static ConfigEntry<bool> _restoreOnce;
        private static bool _done;
        private static bool _waitingLogged;

        internal static void Bind(ConfigFile cfg)
        {
            _restoreOnce = cfg.Bind("Bindings", "RestoreGameDefaultsOnce", false,
                "Set true to reset the GAME's key bindings to their defaults. Takes effect next time you open the "
                + "bindings screen, then switches itself back to false. Only key bindings are touched — graphics, audio "
                + "and voice settings are left alone.");
        }

        internal static void Tick()
        {
            // _done is only in memory; after a restart a still-true setting will try again.
            if (_done) return;
            if (_restoreOnce == null || !_restoreOnce.Value) return;
            try { Restore(); }
            catch (System.Exception e)
            {
                // A failure stops any retry for this session, but the setting stays true, so it
                // runs again after a restart.
                _done = true;
                Plugin.Log.LogWarning("[Bindings] restore failed: " + e.Message);
            }
        }

        private static void Restore()
        {
            // Collect every binding setting on screen. The resolver's ID is the exact key Reset() wants.
            var ids = new List<string>();
            Settings settings = null;

            foreach (InputBindingUGUIResolver r in Resources.FindObjectsOfTypeAll<InputBindingUGUIResolver>())
            {
                if (r == null || string.IsNullOrEmpty(r.ID)) continue;
                // Inactive or prefab-only resolvers are skipped, so only the bindings screen
                // actually open is reset.
                if (!r.gameObject.scene.IsValid() || !r.gameObject.activeInHierarchy) continue;
                if (r.SettingsProvider == null) continue;
                // The Settings of the first resolver found is used for every collected ID.
                if (settings == null) settings = r.SettingsProvider.Settings;
                // Several resolvers can share an ID; each is passed to Reset only once.
                if (!ids.Contains(r.ID)) ids.Add(r.ID);
            }

            if (settings == null || ids.Count == 0)
            {
                // The bindings screen hasn't been built yet. Say so once, then keep polling.
                if (!_waitingLogged)
                {
                    _waitingLogged = true;
                    Plugin.Log.LogInfo("[Bindings] ready to restore defaults — open the bindings screen and it will run.");
                }
                return;
            }

            // One Reset call for all IDs, as collected from the screen; bindings without a
            // resolver present are not reset.
            settings.Reset(ids.ToArray());
            Plugin.Log.LogInfo("[Bindings] reset " + ids.Count + " key binding(s) to their defaults: " + string.Join(", ", ids.ToArray()));

            // Turned off only after the reset succeeds, so setting it back to true runs it again.
            _restoreOnce.Value = false;
            _done = true;
            Plugin.Log.LogInfo("[Bindings] RestoreGameDefaultsOnce switched back off.");
        }
    }
}

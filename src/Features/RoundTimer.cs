using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace BridaLin.Features
{
    /// <summary>
    /// Freeze the round timer.
    ///
    /// The round clock only advances while GameProgressionManager.TimeActive is true.
    /// Pausing = TimeActive:=false.
    ///
    /// Freeze controls:
    ///  - default key: G (host only), rebindable via the BridaLin panel (settings file)
    ///  - optional modifier (Ctrl/Shift/Alt) so single keys don't double as building bindings
    ///  - re-applied at every round start
    ///  - re-clamps every frame so nothing un-freezes it
    /// </summary>
    internal static class RoundTimer
    {
        /// <summary>
        /// Stored in the settings file, so a freeze outlives the session; OnRoundStart and Tick
        /// read it every round and every frame.
        /// </summary>
        private static ConfigEntry<bool> _frozen;
        private static ConfigEntry<Key> _freezeKey;
        private static ConfigEntry<Key> _freezeModifier;

        // Set from config once Bind runs; null until then.
        internal static ConfigEntry<Key> FreezeKeyEntry => _freezeKey;

        /// <summary>
        /// Must run before PollKey, Tick or OnRoundStart can act; until then their null checks make
        /// them do nothing.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            _frozen = cfg.Bind(
                "Timer",
                "Frozen",
                false,
                "Host only. When true the round timer is frozen: time stops advancing and the round never ends on the time limit. Re-applied at the start of every round, so it stays frozen until you unfreeze it — including across game restarts.");
            _freezeKey = cfg.Bind(
                "Timer",
                "FreezeKey",
                Key.G,
                "Key the HOST presses in game to freeze/unfreeze the round timer. Set to None to disable. Also settable from the BridaLin panel (F1 by default).");
            _freezeModifier = cfg.Bind(
                "Timer",
                "FreezeModifier",
                Key.None,
                "Optional modifier that must be held with FreezeKey (e.g. LeftCtrl, LeftShift, LeftAlt). None means the key alone toggles.");
        }

        // Cache the look-up only once it succeeds: == null on a destroyed Unity object reads as
        // "no session", which re-subscribes the next time one exists.
        private static GameProgressionManager _cached;
        private static float _nextProbe;
        private static bool _probeWarned;

        private static GameProgressionManager Progression
        {
            get
            {
                // Unity's overloaded != treats a destroyed manager as null, so a torn-down session
                // falls through to the re-probe below.
                if (_cached != null)
                {
                    return _cached;
                }

                // The cached manager is gone: drop the subscription state so the next one re-subscribes.
                if (_subscribed)
                {
                    _subscribed = false;
                    // The load flag, round-end time, cached house and vortex timer belong to the
                    // old manager; clearing them keeps a new session from inheriting a stale
                    // transition.
                    ResetTransitionState();
                }

                // Retry only once a second — a miss can throw.
                if (Time.unscaledTime < _nextProbe)
                {
                    return null;
                }
                // Unscaled time, so the once-a-second retry still runs while timeScale is 0.
                _nextProbe = Time.unscaledTime + 1.0f;

                try
                {
                    _cached = GameProgressionManager.Instance;
                    if (_cached != null && !_subscribed)
                    {
                        Subscribe(_cached);
                    }
                }
                catch (Exception ex)
                {
                    // Nothing is cached after a throw, so the next probe a second later tries
                    // again.
                    _cached = null;
                    // Logged once per game run; _probeWarned is never reset.
                    if (!_probeWarned)
                    {
                        _probeWarned = true;
                        Plugin.Log.LogInfo($"[Timer] GameProgressionManager not resolvable yet (normal outside a session): {ex.GetType().Name} {ex.Message}");
                    }
                }
                return _cached;
            }
        }

        private static bool InRound(GameProgressionManager gpm)
        {
            try
            {
                // A fault reading the state counts as not in a round, so callers leave the clock
                // alone.
                return gpm.CurrentGameState == Bootstrap.GameState.InGame;
            }
            catch
            {
                return false;
            }
        }

        // --- matching the host's round transitions -----------------------------------------------

        // True once the transition events of the current manager are subscribed.
        private static bool _subscribed;
        private static bool _levelLoading;
        private static float _levelLoadingSince;
        // When the last round ended; -999 means none has ended since the last reset.
        private static float _roundEndedAt = -999f;

        /// <summary>
        /// Caps how long a load can count as a transition if the round-start event never arrives.
        /// </summary>
        private const float MaxLoadSeconds = 120f;

        private static void Subscribe(GameProgressionManager gpm)
        {
            try
            {
                gpm.onServerStartedLoadingLevel += OnLevelLoadStarted;
                gpm.onGameStarted += OnLiveRoundStarted;
                gpm.onGameEnded += OnLiveRoundEnded;
                // Set only after all three handlers are attached.
                _subscribed = true;
                ResetTransitionState();
                Plugin.Log.LogInfo("[Timer] subscribed to round transition events.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Timer] could not subscribe to transition events: {ex.Message}");
            }
        }

        // A level is loading: hide immediately, before the load authorises anyone to play.
        private static void OnLevelLoadStarted()
        {
            _levelLoading = true;
            _levelLoadingSince = Time.unscaledTime;
            Plugin.Log.LogInfo("[Timer] level load started — HUD hidden until the round begins.");
        }

        // The round went live: time and the death list are real again.
        private static void OnLiveRoundStarted()
        {
            _levelLoading = false;
            Plugin.Log.LogInfo("[Timer] round started — HUD live.");
        }

        private static void OnLiveRoundEnded(ServerManager.GameEndedReason reason)
        {
            _levelLoading = false;
            // Opens the RoundEndGrace window that InTransition and BetweenLevels check.
            _roundEndedAt = Time.unscaledTime;
            Plugin.Log.LogInfo($"[Timer] round ended ({reason}).");
        }

        // Start every subscription from a known state.
        private static void ResetTransitionState()
        {
            _levelLoading = false;
            // -999 puts the grace window far in the past: unscaledTime minus -999 is never under 2
            // seconds.
            _roundEndedAt = -999f;
            _house = null;
            _vortexSince = 0f;
            _lastLoggedLeg = 0;
        }

        /// <summary>
        /// The level's gnome house, cached once found; null when there is none.
        /// </summary>
        private static GnomeHouse _house;

        // When the vortex was first seen active; 0 while it isn't.
        private static float _vortexSince;

        private static GnomeHouse House(GameProgressionManager gpm)
        {
            if (_house != null)
            {
                return _house;
            }
            try
            {
                GnomiumDeposit deposit = gpm != null ? gpm.Deposit : null;
                _house = deposit != null ? deposit.House : null;
                if (_house == null)
                {
                    // Only a found house is cached, so while none exists this scene search repeats
                    // on every call.
                    _house = UnityEngine.Object.FindAnyObjectByType<GnomeHouse>();
                }
            }
            catch
            {
                _house = null;
            }
            return _house;
        }

        // Vortex leg: 0 when no vortex is active (or it has run past MaxVortexSeconds), otherwise
        // 1 for a positive VortexDirection and -1 for any other.
        private static int VortexLeg(GameProgressionManager gpm)
        {
            GnomeHouse house = House(gpm);
            bool active = false;
            int dir = 0;
            if (house != null)
            {
                try
                {
                    active = house.IsVortexActive;
                    dir = house.VortexDirection;
                }
                catch
                {
                    // A fault reading the house counts as no vortex.
                    active = false;
                }
            }

            if (!active)
            {
                _vortexSince = 0f;
                LogLeg(0, false, 0);
                return 0;
            }
            // 0 doubles as "not yet seen"; the first active call stamps the start time.
            if (_vortexSince == 0f)
            {
                _vortexSince = Time.unscaledTime;
            }
            // Past 180 s the vortex stops counting as a transition, so a stuck vortex cannot hold
            // the clock or hide the HUD indefinitely.
            if (Time.unscaledTime - _vortexSince > MaxVortexSeconds)
            {
                return 0;
            }

            // An active vortex with direction 0 counts as -1.
            int leg = dir > 0 ? 1 : -1;
            LogLeg(leg, true, dir);
            return leg;
        }

        // Logs each change of leg once.
        private static void LogLeg(int leg, bool active, int dir)
        {
            // The initial 0 means an inactive vortex at startup logs nothing.
            if (leg == _lastLoggedLeg)
            {
                return;
            }
            _lastLoggedLeg = leg;
            Plugin.Log.LogInfo($"[Timer] vortex leg={leg} (IsVortexActive={active}, VortexDirection={dir})");
        }

        private static int _lastLoggedLeg;

        /// <summary>True while a level load is in progress; gives up after MaxLoadSeconds.</summary>
        private static bool LevelLoading()
        {
            if (!_levelLoading)
            {
                return false;
            }
            // E.g. a load that started at t=10 s is treated as finished after t=130 s, and the
            // flag is cleared.
            if (Time.unscaledTime - _levelLoadingSince > MaxLoadSeconds)
            {
                _levelLoading = false;
                return false;
            }
            return true;
        }

        // Longest a vortex counts as a transition before it is treated as stuck.
        private const float MaxVortexSeconds = 180f;

        /// <summary>
        /// True while a level loads, right after a round ended, or while the vortex runs with a
        /// positive direction.
        /// </summary>
        private static bool InTransition(GameProgressionManager gpm)
        {
            if (LevelLoading())
            {
                return true;
            }

            // Brief grace right after the round ended.
            if (Time.unscaledTime - _roundEndedAt < RoundEndGrace)
            {
                return true;
            }

            // Only the positive leg blocks unfreezing, so Apply can restart the clock during a -1
            // leg, while BetweenLevels hides the HUD for either leg.
            return VortexLeg(gpm) > 0;
        }

        /// <summary>True between rounds (loading / vortex / brief post-round grace), false once the
        /// round is actually running. Single source of truth, shared with the HUD's round tally.</summary>
        private static bool BetweenLevels(GameProgressionManager gpm)
        {
            if (LevelLoading())
            {
                return true;
            }
            if (Time.unscaledTime - _roundEndedAt < RoundEndGrace)
            {
                return true;
            }
            return VortexLeg(gpm) != 0;
        }

        // Grace after round-end so the level-swap / lobby return doesn't restart the clock.
        private const float RoundEndGrace = 2.0f;

        internal static bool BetweenLevels()
        {
            GameProgressionManager gpm = Progression;
            // With no session this reads false.
            return gpm != null && BetweenLevels(gpm);
        }

        internal static bool IsInRound()
        {
            GameProgressionManager gpm = Progression;
            return gpm != null && InRound(gpm);
        }

        private static bool TimeActiveSafe(GameProgressionManager gpm)
        {
            try
            {
                return gpm.TimeActive;
            }
            catch
            {
                // A fault reads as running, so IsFrozenNow reports not frozen rather than a false
                // freeze.
                return true;
            }
        }

        internal static bool IsFrozenNow()
        {
            GameProgressionManager gpm = Progression;
            // Counts as frozen only in a live round, not while a transition keeps the clock
            // stopped.
            return gpm != null && InRound(gpm) && !BetweenLevels(gpm) && !TimeActiveSafe(gpm);
        }

        private static float RealSecondsRemaining(GameProgressionManager gpm)
        {
            // Game-time seconds left, never negative, then scaled to real seconds. E.g. MaxSeconds
            // 1200, GameTimeInSeconds 900, mlp 0.5 gives 150 real seconds.
            float left = Mathf.Max(0.0f, gpm.MaxSeconds - gpm.GameTimeInSeconds);
            float mlp = gpm.GameTimeToRealTimeMlp;
            // A zero, negative or non-finite multiplier shows 00:00 rather than a meaningless
            // value.
            if (mlp <= 0.0f || float.IsNaN(mlp) || float.IsInfinity(mlp))
            {
                return 0.0f;
            }
            return left * mlp;
        }

        private static string FormatMMSS(float seconds)
        {
            if (float.IsNaN(seconds) || seconds < 0.0f)
            {
                seconds = 0.0f;
            }
            // Cap keeps the int conversion in range: 359999 s prints as 5999:59.
            if (seconds > 359999.0f)
            {
                seconds = 359999.0f;
            }
            // Rounds up, so 00:00 shows only once time is fully out: 59.2 s reads 01:00.
            int total = Mathf.CeilToInt(seconds);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        // Real time left in the running round as MM:SS; null outside a round or between levels.
        internal static string TimeRemainingText()
        {
            GameProgressionManager gpm = Progression;
            if (gpm == null || !InRound(gpm) || BetweenLevels(gpm))
            {
                return null;
            }
            return FormatMMSS(RealSecondsRemaining(gpm));
        }

        // ------------------------------------------------------------------ freeze keybind

        // Called once a frame. A poll fault clears the bind so it doesn't fail every frame.
        internal static void PollKey()
        {
            if (_freezeKey == null || _freezeModifier == null || _frozen == null)
            {
                return;
            }

            try
            {
                Key key = _freezeKey.Value;
                if (key == Key.None)
                {
                    return;
                }

                Keyboard kb = Keyboard.current;
                if (kb == null)
                {
                    return;
                }

                KeyControl keyCtl = kb[key];
                // wasPressedThisFrame is true on one frame per press, so holding the key toggles
                // once.
                if (keyCtl == null || !keyCtl.wasPressedThisFrame)
                {
                    return;
                }

                // If a modifier is configured it must be held; None disables the modifier requirement.
                Key mod = _freezeModifier.Value;
                // The modifier only has to be held, not freshly pressed, so it can go down first.
                if (mod != Key.None)
                {
                    KeyControl modCtl = kb[mod];
                    if (modCtl == null || !modCtl.isPressed)
                    {
                        return;
                    }
                }

                Toggle();
            }
            catch (Exception ex)
            {
                // A bad key resolution must never break the feature — and must not spam every frame.
                Plugin.Log.LogWarning($"[Timer] keybind poll failed: {ex.Message}");
                // The bind stays None until rebound, so a failing key is not polled again.
                _freezeKey.Value = Key.None;
            }
        }

        private static void Toggle()
        {
            // On clients the key only logs; the clock is never touched.
            if (!NetGate.IsHostOrSolo())
            {
                Plugin.Log.LogInfo("[Timer] freeze ignored — only the host controls the round timer.");
                return;
            }

            GameProgressionManager gpm = Progression;
            if (gpm == null)
            {
                // No session object yet — there's nothing to drive, so don't pretend the key did something.
                Plugin.Log.LogInfo("[Timer] freeze ignored — no session running.");
                return;
            }

            bool next = !_frozen.Value;
            // The new state is stored before Apply, so even if Apply fails, the next round start
            // re-applies a freeze.
            _frozen.Value = next;

            // Apply immediately when in a round; otherwise the next round-start handler applies it.
            Apply(gpm, next);

            string state = next ? "FROZEN" : "RUNNING";
            // Read after Apply, so a freeze reports the time it stopped at.
            string where = InRound(gpm) ? $" at {FormatMMSS(RealSecondsRemaining(gpm))} remaining" : " (takes effect when the round starts)";
            Plugin.Log.LogInfo($"[Timer] {state}{where}");
        }

        /// <summary>
        /// The freeze bind as a control path, e.g. "&lt;Keyboard&gt;/g", optionally preceded by a held
        /// modifier joined with '+'. Empty when no key is bound.
        /// </summary>
        internal static string FreezeBindingPath
        {
            get
            {
                if (_freezeKey == null)
                {
                    return "";
                }
                string main = KeyToControlName(_freezeKey.Value);
                if (string.IsNullOrEmpty(main))
                {
                    return "";
                }
                string mod = _freezeModifier != null ? KeyToControlName(_freezeModifier.Value) : "";
                if (!string.IsNullOrEmpty(mod))
                {
                    // E.g. "<Keyboard>/leftCtrl+<Keyboard>/g": modifier first, key last, the order
                    // ParseBindingPath expects.
                    return "<Keyboard>/" + mod + "+<Keyboard>/" + main;
                }
                return "<Keyboard>/" + main;
            }
            set
            {
                if (_freezeKey == null)
                {
                    return;
                }
                try
                {
                    // An empty or unrecognised path yields None for both, which unbinds the freeze
                    // rather than throwing.
                    ParseBindingPath(value, out Key key, out Key modifier);
                    _freezeKey.Value = key;
                    if (_freezeModifier != null)
                    {
                        _freezeModifier.Value = modifier;
                    }
                    Plugin.Log.LogInfo($"[Timer] freeze key rebound to {modifier}+{key} (from \"{value}\").");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[Timer] could not understand rebind \"{value}\": {ex.Message}");
                }
            }
        }

        // The keyboard control name for a key — "g", "leftCtrl". Names come from the live keyboard so
        // they match what the rebind UI captures; the enum ToString fallback keeps this working before
        // a keyboard device exists.
        private static string KeyToControlName(Key k)
        {
            if (k == Key.None)
            {
                return "";
            }
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    KeyControl ctl = kb[k];
                    if (ctl != null && !string.IsNullOrEmpty(ctl.name))
                    {
                        return ctl.name;
                    }
                }
            }
            catch
            {
                // fall through
            }
            // E.g. LeftCtrl becomes "leftctrl"; ControlNameToKey matches ignoring case, so it
            // still maps back.
            return k.ToString().ToLowerInvariant();
        }

        // Parse "<Keyboard>/leftCtrl+<Keyboard>/g" -> (G key, LeftCtrl modifier). Takes the last path
        // segment of each half as the control name.
        private static void ParseBindingPath(string path, out Key key, out Key modifier)
        {
            key = Key.None;
            modifier = Key.None;
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string[] parts = path.Split('+');
            // The key is the last '+' part and the modifier the first; any parts between them are
            // ignored.
            key = ControlNameToKey(LastSegment(parts[parts.Length - 1]));
            if (parts.Length > 1)
            {
                modifier = ControlNameToKey(LastSegment(parts[0]));
            }
        }

        private static string LastSegment(string s)
        {
            if (s == null)
            {
                return "";
            }
            int slash = s.LastIndexOf('/');
            // E.g. "<Keyboard>/g" gives "g"; a string with no slash is used whole.
            return (slash >= 0 ? s.Substring(slash + 1) : s).Trim();
        }

        // Map a control name back to a Key by scanning Keyboard.current. Falls back to enum parse.
        private static Key ControlNameToKey(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return Key.None;
            }
            try
            {
                Keyboard kb = Keyboard.current;
                if (kb != null)
                {
                    // Matches against the live device's control names first, scanning every Key
                    // value.
                    foreach (Key k in Enum.GetValues(typeof(Key)))
                    {
                        if (k == Key.None)
                        {
                            continue;
                        }
                        KeyControl ctl;
                        try { ctl = kb[k]; } catch { continue; }
                        if (ctl != null && string.Equals(ctl.name, name, StringComparison.OrdinalIgnoreCase))
                        {
                            return k;
                        }
                    }
                }
            }
            catch
            {
                // fall through to enum parse
            }
            try
            {
                // Ignoring case, a control name that equals the enum name still resolves, e.g. "g"
                // to Key.G.
                return (Key)Enum.Parse(typeof(Key), name, true);
            }
            catch
            {
                return Key.None;
            }
        }

        private static void Apply(GameProgressionManager gpm, bool frozen)
        {
            try
            {
                // Freezing applies even outside a round; unfreezing does not.
                if (frozen)
                {
                    // Freezing only ever clears TimeActive.
                    gpm.TimeActive = false;
                }
                else if (InRound(gpm) && !InTransition(gpm))
                {
                    // Unfreezing must NOT reopen the clock mid-transition.
                    gpm.TimeActive = true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Timer] apply failed: {ex.Message}");
            }
        }

        // Called after GameProgressionManager.OnGameStarted: logs the round's duration settings, then
        // re-applies the freeze if it is on.
        internal static void OnRoundStart(GameProgressionManager gpm)
        {
            if (gpm == null)
            {
                return;
            }

            try
            {
                Plugin.Log.LogInfo(
                    $"[Timer] round start — maxHours={gpm.maxHours} " +
                    $"gameTimeMinutes={gpm.gameRoundDurationGameTimeMinutes} " +
                    $"realTimeMinutes={gpm.gameRoundDurationRealTimeMinutes} " +
                    $"MaxSeconds={gpm.MaxSeconds} mlp={gpm.GameTimeToRealTimeMlp} " +
                    $"=> full round should read {FormatMMSS(gpm.MaxSeconds * gpm.GameTimeToRealTimeMlp)}");
            }
            catch (Exception ex)
            {
                // Never let a diagnostic break the round start itself.
                Plugin.Log.LogWarning($"[Timer] duration diagnostic failed: {ex.Message}");
            }

            // Nothing to re-apply while the freeze is off.
            if (_frozen == null || !_frozen.Value)
            {
                return;
            }
            if (!NetGate.IsHostOrSolo())
            {
                // Only the host drives the clock.
                return;
            }
            try
            {
                // This postfix runs after OnGameStarted's own body, so this write comes last at
                // round start.
                gpm.TimeActive = false;
                Plugin.Log.LogInfo("[Timer] new round started frozen (Timer/Frozen is on).");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Timer] round-start reapply failed: {ex.Message}");
            }
        }

        // Keeps the timer frozen: if something re-enabled TimeActive during a round, clear it again.
        internal static void Tick()
        {
            if (_frozen == null || !_frozen.Value)
            {
                return;
            }
            if (!NetGate.IsHostOrSolo())
            {
                return;
            }
            try
            {
                GameProgressionManager gpm = Progression;
                // Acts only when TimeActive is true, so the log fires once per re-enable, not
                // every frame.
                if (gpm == null || !InRound(gpm) || !gpm.TimeActive)
                {
                    return;
                }
                gpm.TimeActive = false;
                Plugin.Log.LogInfo("[Timer] re-froze timer (something re-enabled TimeActive).");
            }
            catch
            {
                // best-effort
            }
        }
    }

    [HarmonyPatch(typeof(GameProgressionManager), "OnGameStarted")]
    internal static class GameProgressionManagerOnGameStartedPatch
    {
        private static void Postfix(GameProgressionManager __instance)
        {
            try
            {
                // The catch keeps a fault here from escaping into the game's OnGameStarted call.
                RoundTimer.OnRoundStart(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Timer] postfix: {ex.Message}");
            }
        }
    }
}

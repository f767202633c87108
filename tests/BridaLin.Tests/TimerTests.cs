/*
 * Exercises the host's freeze key for the round timer and the HUD countdown. Tests tap keys
 * through World.Tap, advance frames, and read back Progression.TimeActive, the config file on
 * disk, the log and the readout label. A freeze is stored as "Frozen = true" in the config file
 * and is applied again when a round starts and on later ticks, while a client pressing the key
 * only gets a log line. Static settings changed here, the binding path and the timer scale, are
 * put back in finally blocks so other tests see the defaults.
 */
using System.IO;
using BridaLin.Features;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BridaLin.Tests
{
    /// <summary>
    /// Runs serially with the network tests, since both share the loaded plug-in.
    /// </summary>
    [Collection("Game")]
    public class TimerTests
    {
        private static readonly Color Blue = new Color(0.35f, 0.68f, 1f);

        /// <summary>
        /// Reads the file itself, proving the freeze was saved and not only held in memory.
        /// </summary>
        private static bool FrozenInFile()
        {
            return File.ReadAllText(World.ConfigPath).Contains("Frozen = true");
        }

        [Fact]
        public void Freeze_GTogglesTheHostsClock_StoresItAndReappliesItEachRoundAndTick()
        {
            Level level = World.Round();
            int mark = World.Mark();
            World.Tap(Key.G);
            Assert.False(level.Progression.TimeActive);
            Assert.True(FrozenInFile());
            // The log reports the remaining time in the same mm:ss form the readout uses.
            Assert.True(World.Logged("[Timer] FROZEN at 19:59 remaining", mark));

            level = World.Round();
            Assert.False(level.Progression.TimeActive);
            Assert.True(World.Logged("[Timer] new round started frozen", mark));
            // Something else restarting the clock is undone within 0.6 s by the periodic
            // re-freeze.
            level.Progression.TimeActive = true;
            World.Frames(0.6f);
            Assert.False(level.Progression.TimeActive);
            Assert.True(World.Logged("[Timer] re-froze timer", mark));

            // A second tap unfreezes, restarts the clock and removes the stored flag.
            World.Tap(Key.G);
            Assert.True(level.Progression.TimeActive);
            Assert.False(FrozenInFile());
            Assert.True(World.Logged("[Timer] RUNNING at", mark));
        }

        [Fact]
        public void Freeze_NeedsTheHeldModifier_AndOnAClientOnlyLogs()
        {
            Level level = World.Round();
            // With a modifier in the binding, G alone must no longer toggle the clock.
            RoundTimer.FreezeBindingPath = "<Keyboard>/leftCtrl+<Keyboard>/g";
            try
            {
                World.Tap(Key.G);
                Assert.True(level.Progression.TimeActive);
                World.Tap(Key.LeftCtrl, Key.G);
                Assert.False(level.Progression.TimeActive);
                World.Tap(Key.LeftCtrl, Key.G);
                Assert.True(level.Progression.TimeActive);
            }
            finally
            {
                // Put back so later tests tap plain G.
                RoundTimer.FreezeBindingPath = "<Keyboard>/g";
            }

            // On a client the key changes neither the clock nor the file.
            level = World.Round(Net.Client);
            int mark = World.Mark();
            World.Tap(Key.G);
            Assert.True(level.Progression.TimeActive);
            Assert.False(FrozenInFile());
            Assert.True(World.Logged("[Timer] freeze ignored — only the host controls the round timer.", mark));
        }

        [Fact]
        public void Freeze_UnfreezingWhileTheVortexRunsOutwardLeavesTheClockStopped()
        {
            Level level = World.Round();
            World.Tap(Key.G);
            // With the vortex active and VortexDirection 1, unfreezing clears the saved flag yet
            // leaves TimeActive false.
            level.House.IsVortexActive = true;
            level.House.VortexDirection = 1;
            World.Tap(Key.G);
            Assert.False(FrozenInFile());
            Assert.False(level.Progression.TimeActive);
        }

        [Fact]
        public void Readout_ShowsRealTimeLeftWithTheClockIcon_AndHidesBetweenLevels()
        {
            Level level = World.Round();
            Transform readout = World.Find("RoundTimer");
            TextMeshProUGUI text = World.LabelText(readout);
            Assert.True(readout.gameObject.activeSelf);
            Assert.Equal("19:59", text.text);
            Assert.Equal("icon_clock", World.Find("RoundTimerIcon").GetComponent<UnityEngine.UI.Image>().sprite.name);
            var rect = (RectTransform)readout;
            // Anchored to the top-right corner, sized 210 by 52 at scale 1.
            Assert.Equal(new Vector2(1f, 1f), rect.anchorMin);
            Assert.Equal(new Vector2(210f, 52f), rect.sizeDelta);

            level.House.IsVortexActive = true;
            // VortexDirection -1 hides the readout until the vortex stops.
            level.House.VortexDirection = -1;
            World.Frames(0.1f);
            Assert.False(readout.gameObject.activeSelf);
            level.House.IsVortexActive = false;
            World.Frames(0.1f);
            Assert.True(readout.gameObject.activeSelf);

            // The readout and its icon hide while a level loads, reappear on game start, and hide
            // again at game end.
            level.Progression.StartLoadingLevel();
            World.Frames(0.1f);
            Assert.False(readout.gameObject.activeSelf);
            Assert.False(World.Find("RoundTimerIcon").gameObject.activeSelf);
            level.Progression.OnGameStarted();
            World.Frames(0.1f);
            Assert.True(readout.gameObject.activeSelf);
            level.Progression.EndGame(ServerManager.GameEndedReason.QuotaReached);
            World.Frames(0.1f);
            Assert.False(readout.gameObject.activeSelf);
        }

        [Fact]
        public void Readout_RoundsUpBlinksBlueWhileFrozenAndFollowsTimerScale()
        {
            // settle 0 lets the duration be set before any frame runs.
            Level level = World.Round(settle: 0f);
            // 59.2 real seconds left, with the clock stopped by the game.
            level.Progression.gameRoundDurationRealTimeMinutes = 59.2f / 60f;
            level.Progression.TimeActive = false;
            World.Frames(1.2f);
            Transform readout = World.Find("RoundTimer");
            TextMeshProUGUI text = World.LabelText(readout);
            // With the clock stopped, 59.2 s stays put and is rounded up to 60 s, shown as 01:00.
            Assert.Equal("01:00", text.text);
            while ((Mathf.FloorToInt(Time.unscaledTime) & 1) == 0) World.Frames(0.1f);
            // The loop stops once the whole part of unscaledTime is odd, for example 3.05 s; on
            // odd seconds a frozen readout is blue.
            World.Frames(0.02f);
            Assert.Equal(Blue, text.color);
            while ((Mathf.FloorToInt(Time.unscaledTime) & 1) == 1) World.Frames(0.1f);
            World.Frames(0.02f);
            // On even seconds it returns to white.
            Assert.Equal(Color.white, text.color);

            // Scale 9 triples the box, 210 by 52 becoming 630 by 156, with a font size of 108.
            TimerHud.ScaleEntry.Value = 9f;
            try
            {
                World.Frames(0.1f);
                Assert.Equal(new Vector2(630f, 156f), ((RectTransform)readout).sizeDelta);
                Assert.Equal(108f, text.fontSize);
            }
            finally
            {
                // Reset so other tests see the readout at its normal size.
                TimerHud.ScaleEntry.Value = 1f;
            }
        }
    }
}

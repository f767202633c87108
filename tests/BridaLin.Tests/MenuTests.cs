/*
 * Tests the in-game settings menu that F1 toggles. Row finds a row by the text of its Label. Value
 * reads the row's value button text, and Click calls that button's onClick directly, so no pointer
 * or raycast is involved. Each test closes the menu and restores any setting it changed in a
 * finally block, so later tests start with the menu shut and defaults in place.
 */
using System.Linq;
using BepInEx.Configuration;
using BridaLin.Features;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace BridaLin.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        private static Transform Row(string label)
        {
            // Searches inactive children too. First throws if no row has that label.
            return World.Find("BridaLinMenu").GetComponentsInChildren<TextMeshProUGUI>(true)
                .First(t => t.name == "Label" && t.text == label).transform.parent;
        }

        private static TextMeshProUGUI Value(Transform row)
        {
            return World.Child(row, "Value").GetComponentInChildren<TextMeshProUGUI>(true);
        }

        private static void Click(Transform row)
        {
            World.Child(row, "Value").GetComponent<Button>().onClick.Invoke();
        }

        [Fact]
        public void Menu_F1OpensItOverTheHudWithTheCursorFree_RowsEditTheSettings_F1ClosesIt()
        {
            Level level = World.Round();
            World.Tap(Key.F1);
            Transform menu = World.Find("BridaLinMenu");
            try
            {
                Assert.True(menu.gameObject.activeSelf);
                Assert.True(World.Logged("[Menu] panel built with 17 setting(s). Press F1 in game to open it."));
                // The count of children named "Row" must match the count in the build log.
                Assert.Equal(17, Enumerable.Range(0, menu.childCount).Count(i => menu.GetChild(i).name == "Row"));
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
                // While the menu is open, the player camera is off, the cursor is free and
                // visible, and the HUD has a GraphicRaycaster so the panel can take clicks.
                Assert.False(level.Controller.camera.active);
                Assert.NotNull(World.Hud.GetComponent<GraphicRaycaster>());

                Transform tasks = Row("Task messages");
                Click(tasks);
                Assert.False(TaskNotifications.EnabledEntry.Value);
                Assert.Equal("OFF", Value(tasks).text);
                Click(tasks);
                Assert.True(TaskNotifications.EnabledEntry.Value);

                Transform bob = Row("Bob");
                Assert.Equal("3D", Value(bob).text);
                // Two clicks move from "3D" to "Stick figure" and two more come back to Model, so
                // the options wrap around.
                Click(bob);
                Click(bob);
                Assert.Equal("Stick figure", Value(bob).text);
                Assert.Equal(BobIndicator.Style.Stick, BobIndicator.StyleEntry.Value);
                Click(bob);
                Click(bob);
                Assert.Equal(BobIndicator.Style.Model, BobIndicator.StyleEntry.Value);

                Transform height = Row("Message height");
                // Setting the slider writes the config entry at once and updates the "Val" label.
                // The offset is then put back to its default of 120.
                height.GetComponentInChildren<Slider>().value = 250f;
                Assert.Equal(250f, Hud.Toasts.BottomOffsetEntry.Value);
                Assert.Equal("250", World.Child(height, "Val").GetComponent<TextMeshProUGUI>().text);
                Hud.Toasts.BottomOffsetEntry.Value = 120f;

                Transform freeze = Row("Freeze timer key");
                // A click puts the row into key-listening mode. The next key tapped is stored, and
                // the menu stays open.
                Click(freeze);
                Assert.Equal("press a key…", Value(freeze).text);
                World.Tap(Key.H);
                Assert.Equal(Key.H, RoundTimer.FreezeKeyEntry.Value);
                Assert.Equal("H", Value(freeze).text);
                Assert.True(menu.gameObject.activeSelf);
            }
            finally
            {
                RoundTimer.FreezeKeyEntry.Value = Key.G;
                World.Tap(Key.F1);
            }
            Assert.False(menu.gameObject.activeSelf);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.True(level.Controller.camera.active);
        }

        [Fact]
        public void Menu_SlidersShowTheClampedValue_AndARebindCanBeCancelled()
        {
            World.Round();
            // The entry holds 600 while the slider and its label show 500, so the clamp applies to
            // what is shown and the stored value is left alone.
            DartRange.RangeEntry.Value = 600f;
            World.Tap(Key.F1);
            try
            {
                Transform darts = Row("Dart range");
                Assert.Equal("500", World.Child(darts, "Val").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(500f, darts.GetComponentInChildren<Slider>().value);
                Assert.Equal(600f, DartRange.RangeEntry.Value);

                Transform freeze = Row("Freeze timer key");
                Click(freeze);
                // Escape cancels the rebind and leaves G both in the entry and on the button.
                World.Tap(Key.Escape);
                Assert.Equal(Key.G, RoundTimer.FreezeKeyEntry.Value);
                Assert.Equal("G", Value(freeze).text);
            }
            finally
            {
                DartRange.RangeEntry.Value = 80f;
                World.Tap(Key.F1);
            }
        }

        [Fact]
        public void Bindings_RestoreOnceTheScreenIsOpen_ThenSwitchOff()
        {
            Level level = World.Round();
            // The flag waits until the bindings screen is open. Then it resets the three changed
            // bindings, jump among them back to "j", and switches itself off so it runs once.
            ConfigEntry<bool> restore = Plugin.Instance.Config.Bind("Bindings", "RestoreGameDefaultsOnce", false, "");
            level.Settings.SetBinding("input.jump", "<Keyboard>/k");
            int mark = World.Mark();
            restore.Value = true;
            World.Frames(0.6f);
            Assert.True(World.Logged("[Bindings] ready to restore defaults — open the bindings screen and it will run.", mark));
            Assert.Equal("<Keyboard>/k", level.Settings.GetBinding("input.jump"));

            level.OpenBindingsScreen();
            World.Frames(0.6f);
            Assert.Equal("<Keyboard>/j", level.Settings.GetBinding("input.jump"));
            Assert.False(restore.Value);
            Assert.True(World.Logged("[Bindings] reset 3 key binding(s) to their defaults: input.jump, input.crouch, input.interact", mark));
            level.CloseBindingsScreen();
        }
    }
}

/*
 * Checks the dead-players list and the rows for tied players that the plug-in puts on the game's
 * dead-text panel. Each test starts a round, adds remote players, changes whether they are dead or
 * tied and where their bodies lie, advances a few frames, and then reads the visible rows through
 * Rows and Row. Colours are compared by exact equality. The colour toggle is restored in a finally
 * block because config entries are shared across the "Game" collection.
 */
using System.Collections.Generic;
using System.Linq;
using BridaLin.Features;
using TMPro;
using UnityEngine;
using Xunit;

namespace BridaLin.Tests
{
    [Collection("Game")]
    public class DeadListTests
    {
        private static readonly Color Red = new Color(1f, 0.32f, 0.29f);
        private static readonly Color GameGrey = new Color(0.85f, 0.85f, 0.85f);

        /// <summary>
        /// Takes the text on the first child of each active row under the game's list parent.
        /// Inactive rows are skipped, so hidden leftovers do not count.
        /// </summary>
        private static List<TextMeshProUGUI> Rows(Level level)
        {
            Transform list = level.Controller.deadPlayerTextParent;
            return Enumerable.Range(0, list.childCount).Select(i => list.GetChild(i))
                .Where(r => r.gameObject.activeSelf).Select(r => r.GetChild(0).GetComponent<TextMeshProUGUI>()).ToList();
        }

        private static TextMeshProUGUI Row(Level level, string text)
        {
            // Matches exact text, which is how a tied row, whose text ends in an empty bold tag,
            // is told apart from a dead row with the same name. Returns null when no row matches.
            return Rows(level).FirstOrDefault(t => t.text == text);
        }

        // Puts a player's body centre where the given point is.
        private static void Place(PlayerNetworking p, Vector3 body)
        {
            // The body centre sits 0.9 above the transform. For example, (200, 5, 0) puts the
            // transform at (200, 4.1, 0).
            p.transform.position = body - new Vector3(0f, 0.9f, 0f);
        }

        [Fact]
        public void DeadList_ShownToTheLiving_WhiteIfRevivableRedIfNot_ColoursBackWhenOff()
        {
            Level level = World.Round(Net.Host);
            PlayerNetworking alice = level.AddPlayer("Alice", 5, 1ul);
            PlayerNetworking dave = level.AddPlayer("Dave", 6, 2ul);
            PlayerNetworking erin = level.AddPlayer("Erin", 7, 3ul);
            // Alice dies plainly and is expected white, meaning revivable. Dave, whose vital part
            // is dead, and Erin, moved far away, are both expected red.
            alice.Die();
            dave.Die();
            dave.Dismemberment.IsVitalPartDead = true;
            erin.Die();
            Place(erin, new Vector3(200f, 5f, 0f));
            World.Frames(0.1f);
            Assert.True(level.Controller.deadTextPanel.activeSelf);
            Assert.Equal(Color.white, Row(level, "Alice").color);
            Assert.Equal(Red, Row(level, "Dave").color);
            Assert.Equal(Red, Row(level, "Erin").color);
            // Moving Alice's body down to y = -1 also turns her red, so the body's position alone
            // can make a player count as not revivable.
            Place(alice, new Vector3(0f, -1f, 0f));
            World.Frames(0.05f);
            Assert.Equal(Red, Row(level, "Alice").color);

            // With revivable colouring off, every row goes back to the game's own grey within a
            // frame.
            DeadList.ColorByRevivableEntry.Value = false;
            try
            {
                World.Frames(0.05f);
                Assert.All(Rows(level), r => Assert.Equal(GameGrey, r.color));
            }
            finally
            {
                DeadList.ColorByRevivableEntry.Value = true;
            }

            alice.Revive();
            dave.Revive();
            erin.Revive();
            World.Frames(0.05f);
            // Once all three are revived, the panel is hidden again.
            Assert.False(level.Controller.deadTextPanel.activeSelf);
        }

        [Fact]
        public void DeadList_LeavesTheGamesPanelToADeadLocalPlayer()
        {
            Level level = World.Round();
            // In a solo round, the local player's own death shows the game's panel and reviving
            // hides it again.
            level.LocalPlayer.Die();
            World.Frames(0.05f);
            Assert.True(level.Controller.deadTextPanel.activeSelf);
            level.LocalPlayer.Revive();
            World.Frames(0.05f);
            Assert.False(level.Controller.deadTextPanel.activeSelf);
        }

        [Fact]
        public void Tied_RowsColouredByAppliance_FadeOnDeath_ClearedBetweenLevels()
        {
            Level level = World.Round(Net.Host);
            PlayerNetworking alice = level.AddPlayer("Alice", 5, 1ul);
            // A tied player who is alive still gets a row, coloured by the appliance the body is
            // in. The sauna and the open yard share the same grey.
            alice.Tied = true;
            var expected = new (string where, Vector3 at, Color colour)[]
            {
                ("Microwave", new Vector3(30f, 1f, 0f), new Color(1f, 0.9f, 0.15f)),
                ("Oven", new Vector3(34f, 1f, 0f), new Color(1f, 0.52f, 0.08f)),
                ("Fridge", new Vector3(38f, 1f, 0f), new Color(0.16f, 0.3f, 0.92f)),
                ("FishTank", new Vector3(46f, 1.9f, 0f), new Color(0.45f, 0.85f, 1f)),
                ("Sauna", new Vector3(42f, 1f, 0f), new Color(0.62f, 0.62f, 0.62f)),
                ("Yard", new Vector3(0f, 1f, 10f), new Color(0.62f, 0.62f, 0.62f)),
            };
            foreach (var (where, at, colour) in expected)
            {
                Place(alice, at);
                World.Frames(0.05f);
                TextMeshProUGUI row = Row(level, "Alice<b></b>");
                // Passing the place name as the message makes a missing row report which position
                // failed.
                Assert.True(row != null, where);
                Assert.Equal(colour, row.color);
                Assert.Equal("BridaLin_TiedRow", row.transform.parent.name);
            }
            Assert.True(level.Controller.deadTextPanel.activeSelf);

            // Dying while tied in the oven swaps the tied row for a dead row that starts near the
            // oven's orange. Within 1.6 s it fades to plain white.
            Place(alice, new Vector3(34f, 1f, 0f));
            World.Frames(0.05f);
            alice.Die();
            World.Frames(0.05f);
            Assert.Null(Row(level, "Alice<b></b>"));
            Color fading = Row(level, "Alice").color;
            Assert.True(fading.g < 0.9f && fading.b < 0.9f, "still close to the oven's orange: " + fading);
            World.Frames(1.6f);
            Assert.Equal(Color.white, Row(level, "Alice").color);

            PlayerNetworking bea = level.AddPlayer("Bea", 6, 2ul);
            bea.Tied = true;
            World.Frames(0.05f);
            Assert.NotNull(Row(level, "Bea<b></b>"));
            // Starting to load the next level clears Bea's tied row, so no tied rows carry over
            // between levels.
            level.Progression.StartLoadingLevel();
            World.Frames(0.05f);
            Assert.Null(Row(level, "Bea<b></b>"));
        }
    }
}

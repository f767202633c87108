/*
 * Checks the Bob features by driving the game straight from the World test harness. Each test
 * starts a round with World.Round and changes state by hand: it queues stealables, sets what Bob
 * carries and flips config entries. It then moves game time on with World.Frames and asserts on
 * HUD objects, the log, and the messages the host sends or a client receives. The config entries
 * are static and shared by every test in the "Game" collection, so a test that changes a style,
 * range or unstick setting puts the default back in a finally block. Queue feeds Bob's list,
 * Frames samples the figure's animation, and Booth and Shown inspect the hidden booth that films a
 * copy of his rig.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BridaLin.Features;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace BridaLin.Tests
{
    [Collection("Game")]
    public class BobTests
    {
        /// <summary>
        /// The tint the figure should have while Bob has nothing to do. It is compared by exact
        /// equality with RawImage.color, so every component must match the plug-in's value.
        /// </summary>
        private static readonly Color Waiting = new Color(0.92f, 0.2f, 0.18f);
        /// <summary>
        /// The tint expected while Bob works through his queue or carries something.
        /// </summary>
        private static readonly Color Busy = new Color(0.22f, 0.88f, 0.28f);

        /// <summary>
        /// Appends the named level items to Bob's transport list in the order given. A name missing
        /// from Items throws at the lookup.
        /// </summary>
        private static void Queue(Level level, params string[] items)
        {
            level.Bob.stealablesToTransport.AddRange(items.Select(n => level.Items[n]));
        }

        /// <summary>
        /// Steps game time in 0.05 s slices for the given span and returns the distinct textures
        /// shown, so an animation appears as a set with several entries. For one second that is
        /// about 20 samples; float accumulation can add one more.
        /// </summary>
        private static HashSet<Texture> Frames(RawImage image, float seconds)
        {
            var seen = new HashSet<Texture>();
            for (float t = 0f; t < seconds; t += 0.05f)
            {
                World.Frames(0.05f);
                seen.Add(image.texture);
            }
            return seen;
        }

        private static GameObject Booth()
        {
            // Searches every loaded GameObject, inactive ones included. Single throws if the booth
            // is missing or was built twice, so each call also checks that exactly one exists.
            return Resources.FindObjectsOfTypeAll<GameObject>().Single(g => g.name == "BridaLin_BobBooth");
        }

        private static bool Shown(string group)
        {
            // Passing false skips inactive objects, so a group counts as shown only when it and
            // all its parents are active.
            return Booth().GetComponentsInChildren<Transform>(false).Any(t => t.name == group);
        }

        [Fact]
        public void Stick_RedStanding_GreenWalkingInFrames_ArmsUpCarrying_WithTheQueueUnderIt()
        {
            // Selects the stick figure before the round starts so the HUD is built in that style.
            // The finally block restores Model, which the other tests expect.
            BobIndicator.StyleEntry.Value = BobIndicator.Style.Stick;
            try
            {
                Level level = World.Round();
                RawImage figure = World.Find("BobIndicator").GetComponent<RawImage>();
                Assert.True(figure.gameObject.activeSelf);
                Assert.Equal(Waiting, figure.color);
                Texture standing = figure.texture;
                Assert.Equal("Queue: 0", World.LabelText(World.Find("BobQueue")).text);

                // Three items go in, yet the label is asserted at 2. The HUD count therefore runs
                // one below the length of this list once Bob has set off.
                Queue(level, "GardenGnome", "Fork", "ToiletPaper");
                World.Frames(0.5f);
                Assert.Equal(Busy, figure.color);
                Assert.Equal("Queue: 2", World.LabelText(World.Find("BobQueue")).text);
                HashSet<Texture> walking = Frames(figure, 1f);
                // At least three distinct textures in one second, none of them the standing one,
                // shows a frame-by-frame walk rather than one swapped image.
                Assert.True(walking.Count >= 3);
                Assert.DoesNotContain(standing, walking);

                level.Bob.CarriedStealable = level.Items["Lamp"];
                // The 0.2 s wait lets the figure switch to its arms-up frames before sampling, so
                // no walking frame ends up in the carrying set and the empty intersection holds.
                World.Frames(0.2f);
                HashSet<Texture> carrying = Frames(figure, 0.5f);
                Assert.Empty(carrying.Intersect(walking));
                Assert.Equal(Busy, figure.color);
            }
            finally
            {
                BobIndicator.StyleEntry.Value = BobIndicator.Style.Model;
            }
        }

        [Fact]
        public void Model_FilmsACopyOfHisRig_InEachStyleViewAndItemLook_AndFallsBackToTheStickOnFailure()
        {
            Level level = World.Round();
            Transform model = World.Find("BobModel");
            Assert.True(model.gameObject.activeSelf);
            // The model panel shows a RenderTexture named after the booth camera, so what the
            // player sees is the filmed copy.
            RenderTexture film = (RenderTexture)World.Child(model, "View").GetComponent<RawImage>().texture;
            Assert.Equal("BridaLin_BobCam", film.name);
            // Exactly one Animator exists under the booth, inactive ones included: the copy named
            // BobCopy, not Bob's own.
            Animator copy = Booth().GetComponentsInChildren<Animator>(true).Single();
            Assert.Equal("BobCopy", copy.name);
            Assert.Equal("Queue: 0", World.LabelText(World.Find("BobQueue")).text);

            Queue(level, "GardenGnome");
            World.Frames(0.3f);
            Assert.Equal(1f, copy.GetFloat("NormalizedSpeed"));
            // Captures the front camera position first so the test can prove that the Side view
            // moves the camera within one frame. Front is restored afterwards so the later steps
            // start from the default.
            Vector3 front = World.Child(Booth().transform, "BobCam").position;
            BobModelView.ViewEntry.Value = BobModelView.View.Side;
            World.Frames(0.05f);
            Assert.NotEqual(front, World.Child(Booth().transform, "BobCam").position);
            BobModelView.ViewEntry.Value = BobModelView.View.Front;

            level.Bob.CarriedStealable = level.Items["Lamp"];
            World.Frames(0.3f);
            Assert.True(copy.GetBool("HandsUp"));
            // With the default Outline look, the carried item shows as the hull and depth groups
            // while the real mesh stays hidden. Item and Off then swap those groups or hide them
            // all, and Outline is set back at the end.
            Assert.True(Shown("CarriedHull") && Shown("CarriedDepth") && !Shown("CarriedReal"));
            BobModelView.ItemLookEntry.Value = BobModelView.ItemLook.Item;
            World.Frames(0.05f);
            Assert.True(Shown("CarriedReal") && !Shown("CarriedHull"));
            BobModelView.ItemLookEntry.Value = BobModelView.ItemLook.Off;
            World.Frames(0.05f);
            Assert.False(Shown("CarriedReal") || Shown("CarriedHull"));
            BobModelView.ItemLookEntry.Value = BobModelView.ItemLook.Outline;

            // The Flat style keeps the model panel but turns on its border and gives every
            // renderer on the copy, hidden ones included, a plain coloured shader.
            BobIndicator.StyleEntry.Value = BobIndicator.Style.Flat;
            World.Frames(0.05f);
            Assert.True(World.Child(model, "Border0").gameObject.activeSelf);
            Assert.All(copy.GetComponentsInChildren<Renderer>(true), r => Assert.Equal("Hidden/Internal-Colored", r.sharedMaterials[0].shader.name));
            BobIndicator.StyleEntry.Value = BobIndicator.Style.Model;

            // A Bob whose animator sits on his root cannot be copied: the stick figure stands in.
            level = World.Round(settle: 0f);
            // A fresh round with no settle time and an Animator added on Bob's root makes the copy
            // fail. The 1.2 s covers the plug-in logging, hiding the model panel and showing the
            // stick figure for the rest of the session.
            level.Bob.animator = level.Bob.gameObject.AddComponent<Animator>();
            World.Frames(1.2f);
            Assert.True(World.Logged("[Bob] 3D model view disabled for this session"));
            Assert.False(model.gameObject.activeSelf);
            Assert.True(World.Find("BobIndicator").gameObject.activeSelf);
        }

        [Fact]
        public void Target_TheHostBroadcastsHisTargetAndQueue_AClientFollows()
        {
            Level level = World.Round(Net.Host);
            Queue(level, "GardenGnome", "Fork", "ToiletPaper");
            World.Frames(1f);
            ulong gnome = level.Items["GardenGnome"].NetworkObjectId;
            // The host sends the first queued item's network id as "bobtgt|" and the same
            // one-fewer count the HUD shows as "bobq|".
            Assert.Contains("bobtgt|" + gnome, World.Sent());
            Assert.Contains("bobq|2", World.Sent());

            level = World.Round(Net.Client);
            // These come from client 0, the host. The label stays at 3 and the target stays the
            // fork, so "bobq|-1" and "bobtgt|x" are dropped without overwriting the last good
            // values.
            World.Deliver(0, "bobq|3");
            World.Deliver(0, "bobq|-1");
            World.Deliver(0, "bobtgt|" + level.Items["Fork"].NetworkObjectId);
            World.Deliver(0, "bobtgt|x");
            World.Frames(0.1f);
            Assert.Equal("Queue: 3", World.LabelText(World.Find("BobQueue")).text);
            Assert.Same(level.Items["Fork"], BobTarget.Current(level.Bob));
        }

        [Fact]
        public void PickupFix_QueuesWhatTheGamesCheckMisses_AndExplainsWhatItRefuses()
        {
            Level level = World.Round(Net.Host);
            // The toilet paper lies outside with nothing above it, so it is queued and lightning
            // is called on it. The fork gets a thin box collider 3 units above it, so the
            // plug-in's downward ray hits the roof first and the fork is refused, with the hit
            // object's path and layer in the log.
            level.Rooms.StealablesOutside.Add(level.Items["ToiletPaper"]);
            GameObject roof = new GameObject("Roof");
            roof.transform.SetParent(level.Root.transform, false);
            roof.transform.position = level.Items["Fork"].transform.position + Vector3.up * 3f;
            roof.AddComponent<BoxCollider>().size = new Vector3(2f, 0.2f, 2f);
            level.Rooms.StealablesOutside.Add(level.Items["Fork"]);
            // Logged only searches lines written after this mark, so messages from earlier rounds
            // cannot satisfy the asserts below.
            int mark = World.Mark();
            World.Frames(1.2f);
            Assert.Contains(level.Items["ToiletPaper"], level.Lightning.lightningInvokedOn);
            Assert.True(World.Logged("[Bob] pickup fix: queued 'ToiletPaper' for Bob", mark));
            Assert.DoesNotContain(level.Items["Fork"], level.Lightning.lightningInvokedOn);
            Assert.True(World.Logged("[Bob] can't send Bob for 'Fork' at (4.0, 0.2, 12.0): something is over it: a ray from above hits 'Level/Roof' (layer Default) first.", mark));
        }

        [Fact]
        public void PickupFix_PutsAnItemHeFailedToReachBackOnHisList()
        {
            Level level = World.Round(Net.Host);
            // The short give-up time makes Bob abandon the blocked gnome quickly. The 65 s wait
            // covers fetching the fork first, then failing on the gnome, which logs try 1 of 4 and
            // a retry in 20 s.
            level.Bob.giveUpSeconds = 1f;
            StealableObject gnome = level.Items["GardenGnome"];
            gnome.pathBlocked = true;
            // He fetches the fork first, so the gnome the lightning marks waits on his list meanwhile.
            Queue(level, "Fork");
            level.Rooms.StealablesOutside.Add(gnome);
            int mark = World.Mark();
            World.Frames(65f);
            Assert.True(World.Logged("[Bob] couldn't get to 'GardenGnome' at (-6.0, 0.2, 8.0) (try 1 of 4) - will send him back in 20s.", mark));
            // With the path clear, the retry 20 s later is logged as retry 1 of 3 and succeeds.
            // After 15 s more the gnome has been delivered, which deactivates it, and the
            // deposit's first resource reads 4.
            gnome.pathBlocked = false;
            World.Frames(20f);
            Assert.True(World.Logged("[Bob] sent Bob back for 'GardenGnome' (retry 1 of 3).", mark));
            World.Frames(15f);
            Assert.False(gnome.gameObject.activeSelf);
            Assert.Equal(4, level.Deposit.ResourceInventory.FindResourceAmountsInInventory()[0]);
        }

        [Fact]
        public void Unstick_AStuckItemBobGrabsComesLooseAndIsDelivered_OnlyWhenOn()
        {
            // The 3.6 s settle lets the deposit start reporting so the delivery toast can appear.
            // The fork is loose straight after the carried item is set, before any frame has run.
            Level level = World.Round(Net.Host, settle: 3.6f);
            StealableObject fork = level.Items["Fork"];
            level.Bob.CarriedStealable = fork;
            Assert.False(fork.stuck);
            Assert.True(World.Logged("[Bob] grabbed 'Fork' - told it so (unsticks forks and plungers)."));
            World.Frames(1.5f);
            Assert.NotNull(World.Toast("Received 2 Planks (wood) from Fork"));

            // Bind with an existing section and key returns the plug-in's own entry, so the
            // default and description given here change nothing. With unsticking off, the plunger
            // stays stuck and after 1.5 s Bob no longer holds it.
            ConfigEntry<bool> unstick = Plugin.Instance.Config.Bind("Bob", "UnstickOnGrab", true, "");
            unstick.Value = false;
            try
            {
                StealableObject plunger = level.AddItem("Plunger", new Vector3(0f, 0.2f, -15f), StealableObject.SpecificItemType.Plunger, 1, 1, Vector3.zero, true);
                plunger.stuck = true;
                level.Bob.CarriedStealable = plunger;
                World.Frames(1.5f);
                Assert.True(plunger.stuck);
                Assert.Null(level.Bob.CarriedStealable);
            }
            finally
            {
                unstick.Value = true;
            }
        }

        [Fact]
        public void Darts_TheBlowgunsRangeIsSetBeforeEachUse_Clamped()
        {
            Level level = World.Round();
            // Each Use sets the blowgun's range from the setting. The default is 80, and a setting
            // of 1000 is clamped to 500.
            level.Blowgun.Use();
            Assert.Equal(80f, level.Blowgun.maxProjectileTravelDistance);
            DartRange.RangeEntry.Value = 1000f;
            try
            {
                level.Blowgun.Use();
                Assert.Equal(500f, level.Blowgun.maxProjectileTravelDistance);
            }
            finally
            {
                DartRange.RangeEntry.Value = 80f;
            }
        }
    }
}

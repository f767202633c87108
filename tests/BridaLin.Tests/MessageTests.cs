/*
 * Tests the HUD toast messages for task progress and resources. QuietRound gives each test a round
 * with no messages left over. World.Toasts returns the visible toasts from oldest to newest, and
 * World.Sent and World.Deliver check the host-to-client notices. Font size, offset, count and the
 * resource switch are shared config, so each test that changes one puts it back in a finally
 * block.
 */
using System.Linq;
using BridaLin.Hud;
using TMPro;
using UnityEngine;
using Xunit;

namespace BridaLin.Tests
{
    [Collection("Game")]
    public class MessageTests
    {
        private static readonly Color Gain = new Color(0.55f, 0.9f, 0.55f);
        private static readonly Color Lost = new Color(1f, 0.55f, 0.30f);

        /// <summary>A round whose deposit has settled, with the earlier messages gone.</summary>
        private static Level QuietRound(Net net = Net.Solo)
        {
            // The plug-in watches the new deposit from its next tick, then lets it settle 3 s.
            Level level = World.Round(net, settle: 3.6f);
            // Waits in 0.5 s steps, up to 10 s, for earlier toasts to expire. The loop stops as
            // soon as none remain.
            for (int i = 0; i < 20 && World.Toasts().Count > 0; i++) World.Frames(0.5f);
            return level;
        }

        [Fact]
        public void Toasts_StackUpwardNewestAtTheBottom_AndGoAfterTheirHold()
        {
            Level level = QuietRound();
            level.Tasks.Progress(0);
            World.Frames(1f);
            level.Tasks.Progress(0);
            World.Frames(0.1f);
            var toasts = World.Toasts();
            Assert.Equal(new[] { "Steal garden gnomes   1/3", "Steal garden gnomes   2/3" }, toasts.Select(t => t.text));
            // The newest toast sits at the bottom at the default 120 offset, anchored bottom
            // centre, in white at size 24.
            Assert.Equal(120f, ((RectTransform)toasts[1].transform.parent).anchoredPosition.y);
            Assert.Equal(new Vector2(0.5f, 0f), ((RectTransform)toasts[1].transform.parent).anchorMin);
            Assert.Equal(24f, toasts[1].fontSize);
            Assert.Equal(Color.white, toasts[1].color);
            // The first toast is gone after about 4.3 s and the second is still there at about 3.3
            // s old. It is gone a second later, so a toast stays up for somewhere between 3.3 and
            // 4.3 s.
            World.Frames(3.2f);
            Assert.Equal(new[] { "Steal garden gnomes   2/3" }, World.Toasts().Select(t => t.text));
            World.Frames(1f);
            Assert.Empty(World.Toasts());
        }

        [Fact]
        public void Toasts_ApplyChangedSizeHeightAndCountToTheNextMessage()
        {
            Level level = QuietRound();
            var count = Plugin.Instance.Config.Bind("Hud", "MessageCount", 5, "");
            // A font size of 200 is expected to show as 90 and an offset of 300 as given. With a
            // count of 2, only the two newest of the three messages remain.
            Toasts.FontSizeEntry.Value = 200f;
            Toasts.BottomOffsetEntry.Value = 300f;
            count.Value = 2;
            try
            {
                level.Tasks.Progress(0);
                World.Frames(0.1f);
                TextMeshProUGUI toast = World.Toast("1/3");
                Assert.Equal(90f, toast.fontSize);
                Assert.Equal(300f, ((RectTransform)toast.transform.parent).anchoredPosition.y);
                level.Tasks.Progress(0);
                level.Tasks.Progress(1);
                World.Frames(0.1f);
                Assert.Equal(new[] { "Take the toilet paper   1/1", "Tasks complete   1/2" }, World.Toasts().Select(t => t.text));
            }
            finally
            {
                Toasts.FontSizeEntry.Value = 24f;
                Toasts.BottomOffsetEntry.Value = 120f;
                count.Value = 5;
            }
        }

        [Fact]
        public void Tasks_AnnounceProgressCompletionsAndAllCompleteOnce()
        {
            // The paper task is done before the plug-in listens: that is not news.
            Level level = World.Round(settle: 0f);
            // The paper task finishes before the plug-in starts listening. Its "Tasks complete
            // 1/2" is never logged, while progress made later is announced, and the all-complete
            // banner comes once.
            level.Tasks.Progress(1);
            World.Frames(4.1f);
            int mark = World.Mark();
            level.Tasks.Progress(1);
            level.Tasks.Progress(0, 2);
            level.Tasks.Progress(0);
            World.Frames(0.1f);
            Assert.Equal(new[] { "Take the toilet paper   1/1", "Steal garden gnomes   2/3", "Steal garden gnomes   3/3", "Tasks complete   2/2", "ALL TASKS COMPLETE" },
                World.Toasts().Select(t => t.text));
            TextMeshProUGUI all = World.Toast("ALL TASKS");
            // The final banner is larger and gold. It outlasts the others by 6 s and is gone 2.1 s
            // later.
            Assert.Equal(34f, all.fontSize);
            Assert.Equal(new Color(1.0f, 0.84f, 0.2f), all.color);
            Assert.False(World.Logged("Tasks complete   1/2", mark));
            World.Frames(6f);
            Assert.Equal(new[] { "ALL TASKS COMPLETE" }, World.Toasts().Select(t => t.text));
            World.Frames(2.1f);
            Assert.Empty(World.Toasts());
        }

        [Fact]
        public void Resources_HostShowsAndBroadcastsWhatWasKeptAndWhatWasDiscarded()
        {
            Level level = QuietRound(Net.Host);
            // The gnome adds 4 Scrap, reaching 4/10. The gold bar's 8 goes in as 6 kept and 2
            // discarded at the cap of 10, and its clone name is shown as spaced words.
            level.Deposit.Receive(level.Items["GardenGnome"]);
            StealableObject big = level.AddItem("GoldBar_Heavy(Clone)", Vector3.zero, StealableObject.SpecificItemType.None, 0, 8, Vector3.zero, false);
            level.Deposit.Receive(big);
            World.Frames(0.1f);
            Assert.Equal(new[]
            {
                "Received 4 Scrap (metal) from Garden Gnome   —   now 4/10",
                "Received 6 Scrap (metal) from Gold Bar Heavy   —   now 10/10",
                "Discarded 2 Scrap (metal) from Gold Bar Heavy   —   full at 10/10",
            }, World.Toasts().Select(t => t.text));
            Assert.Equal(Gain, World.Toast("Received 4").color);
            Assert.Equal(Lost, World.Toast("Discarded").color);
            // The broadcast fields carry the same amount, total and display name as the toast
            // text.
            Assert.Contains("recv|0|4|4|Garden Gnome", World.Sent());
            Assert.Contains("disc|0|2|10|Gold Bar Heavy", World.Sent());
        }

        [Fact]
        public void Resources_NothingWhileTheRoundSettles_AndAClientShowsOnlyTheHostsWellFormedNotices()
        {
            Level level = World.Round(Net.Host, settle: 0.6f);
            // A 0.6 s settle falls inside the settling window, so a delivery then neither shows a
            // toast nor sends a notice.
            level.Deposit.Receive(level.Items["GardenGnome"]);
            World.Frames(0.1f);
            Assert.Null(World.Toast("Garden Gnome"));
            Assert.DoesNotContain(World.Sent(), p => p.StartsWith("recv|"));

            World.Round(Net.Client);
            World.Deliver(0, "recv|2|3|5|Toilet Paper");
            World.Deliver(0, "disc|9|3|5|x");
            World.Deliver(0, "recv|2|three|5|x");
            World.Deliver(World.ClientId, "recv|2|3|5|from a client");
            World.Frames(0.1f);
            // Only toasts starting with "Received" are compared. Of the three recv notices, only
            // the host's well-formed one shows: a non-numeric amount or a sender other than client
            // 0 gives nothing.
            Assert.Equal(new[] { "Received 3 Cloth (fabric) from Toilet Paper   —   now 5/10" }, World.Toasts().Select(t => t.text).Where(t => t.StartsWith("Received")));

            // Switched off, the host's notices show nothing either.
            Features.ResourceMessages.EnabledEntry.Value = false;
            try
            {
                World.Deliver(0, "disc|1|2|10|Fork");
                World.Frames(0.1f);
                Assert.Null(World.Toast("Discarded"));
            }
            finally { Features.ResourceMessages.EnabledEntry.Value = true; }
        }
    }
}

/*
 * Checks the announcement channel from both sides of a session: each test starts a fresh round as
 * host or client through World, delivers payloads as if from a given sender, steps frames, and
 * inspects what was sent, logged or shown as toasts. Leaves and kicks share a short grace window,
 * so frame durations in these tests are chosen to land before or after it. Version messages are
 * told once per client session and answered by the host only when versions differ.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BridaLin.Tests
{
    /// <summary>
    /// Joins the non-parallel collection, because every test drives the one process-wide plug-in
    /// and HUD that World loads.
    /// </summary>
    [Collection("Game")]
    public class NetworkTests
    {
        private const ulong AliceSteam = 76561190000000005ul;
        /// <summary>
        /// Toast colours are compared exactly, so a leave and a kick must stay distinguishable by
        /// colour.
        /// </summary>
        private static readonly Color LeftColor = new Color(1f, 0.72f, 0.3f);
        private static readonly Color KickedColor = new Color(1f, 0.45f, 0.35f);

        [Fact]
        public void Gate_RegistersOnceASessionListens_BroadcastsOnTheHost_AndAClientHearsOnlyTheServer()
        {
            World.Round(Net.Host);
            Assert.True(NetGate.Broadcast("hello"));
            Assert.Equal("hello", World.Sent().Last());
            // A null target means the broadcast goes to every client rather than one.
            Assert.Null(World.Messages.Sent.Last().TargetClientId);

            World.Round(Net.Client);
            string heard = null;
            System.Action<string> listen = p => heard = p;
            NetGate.Announced += listen;
            try
            {
                // ClientId + 1 is another client, not the server, so its payload must not reach
                // listeners.
                World.Deliver(World.ClientId + 1, "from another client");
                Assert.Null(heard);
                World.Deliver(NetworkManager.ServerClientId, "from the host");
                Assert.Equal("from the host", heard);
                Assert.False(NetGate.Broadcast("clients do not broadcast"));
                Assert.True(NetGate.SendToServer("to the host"));
                // Client id 0 is the server, the only target a client addresses.
                Assert.Equal(0ul, World.Messages.Sent.Last().TargetClientId);
            }
            finally
            {
                // Announced is static, so leaving this handler attached would keep it firing in
                // later tests.
                NetGate.Announced -= listen;
            }
        }

        [Fact]
        public void Players_ALeaverIsAnnouncedAfterTheGrace_AndAKickAtOnceAndToEveryone()
        {
            Level level = World.Round(Net.Host);
            PlayerStateEvents.PlayerLeft(level.AddPlayer("Alice", World.ClientId, AliceSteam));
            // 0.3 s is still inside the grace, so nothing is shown yet.
            World.Frames(0.3f);
            Assert.Null(World.Toast("Alice"));
            World.Frames(0.3f);
            // By 0.6 s in total the grace has run out and the plain leave toast appears.
            Assert.Equal(LeftColor, World.Toast("Alice left the game").color);

            level.AddPlayer("Mallory", 6, 76561190000000006ul);
            Bootstrap.KickPlayer(76561190000000006ul);
            World.Frames(0.05f);
            Assert.Equal(KickedColor, World.Toast("Mallory was kicked").color);
            // The kick payload is kick|steam id|client id, here 6 for Mallory, so clients can tie
            // it to the right player.
            Assert.Contains("kick|76561190000000006|6", World.Sent());
        }

        [Fact]
        public void Players_OnAClientAKickNoticeCountsOnlyWithinTheGrace()
        {
            Level level = World.Round(Net.Client);
            PlayerStateEvents.PlayerLeft(level.AddPlayer("Alice", 7, AliceSteam));
            World.Frames(0.2f);
            // Arrives 0.2 s after Alice left, inside the grace, so the departure is relabelled as
            // a kick.
            World.Deliver(0, "kick|" + AliceSteam + "|7");
            World.Frames(0.05f);
            Assert.NotNull(World.Toast("Alice was kicked"));

            PlayerStateEvents.PlayerLeft(level.AddPlayer("Carol", 8, 76561190000000008ul));
            World.Frames(0.6f);
            // Carol's grace ended during the 0.6 s wait and her leave was already announced, so
            // this late notice changes nothing.
            World.Deliver(0, "kick|76561190000000008|8");
            World.Frames(0.05f);
            Assert.NotNull(World.Toast("Carol left the game"));
            Assert.Null(World.Toast("Carol was kicked"));
        }

        [Fact]
        public void Version_AClientTellsOncePerSession_TheHostShowsAndRelaysADifference()
        {
            World.Round(Net.Client);
            World.Frames(1f);
            // One second in, the client has sent exactly one version message.
            Assert.Equal(new[] { "ver|0.1.30" }, World.Sent().Where(p => p.StartsWith("ver|")));
            World.Deliver(0, "verdiff|0.1.29|0.1.30|Alice");
            // Without the trailing name field this must not produce a second toast with the named
            // wording.
            World.Deliver(0, "verdiff|0.1.29|0.1.30");
            World.Frames(0.05f);
            Assert.Single(World.Toasts(), t => t.text == "Alice runs BridaLin v0.1.29   —   the host runs v0.1.30");

            Level level = World.Round(Net.Host);
            level.AddPlayer("Alice", World.ClientId, AliceSteam);
            int mark = World.Mark();
            World.Deliver(World.ClientId, "ver|0.1.30");
            Assert.True(World.Logged("[Version] Alice runs v0.1.30, the same as the host.", mark));
            World.Deliver(World.ClientId, "ver|0.1.29");
            // Client 9 was never added as a player, so the host falls back to "Player 9".
            World.Deliver(9, "ver|0.1.28");
            World.Frames(0.05f);
            // The same-version report from the earlier delivery is only logged; each difference is
            // relayed as verdiff|client version|host version|name.
            Assert.Equal(new[] { "verdiff|0.1.29|0.1.30|Alice", "verdiff|0.1.28|0.1.30|Player 9" }, World.Sent().Where(p => p.StartsWith("verdiff|")));
            Assert.NotNull(World.Toast("Player 9 runs BridaLin v0.1.28"));

            // Binding the same section and key returns the plug-in's own entry, so changing it
            // takes effect at once.
            var check = Plugin.Instance.Config.Bind("Net", "VersionCheck", true, "");
            check.Value = false;
            try
            {
                World.Deliver(World.ClientId, "ver|0.1.27");
                Assert.DoesNotContain(World.Sent(), p => p.StartsWith("verdiff|0.1.27"));
                World.Round(Net.Client);
                Assert.DoesNotContain(World.Sent(), p => p.StartsWith("ver|"));
            }
            finally
            {
                // Restored in finally because the configuration outlives this test.
                check.Value = true;
            }
        }
    }
}

/*
 * Checks plug-in start-up. xUnit builds a new instance for each test, so the constructor's
 * World.Load runs before every test. The tests then read the written config file, the start-up and
 * probe log lines, and the driver object.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BridaLin.Features;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BridaLin.Tests
{
    [Collection("Game")]
    public class LoadTests
    {
        public LoadTests()
        {
            World.Load();
        }

        [Fact]
        public void Load_BindsEverySettingWithItsDescription_PatchesAndStartsTheDriver()
        {
            string[] lines = File.ReadAllLines(World.ConfigPath);
            // Counts the key = value lines the config writer puts out, one per bound setting.
            Assert.Equal(36, lines.Count(l => Regex.IsMatch(l, @"^\w+ = ")));
            int key = System.Array.IndexOf(lines, "FreezeKey = G");
            // A setting's description is expected on the line directly above its key.
            Assert.StartsWith("## Key the HOST presses", lines[key - 1]);
            Assert.Contains("[Net]", lines);
            Assert.True(World.Logged("Harmony: 8 patch class(es) applied."));
            Assert.True(World.Logged("BridaLin v0.1.30 loaded."));
            // Exactly one driver exists, and its HideAndDontSave flags keep it out of the
            // hierarchy and alive across scene loads.
            BridaLinDriver driver = Resources.FindObjectsOfTypeAll<BridaLinDriver>().Single();
            Assert.Equal(HideFlags.HideAndDontSave, driver.gameObject.hideFlags);
        }

        [Fact]
        public void Load_UsesTheFilesValues_AndFallsBackOnOneItCannotRead()
        {
            Assert.Equal(80f, DartRange.RangeEntry.Value);
            string[] lines = File.ReadAllLines(World.ConfigPath);
            Assert.Contains("Range = 80", lines);
            Assert.Contains("MessageCount = 5", lines);
        }

        [Fact]
        public void Probe_LogsTheEnvironmentThePlayerSpawnAndTheSessionOnF9()
        {
            Assert.True(World.Logged("[Probe] Unity 2022.3 (stand-in) | game version 'stand-in'"));
            Assert.True(World.Logged("[Probe] Harmony patch fired: PlayerController.Start on 'Host' — patching works. IsHostOrSolo=True"));
            World.Round(Net.Host);
            int mark = World.Mark();
            // Tapping F9 in a host round writes the session dump. The connected-client count of 2
            // includes the host.
            World.Tap(Key.F9);
            Assert.True(World.Logged("---- BridaLin session dump ----", mark));
            Assert.True(World.Logged("IsListening=True IsServer=True IsHost=True IsClient=True LocalClientId=0", mark));
            Assert.True(World.Logged("ConnectedClients: 2 (incl. host)", mark));
        }
    }
}

/*
 * Checks game start: the config written with its keys and sections, migration of old key defaults
 * with value clamping, the prefab registered and the spawned bike having every component and part.
 * It also checks that a missing asset bundle is logged and leaves nothing registered.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ValheimBikeMod.Tests
{
    public class StartTests : BikeTest
    {
        [Fact]
        public void Start_LoadsConfigRegistersPrefabAndSpawnsACompleteBike()
        {
            string cfg = ConfigText;
            // The fresh config must hold 47 "key = " lines and 7 section headers.
            Assert.Equal(47, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Equal(7, Regex.Matches(cfg, @"^\[", RegexOptions.Multiline).Count);
            // Adding "\n" makes each check match a whole value, so for example "BaseSpeed = 120"
            // would not pass for "BaseSpeed = 12".
            foreach (string line in new[] { "BaseSpeed = 12", "TurnRate = 130", "DismountKey = E", "RadioNextKey = N", "FallOffBike = false", "ControlLayoutVersion = 2" })
                Assert.Contains(line + "\n", cfg);

            Assert.NotNull(ZNetScene.instance.GetPrefab("Bicycle"));
            Assert.NotNull(Get<ZNetView>());
            Assert.NotNull(Get<BikeController>());
            Assert.NotNull(Get<Rigidbody>());
            Assert.NotNull(Get<BikeVisualController>());
            Assert.NotNull(Get<BikeRiderAnimation>());
            Assert.NotNull(Get<BikeAudio>());
            Assert.NotNull(Get<BikingRadio>());
            Assert.Equal("SeatPoint", W.Mount.seatPoint.name);
            Assert.Equal("Dismount_Point", W.Mount.dismountPoint.name);
            var v = Get<BikeVisualController>();
            // Unity objects convert to false when missing or destroyed, so this requires every
            // visual part to be present.
            Assert.True(v.frontWheel && v.rearWheel && v.handleBars && v.crank && v.HasCrank);
            Assert.DoesNotContain("missing", Log.ToString());
            Assert.DoesNotContain("could not find", Log.ToString());
        }

        [Fact]
        public void ConfigMigration_MovesOldDefaultsKeepsRemapsAndClamps()
        {
            // A layout version 1 config holding old default keys, a low turn rate and an
            // out-of-range speed.
            Restart("[Controls - keyboard]\nDismountKey = Space\nRadioNextKey = E\nRadioOffKey = R\nBunnyHopKey = G\n" +
                    "[Handling]\nTurnRate = 85\n[Speed]\nBaseSpeed = 500\n[Internal]\nControlLayoutVersion = 1\n");
            string cfg = ConfigText;
            // Old defaults are moved to the new keys, TurnRate becomes 130, BaseSpeed 500 is
            // clamped to 60, and the custom BunnyHopKey G is kept.
            foreach (string line in new[] { "DismountKey = E", "RadioNextKey = N", "RadioOffKey = B", "TurnRate = 130", "ControlLayoutVersion = 2", "BunnyHopKey = G", "BaseSpeed = 60" })
                Assert.Contains(line + "\n", cfg);
            Assert.Contains("moved old default keys", Log.ToString());

            // A remap that isn't an old default stays as the player set it.
            Restart("[Controls - keyboard]\nDismountKey = G\nRadioNextKey = B\n[Internal]\nControlLayoutVersion = 1\n");
            Assert.Contains("DismountKey = G\n", ConfigText);
            Assert.Contains("RadioNextKey = B\n", ConfigText);
        }

        [Fact]
        public void MissingBundle_LogsErrorAndRegistersNothing()
        {
            string bundle = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ValheimBikePlugin).Assembly.Location), ValheimBikePlugin.BundleFile);
            // Moves the bundle aside and puts it back in the finally block, so later tests still
            // find it.
            System.IO.File.Move(bundle, bundle + ".away");
            try
            {
                Host.Reset();
                // Creates a fresh ZNetScene before loading the plug-in, so the empty prefab list
                // shows that nothing was registered.
                var main = new GameObject("_GameMain");
                main.AddComponent<ZNetScene>();
                BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(ValheimBikePlugin).Assembly.Location);
                Host.Step();
                Assert.Contains("Asset bundle not found", Log.ToString());
                Assert.Empty(ZNetScene.instance.m_prefabs);
            }
            finally { System.IO.File.Move(bundle + ".away", bundle); }
        }
    }
}

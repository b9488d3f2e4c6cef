/*
 * Drives the bike through simulated worlds and checks how it behaves. Each test sets the terrain
 * through ZoneSystem's ground-height function and places box colliders as obstacles, creatures or
 * breakables. It then mounts, holds keys while stepping the host frame by frame, and asserts on
 * position, pitch, speed, the controller's events and its targets. Restart with a config snippet
 * and Respawn let one test compare several settings or terrains in turn.
 */
using UnityEngine;
using Xunit;

namespace ValheimBikeMod.Tests
{
    public class WorldTests : BikeTest
    {
        float Speed => W.Controller.SignedSpeed;
        Vector3 Pos => W.Bike.transform.position;
        /// <summary>
        /// DeltaAngle folds eulerAngles.x from 0..360 into -180..180, and the sign is flipped
        /// because positive x rotation tips the nose down. For example, eulerAngles.x of 350 gives
        /// DeltaAngle -10 and a pitch of 10.
        /// </summary>
        float Pitch => -Mathf.DeltaAngle(0f, W.Bike.transform.eulerAngles.x);   // nose up is positive

        /// <summary>
        /// A y below zero means no height was given, so the box is centred at half its height and
        /// its bottom sits on y = 0. For example, a size.y of 2 puts the centre at 1.
        /// </summary>
        static GameObject Box(float z, Vector3 size, string layer = "Default", float y = -1f)
        {
            var go = new GameObject("box") { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = new Vector3(0f, y < 0f ? size.y * 0.5f : y, z);
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>
        /// A 4 m wide, 4 m tall, 0.4 m deep slab standing across the riding line, so its near face
        /// is 0.2 m before z.
        /// </summary>
        static GameObject Wall(float z) => Box(z, new Vector3(4f, 4f, 0.4f));

        /// <summary>
        /// Replaces the height function that GetGroundHeight reads, so the new terrain applies from
        /// the next step on.
        /// </summary>
        void Ground(System.Func<Vector3, float> height) => ZoneSystem.instance.m_groundHeight = height;

        [Fact]
        public void Terrain_HoldsGroundPitchesToSlopeSlowsOnSteepClimbAndFallsOffEdges()
        {
            // 0.176 is the rise per metre of a 10 degree slope, matching the 7 to 13 degree pitch
            // asserted after the climb.
            Ground(p => p.z < 20f ? 0.3f * Mathf.Sin(p.z * 0.5f) : (p.z - 20f) * 0.176f);  // bumps, then a 10 degree slope
            Mount();
            UnityEngine.Input.Hold(KeyCode.W);
            for (int i = 0; i < 200; i++)
            {
                Host.Step();
                // Checked every frame, so a single frame of floating or sinking more than half a
                // metre fails the test.
                Assert.InRange(Pos.y - ZoneSystem.instance.GetGroundHeight(Pos), -0.5f, 0.5f);   // smoothed, never off the ground
                Assert.False(W.Controller.InAir);
            }
            Assert.InRange(Pitch, 7f, 13f);

            // A rise of 0.577 per metre is 30 degrees, which pins pitch near 30 and cuts speed to
            // 3 to 7.
            Ground(p => p.z > 5f ? (p.z - 5f) * 0.577f : 0f);                                       // 30 degrees: steeper than climbLimit
            Respawn();
            Mount();
            Host.Step(150);
            Assert.InRange(Pitch, 28f, 32.1f);
            Assert.InRange(Speed, 3f, 7f);

            // The drop of 5 m at z = 12 must leave the bike airborne after 80 steps and grounded
            // at -5 after 60 more, with the Landed value in range.
            Ground(p => p.z > 12f ? -5f : 0f);                                                      // a cliff
            float landed = 0f;
            Respawn();
            W.Controller.Landed += v => landed = v;
            Mount();
            Host.Step(80);
            Assert.True(W.Controller.InAir);
            Host.Step(60);
            Assert.False(W.Controller.InAir);
            Assert.Equal(-5f, Pos.y, 2);
            Assert.InRange(landed, 5f, 30f);
        }

        [Fact]
        public void DeepWater_BrakesToAStop()
        {
            // Past z = 10 the ground falls 0.3 m per metre, so the bike stops where the ground
            // lies 0.8 to 2 m below the water at -3.
            Ground(p => p.z > 10f ? (10f - p.z) * 0.3f : 0f);            // a shore into water at -3
            Mount();
            Hold(400, KeyCode.W);
            Assert.Equal(0f, Speed);
            Assert.InRange(ZoneSystem.instance.GetGroundHeight(Pos), -5f, -3.8f);   // deeper than deepWaterDepth below the water
        }

        [Fact]
        public void WheelieAndStoppie_LeanWhilePedallingOrBrakingUnlessOff()
        {
            Mount();
            Hold(60, KeyCode.W);
            // Keypad2 while pedalling raises the front to 28 degrees; Keypad8 while braking gives
            // a negative angle, the stoppie.
            Hold(40, KeyCode.W, KeyCode.Keypad2);
            Assert.Equal(28f, W.Controller.WheelieAngle, 1);
            Hold(40, KeyCode.W);
            Hold(20, KeyCode.S, KeyCode.Keypad8);
            Assert.InRange(W.Controller.WheelieAngle, -16f, -10f);

            // With Wheelies off, the same inputs leave the angle at zero in both directions.
            Restart("[Riding]\nWheelies = false\n");
            Mount();
            Hold(60, KeyCode.W);
            Hold(40, KeyCode.W, KeyCode.Keypad2);
            Assert.Equal(0f, W.Controller.WheelieAngle);
            Hold(20, KeyCode.S, KeyCode.Keypad8);
            Assert.Equal(0f, W.Controller.WheelieAngle);
        }

        [Fact]
        public void BunnyHop_TapHopsLowHoldHopsHighThenLands()
        {
            float hop = 0f, landed = 0f;
            W.Controller.Hopped += v => hop = v;
            W.Controller.Landed += v => landed = v;
            Mount();
            Hold(1, KeyCode.Space);
            Host.Step(2);
            // Hopped reports launch speed, so the height is v squared over 40. A tap gives 0.45 m
            // (v about 4.24) and a long hold gives 1.8 m (v about 8.49).
            Assert.Equal(0.45f, hop * hop / 40f, 3);                       // h = v^2 / 2g, g = 20
            float top = 0f;
            for (int i = 0; i < 40; i++) { Host.Step(); top = Mathf.Max(top, Pos.y); }
            // The measured peak may fall a little short of the 0.45 m predicted by the launch
            // speed.
            Assert.InRange(top, 0.35f, 0.46f);
            Assert.True(landed > 0f);

            Hold(70, KeyCode.Space);
            Host.Step(2);
            Assert.Equal(1.8f, hop * hop / 40f, 3);
            hop = 0f;
            Host.Step(10);
            // Ten steps after a high hop the bike is still airborne, so this hop input must leave
            // hop at zero.
            Hold(1, KeyCode.JoystickButton2);                               // in mid-air: no launch
            Host.Step(3);
            Assert.Equal(0f, hop);
        }

        [Fact]
        public void Hop_RefusedWithinThreeTenthsOfASecondOrWhilePending()
        {
            Mount();
            // Hop returns whether the request was accepted; a second call before the first
            // resolves is refused.
            Assert.True(W.Controller.Hop(0.02f));
            Assert.False(W.Controller.Hop(0.02f));                          // one already pending
            Host.Step(9);
            Assert.False(W.Controller.InAir);
            // Nine steps on the bike is grounded, but a new hop is still refused; after ten more
            // it is accepted.
            Assert.False(W.Controller.Hop(0.02f));
            Host.Step(10);
            Assert.True(W.Controller.Hop(0.02f));
        }

        [Fact]
        public void Obstacles_WallStopsDeadWithJoltSmallThinAndPlantsAreRiddenThrough()
        {
            Box(10f, new Vector3(4f, 0.5f, 0.5f));                             // lower than SmallObstacleHeight
            Box(15f, new Vector3(0.2f, 2f, 0.2f));                             // thinner than SmallObstacleWidth
            Box(20f, new Vector3(1f, 1.5f, 1f)).AddComponent<Pickable>();
            // Centred at -0.5 with 1 m height, its top is at y = 0 and it covers z 10 to 50 under
            // every obstacle.
            Box(30f, new Vector3(6f, 1f, 40f), "terrain", -0.5f);              // the ground under the bike
            Wall(45f);
            Mount();
            UnityEngine.Input.Hold(KeyCode.W);
            float jolt = 0f;
            // Pitch is only sampled past z = 40, so the bumps from the low box do not count as the
            // wall jolt.
            for (int i = 0; i < 300; i++) { Host.Step(); if (Pos.z > 40f) jolt = Mathf.Max(jolt, Pitch); }
            // The wall face is at 44.8, so the bike stops just short of it.
            Assert.InRange(Pos.z, 44f, 44.8f);
            Assert.Equal(0f, Speed);
            Assert.InRange(jolt, 5f, 7.01f);
        }

        [Fact]
        public void CrashKnockOff_FastHitThrowsRiderOffWhenFallOffBikeIsOn()
        {
            Wall(40f);
            Mount();
            // Without FallOffBike the rider stays attached even at full speed into the wall.
            Hold(200, KeyCode.W, KeyCode.LeftShift);                          // 20 m/s into the wall, FallOffBike off
            Assert.Equal(0f, Speed);
            Assert.True(W.Player.IsAttached());

            Restart("[Riding]\nFallOffBike = true\n");
            Wall(40f);
            Mount();
            Hold(150, KeyCode.W);                                             // 12 m/s: below CrashKnockOffSpeed
            Assert.True(W.Player.IsAttached());

            Restart("[Riding]\nFallOffBike = true\n");
            Wall(40f);
            Mount();
            Hold(200, KeyCode.W, KeyCode.LeftShift);
            Assert.False(W.Player.IsAttached());
            Assert.True(W.Player.IsStaggering());
            Assert.Equal("Wipeout!", W.Player.LastMessage);
            Vector3 v = W.Player.GetComponent<Rigidbody>().velocity;
            // The rider is thrown forward and upward.
            Assert.True(v.z > 8f && v.y > 3f);
        }

        [Fact]
        public void DestructionMode_SmashesBreakablesOnceASecondAndRollsOn()
        {
            // One breakable of each type every 5 m, from z = 10 to z = 35.
            var types = new[] { typeof(Destructible), typeof(WearNTear), typeof(MineRock), typeof(MineRock5), typeof(TreeBase), typeof(TreeLog) };
            var things = new GameObject[types.Length];
            for (int i = 0; i < types.Length; i++)
            {
                things[i] = Box(10f + 5f * i, new Vector3(1f, 2f, 1f));
                things[i].AddComponent(types[i]);
            }
            var tough = (WearNTear)Box(45f, new Vector3(1f, 2f, 1f)).AddComponent(typeof(WearNTear));
            tough.m_health = 1e6f;
            Mount();
            Hold(330, KeyCode.W);
            foreach (GameObject t in things) Assert.False(t);
            // The tough piece survives four hits of 9999 each, and the bike still rolls past it.
            Assert.Equal(1e6f - 4 * 9999f, tough.m_health);
            Assert.True(Pos.z > 50f);

            // Either config stops the bike at the rock, whose face is at 19.5, with the rock
            // intact.
            foreach (string blocked in new[] { "[Riding]\nDestructionMode = false\n", "[Speed]\nBaseSpeed = 2\n" })
            {
                Restart(blocked);
                GameObject rock = Box(20f, new Vector3(1f, 4f, 1f));
                rock.AddComponent<MineRock>();
                Mount();
                Hold(600, KeyCode.W);
                Assert.True(rock);
                Assert.InRange(Pos.z, 18.5f, 19.5f);
            }
        }

        /// <summary>
        /// Non-player creatures are 1.6 m character-layer boxes centred at 0.8 so they stand on the
        /// ground; gravity is off so their only velocity comes from the bike.
        /// </summary>
        GameObject Monster(float z, bool player = false)
        {
            GameObject m = player ? Example.World.MakePlayer().gameObject : Box(z, new Vector3(0.6f, 1.6f, 0.6f), "character");
            m.transform.position = new Vector3(0f, player ? 0f : 0.8f, z);
            if (!player) { m.AddComponent<Rigidbody>().useGravity = false; m.AddComponent<Character>(); }   // stands on the ground
            return m;
        }

        /// <summary>
        /// Seeding Random with 7 makes the launch repeatable, so velocities from separate runs can
        /// be compared.
        /// </summary>
        Vector3 BowlAt(float z, out Character hit)
        {
            GameObject m = Monster(z);
            hit = m.GetComponent<Character>();
            Random.InitState(7);
            Mount();
            Hold(150, KeyCode.W);
            return m.GetComponent<Rigidbody>().velocity;
        }

        [Fact]
        public void BowlingEnemies_LaunchesMonstersScaledByPowerOnceAndNeverPlayers()
        {
            Player other = Monster(12f, true).GetComponent<Player>();
            GameObject pet = Monster(16f);
            pet.GetComponent<Character>().m_tamed = true;
            Vector3 v1 = BowlAt(20f, out Character monster);
            // The damage is 25 times 12 over 9, about 33.3, leaving about 66.67 health.
            Assert.Equal(100f - 25f * 12f / 9f, monster.m_health, 2);
            Assert.True(monster.IsStaggering());
            Assert.True(v1.z > 10f && v1.y > 0f);
            Assert.Equal(100f, other.m_health);
            Assert.False(other.IsStaggering());
            Assert.Equal(100f, pet.GetComponent<Character>().m_health);
            // The tamed creature is neither damaged nor moved.
            Assert.Equal(Vector3.zero, pet.GetComponent<Rigidbody>().velocity);

            Restart("[Riding]\nEnemyLaunchPower = 2\n");
            Vector3 v2 = BowlAt(20f, out monster);
            // Doubling EnemyLaunchPower doubles the forward launch speed.
            Assert.Equal(v1.z * 2f, v2.z, 2);

            // Either setting must leave the monster unhit: no forward speed and full health.
            foreach (string off in new[] { "SendEnemiesFlying = false", "EnemyLaunchMinSpeed = 15" })
            {
                Restart("[Riding]\n" + off + "\n");
                Assert.Equal(0f, BowlAt(20f, out monster).z);
                Assert.Equal(100f, monster.m_health);
            }
        }

        [Fact]
        public void DynamicFallback_ForcesDriveAlongHeadingAndSteeringTurns()
        {
            // Changing the prefab before spawning makes the new bike use a non-kinematic body,
            // which the next assert confirms.
            ZNetScene.instance.GetPrefab("Bicycle").GetComponent<BikeController>().stableKinematicMotion = false;
            W.Spawn(new Vector3(0f, 0f, 2f));
            Mount();
            Assert.False(W.Bike.GetComponent<Rigidbody>().isKinematic);
            Hold(60, KeyCode.W);
            Assert.InRange(Speed, 8f, 12f);
            Assert.True(Pos.z > 5f);
            Hold(30, KeyCode.W, KeyCode.D);
            // Holding D with W turns the heading right, to a yaw between 10 and 90 degrees.
            Assert.InRange(W.Bike.transform.eulerAngles.y, 10f, 90f);
        }
    }
}

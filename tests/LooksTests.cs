/*
 * Checks what the player sees of the bike and its rider: wheel roll, pedal cadence and crank,
 * pedal settling, handlebar steering, body lean and rocking, the animation clip mixer, the rider's
 * pose, and the two-bone reach solver. Each test mounts the world's player through the BikeTest
 * helpers and drives frames with Hold or Host.Step. It then reads state back through the shortcuts
 * declared at the top of the class. Those shortcuts look up the visual controller and the rider's
 * Animator again on every use, so they stay valid after a respawn or remount.
 */
using UnityEngine;
using UnityEngine.Animations;
using Xunit;

namespace ValheimBikeMod.Tests
{
    public class LooksTests : BikeTest
    {
        BikeVisualController V => Get<BikeVisualController>();
        Transform Bone(HumanBodyBones b) => Rig.GetBoneTransform(b);
        /// <summary>
        /// Takes the first Animator under the player, searching inactive children too; Bone and
        /// every pose check depend on this being the humanoid rig.
        /// </summary>
        Animator Rig => W.Player.GetComponentsInChildren<Animator>(true)[0];

        /// <summary>How far the wheel has rolled from its rest pose, in degrees (forward positive).</summary>
        float Roll(Transform wheel) =>
            Mathf.Atan2(Vector3.Dot(wheel.up, W.Bike.transform.forward), Vector3.Dot(wheel.up, W.Bike.transform.up)) * Mathf.Rad2Deg;

        [Fact]
        public void BikeParts_UnderLeanPivotWheelsRollPedalsOrbitCrankTurnsBarsSteer()
        {
            // The bike root must have exactly one direct child, so any part parented directly to
            // the root fails this comparison.
            var top = new System.Collections.Generic.List<string>();
            foreach (Transform child in W.Bike.transform) top.Add(child.name);
            Assert.Equal(new[] { "LeanPivot" }, top);                      // every part is under the lean pivot
            Mount();
            // Expected roll is distance over the wheel's circumference times 360: with radius 0.37
            // the circumference is about 2.325 m, so 1 m of travel gives about 154.9 degrees,
            // compared after rounding to whole degrees.
            float z0 = W.Bike.transform.position.z;
            Hold(20, KeyCode.W);
            float travelled = W.Bike.transform.position.z - z0;
            Assert.Equal(travelled / (2f * Mathf.PI * 0.37f) * 360f, Roll(V.frontWheel), 0);
            Hold(100, KeyCode.W);
            Assert.Equal(1.09f, V.Cadence, 2);                          // 12 / 11 m per revolution
            Hold(150, KeyCode.W, KeyCode.LeftShift);
            Assert.Equal(1.75f, V.Cadence, 2);                          // faster when sprinting, capped
            Vector3 axle = V.CrankAxle;
            // The left pedal must sit 0.17 from a point 0.1 to the left of the axle along the
            // leaning frame's right axis, checked to three decimals.
            Assert.Equal(0.17f, Vector3.Distance(V.pedalLeft.position, axle - V.LeanPivot.right * 0.1f), 3);
            // The left pedal's offset from the axle must nearly equal the reverse of the right
            // pedal's offset, so the two pedals sit on opposite sides of the axle.
            Assert.True(Vector3.Distance(V.pedalLeft.position - axle, axle - V.pedalRight.position) < 0.21f);
            float crankTurn = Vector3.SignedAngle(W.Bike.transform.up, V.crank.up, W.Bike.transform.right);
            // DeltaAngle wraps the phase angle into -180..180 to match SignedAngle; for example
            // phase 0.75 gives 270 degrees, which reads as -90.
            Assert.Equal(Mathf.DeltaAngle(0f, V.PedalPhase * 360f), crankTurn, 0);

            float phase = V.PedalPhase;                                  // coasting settles to the nearer level phase
            Host.Step(150);
            // Picks the level phase, 0 or 0.5, nearer by angle; for example phase 0.3 is 108
            // degrees from 0 and 72 from 180, so 0.5 is chosen.
            float level = Mathf.Abs(Mathf.DeltaAngle(phase * 360f, 0f)) <= Mathf.Abs(Mathf.DeltaAngle(phase * 360f, 180f)) ? 0f : 0.5f;
            // Shifting by 0.25 maps the phase into -0.25..0.75, so a settled phase just below 1,
            // such as 0.999, reads as -0.001 and matches 0.
            Assert.Equal(level, Mathf.Repeat(V.PedalPhase + 0.25f, 1f) - 0.25f, 3);
            // At a level phase the left pedal sits at the axle's height.
            Assert.Equal(axle.y, V.pedalLeft.position.y, 2);

            Hold(300, KeyCode.S);                                          // reversing rolls them back
            float back = Roll(V.rearWheel);
            Hold(10, KeyCode.S);
            // DeltaAngle keeps the comparison correct across the -180/180 wrap; ten more frames in
            // reverse must turn the rear wheel back by more than 5 degrees.
            Assert.True(Mathf.DeltaAngle(back, Roll(V.rearWheel)) < -5f);

            // Sixty frames with no keys held come before the steering checks.
            Host.Step(60);
            Transform grip = V.handleBars.Find("LeftHand_Point");
            Vector3 gripBefore = grip.position;
            Hold(60, KeyCode.D);
            float slowBars = Vector3.SignedAngle(W.Bike.transform.forward, V.handleBars.forward, V.LeanPivot.up);
            // With only D held and no forward key, the bars turn 30 degrees, measured around the
            // leaning frame's up axis.
            Assert.Equal(30f, slowBars, 0);
            Assert.True(Vector3.Distance(gripBefore, grip.position) > 0.1f);   // the grips turn with the bars
            Hold(200, KeyCode.W, KeyCode.D);
            // Riding forward while steering gives a bar angle between 10 and 20 degrees, smaller
            // than the 30 reached without W.
            Assert.InRange(Vector3.SignedAngle(W.Bike.transform.forward, V.handleBars.forward, V.LeanPivot.up), 10f, 20f);
        }

        [Fact]
        public void WheelRadius_ComesFromTheWheelRenderer()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Bicycle");
            // Gives the prefab's front wheel renderer bounds 1.4 high, so a radius of 0.7 must
            // come from them; the bike respawned at the origin makes position.z equal the distance
            // travelled.
            prefab.transform.Find("FrontWheel").gameObject.AddComponent<Renderer>().bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 1.4f, 1.4f));
            Respawn();
            Mount();
            Hold(20, KeyCode.W);
            Assert.Equal(W.Bike.transform.position.z / (2f * Mathf.PI * 0.7f) * 360f, Roll(V.frontWheel), 0);
        }

        [Fact]
        public void LeanAndRock_IntoTurnsSprintRockAndSlowInAir()
        {
            Mount();
            Hold(120, KeyCode.W);
            Hold(60, KeyCode.W, KeyCode.D);
            Assert.Equal(26f, V.LeanRightDeg, 1);                          // up to LeanAngle
            // A dot product above 0.4 means the leaning frame's up axis tips more than about 23.6
            // degrees toward the bike's right.
            Assert.True(Vector3.Dot(V.LeanPivot.up, W.Bike.transform.right) > 0.4f);
            // A one-frame Space press launches a hop, and 12 frames later the bike is still
            // airborne while the lean has only partly relaxed from 26.
            Hold(1, KeyCode.W, KeyCode.Space);
            Host.Step(12);
            Assert.True(W.Controller.InAir);
            Assert.InRange(V.LeanRightDeg, 15f, 25f);                      // rights itself slowly

            Host.Step(60);
            UnityEngine.Input.SetAxis("JoyLeftStickX", 0.1f);
            Hold(200, KeyCode.W);                                            // the lean formula: atan(v * yaw / g) * leanScale
            // Worked example: at 12 m/s and 30 deg/s of yaw, 12 × 0.5236 / 9.81 = 0.640, atan
            // gives 32.6 degrees, and times 0.8 that is about 26.1.
            float expected = Mathf.Atan(W.Controller.SignedSpeed * W.Controller.YawRateDeg * Mathf.Deg2Rad / 9.81f) * Mathf.Rad2Deg * 0.8f;
            Assert.Equal(expected, V.LeanRightDeg, 1);
            UnityEngine.Input.SetAxis("JoyLeftStickX", 0f);

            // Both extremes start at 0 and the keys are held with Input.Hold, so they stay down
            // across the steps; 150 frames let the sprint settle before 60 frames record the
            // rocking range.
            float min = 0f, max = 0f;
            UnityEngine.Input.Hold(KeyCode.W);
            UnityEngine.Input.Hold(KeyCode.LeftShift);
            Host.Step(150);
            for (int i = 0; i < 60; i++) { Host.Step(); min = Mathf.Min(min, V.LeanRightDeg); max = Mathf.Max(max, V.LeanRightDeg); }
            Assert.Equal(3f, max, 1);                                       // SprintRockAngle each way
            Assert.Equal(-3f, min, 1);
        }

        [Fact]
        public void ClipMixing_BlendsIdleStartPedalAndStopByRideState()
        {
            // Sets AnimatePhysics first so the test can see mounting switch the rig to Normal and
            // dismounting restore it.
            Rig.updateMode = AnimatorUpdateMode.AnimatePhysics;
            Mount();
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, Rig.cullingMode);
            Assert.Equal(AnimatorUpdateMode.Normal, Rig.updateMode);
            AnimationPlayableOutput output = Rig.playableGraph.GetOutput(0);
            // The graph's first output is fed by a mixer whose four inputs must hold the clips in
            // the order idle, start, pedal loop, stop.
            AnimationMixerPlayable mixer = output.GetSourcePlayable();
            string[] clips = { "start_idle", "to_riding", "pedal_seated_loop", "to_stop" };
            for (int i = 0; i < 4; i++) Assert.Equal(clips[i], mixer.GetInput(i).GetAnimationClip().name);
            Assert.Equal(1f, output.GetWeight());
            Assert.Equal(1f, mixer.GetInputWeight(0));                    // standing still: idle

            Hold(12, KeyCode.W);
            Assert.True(mixer.GetInputWeight(1) > 0.5f);                  // setting off: start
            Hold(60, KeyCode.W);
            Assert.Equal(1f, mixer.GetInputWeight(2));                    // riding: the pedal loop
            // Clip time is the crank phase measured from the left pedal's bottom, wrapped to 0..1,
            // halved, then times 1.2; for example phase 0.3 with bottom 0.1 gives 0.2 / 2 × 1.2 =
            // 0.12.
            double expected = Mathf.Repeat(Mathf.Repeat(V.PedalPhase - V.LeftPedalBottomPhase, 1f) / 2f, 1f) * 1.2f;
            Assert.Equal(expected, mixer.GetInput(2).GetTime(), 3);         // clip time follows the crank
            Hold(40, KeyCode.S);
            Host.Step(30);
            Assert.True(mixer.GetInputWeight(3) > 0.5f);                  // slowing down: stop
            Host.Step(120);
            Assert.Equal(1f, mixer.GetInputWeight(0));

            Hold(1, KeyCode.E);
            // Dismounting destroys the graph and restores the culling and update modes the rig had
            // before.
            Assert.False(Rig.playableGraph.IsValid());
            Assert.Equal(AnimatorCullingMode.CullUpdateTransforms, Rig.cullingMode);
            Assert.Equal(AnimatorUpdateMode.AnimatePhysics, Rig.updateMode);

            // Removes every rider clip whose name contains "pedal"; mounting again must then build
            // no graph and log why.
            ValheimBikePlugin.RiderClips = System.Array.FindAll(ValheimBikePlugin.RiderClips, c => !c.name.Contains("pedal"));
            Host.Step(30);
            Mount();
            Assert.False(Rig.playableGraph.IsValid());
            Assert.Contains("no usable pedal clip", Log.ToString());
        }

        [Fact]
        public void RiderPose_HipsOnSeatFeetOnPedalsHandsToGripsHeadTurns()
        {
            // A look yaw of 40 degrees is the input behind the head-turn check below.
            W.Player.m_lookYaw = 40f;
            UnityEngine.Input.SetAxis("Mouse X", 0.5f);                      // holds the camera follow off
            Mount();
            Hold(90, KeyCode.W);
            UnityEngine.Input.Hold(KeyCode.W);
            Host.Step(30);
            Vector3 up = V.LeanPivot.up, fwd = V.LeanPivot.forward;
            Vector3 hip = Bone(HumanBodyBones.Hips).position - W.Mount.seatPoint.position;
            // Hips must sit 0.05 to 0.3 above the seat point along the leaning up axis, and within
            // 0.02 of it sideways.
            Assert.InRange(Vector3.Dot(hip, up), 0.05f, 0.3f);
            Assert.True(Vector3.ProjectOnPlane(hip, up).magnitude < 0.02f);
            // Each foot targets its pedal raised 0.075 along up and moved 0.09 back, within 1 cm.
            Assert.True(Vector3.Distance(Bone(HumanBodyBones.LeftFoot).position, V.pedalLeft.position + up * 0.075f - fwd * 0.09f) < 0.01f);
            Assert.True(Vector3.Distance(Bone(HumanBodyBones.RightFoot).position, V.pedalRight.position + up * 0.075f - fwd * 0.09f) < 0.01f);
            Vector3 shoulder = Bone(HumanBodyBones.RightUpperArm).position, grip = V.handleBars.Find("RightHand_Point").position;
            // A cosine above 0.99 keeps the hand within about 8 degrees of the straight line from
            // shoulder to grip.
            Assert.True(Vector3.Dot((Bone(HumanBodyBones.RightHand).position - shoulder).normalized, (grip - shoulder).normalized) > 0.99f);
            // Head yaw is measured in the leaning frame's plane; 24 out of 40 means a head look
            // weight of 0.6.
            float headYaw = Vector3.SignedAngle(fwd, Vector3.ProjectOnPlane(Bone(HumanBodyBones.Head).forward, up), up);
            Assert.Equal(24f, headYaw, 0);                                 // 40 degrees times headLookWeight

            float HipUp() => Vector3.Dot(Bone(HumanBodyBones.Hips).position - W.Mount.seatPoint.position, V.LeanPivot.up);
            float HipFwd() => Vector3.Dot(Bone(HumanBodyBones.Hips).position - W.Mount.seatPoint.position, V.LeanPivot.forward);
            float TorsoLean() => Vector3.Dot(Bone(HumanBodyBones.Chest).up, V.LeanPivot.forward);
            // Baseline hip height and forward offset taken while riding, before the hop, sprint,
            // wheelie and stoppie changes.
            float h0 = HipUp(), f0 = HipFwd();
            Hold(30, KeyCode.Space);
            Assert.True(HipUp() < h0 - 0.08f);                              // charging a hop crouches
            Host.Step(40);
            Assert.True(!W.Controller.InAir && HipUp() < h0 - 0.02f);      // landing dips
            Hold(60, KeyCode.LeftShift);
            Assert.True(HipUp() > h0 + 0.1f && HipFwd() > f0 + 0.1f);      // sprinting lifts the hips forward
            Hold(40, KeyCode.Keypad2);
            Assert.True(TorsoLean() < -0.1f);                               // wheelie: torso back
            // W is released before the stoppie so that S alone drives the bike.
            UnityEngine.Input.Release(KeyCode.W);
            Hold(40, KeyCode.S, KeyCode.Keypad8);
            Assert.True(TorsoLean() > 0.1f);                                // stoppie: torso forward
        }

        [Fact]
        public void RiderPose_NonHumanoidRiderIsLeftUnposed()
        {
            // Renaming the hips bone makes it findable as "Visual/Pelvis"; after riding it must
            // still sit exactly 1 above the player's root, untouched by the pose code.
            Bone(HumanBodyBones.Hips).name = "Pelvis";
            Transform pelvis = W.Player.transform.Find("Visual").Find("Pelvis");
            Mount();
            Hold(60, KeyCode.W);
            Assert.Contains("is not humanoid", Log.ToString());
            Assert.Equal(1f, pelvis.position.y - W.Player.transform.position.y, 3);
        }

        [Fact]
        public void TwoBoneSolver_ReachesBendsToPoleAndStopsShortOutOfReach()
        {
            // Builds a chain node offset along y from its parent; the chain below is two 0.45
            // bones reaching 0.9 in total.
            Transform Node(Transform parent, float y)
            {
                Transform t = new GameObject("b").transform;
                t.SetParent(parent, false);
                t.localPosition = new Vector3(0f, y, 0f);
                return t;
            }
            Transform upper = Node(null, 0f), mid = Node(upper, -0.45f), tip = Node(mid, -0.45f);
            // The target lies about 0.640 from the root, within the 0.9 reach.
            var target = new Vector3(0.2f, -0.6f, 0.1f);
            RiderPoseSolver.SolveTwoBone(upper, mid, tip, target, Vector3.forward, 1f);
            Assert.True(Vector3.Distance(tip.position, target) < 1e-3f);
            Assert.Equal(0.45f, Vector3.Distance(mid.position, tip.position), 4);
            // Half the chord is 0.32, so with 0.45 bones the middle joint lies about sqrt(0.2025 -
            // 0.1024) = 0.316 off the chord midpoint, toward the +z pole.
            Assert.True(Vector3.Dot(mid.position - target * 0.5f, Vector3.forward) > 0.2f);   // bends toward the pole

            RiderPoseSolver.SolveTwoBone(upper, mid, tip, new Vector3(0f, -3f, 0f), Vector3.forward, 1f);
            // An out-of-reach target straightens the chain to 0.9 × 0.999 = 0.8991 pointing
            // straight down rather than reaching it.
            Assert.Equal(0.9f * 0.999f, tip.position.magnitude, 3);
            Assert.True(tip.position.normalized.y < -0.999f);

            Vector3 from = tip.position;
            RiderPoseSolver.SolveTwoBone(upper, mid, tip, new Vector3(0.4f, -0.4f, 0f), Vector3.forward, 0.5f);
            // Weight 0.5 places the tip halfway between its old spot (0, -0.8991, 0) and the
            // target, at about (0.2, -0.6496, 0).
            Assert.True(Vector3.Distance(tip.position, (from + new Vector3(0.4f, -0.4f, 0f)) * 0.5f) < 1e-3f);
        }
    }
}

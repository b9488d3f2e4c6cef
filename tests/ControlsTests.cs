/*
 * Tests for riding the bike through simulated input. Each test holds keys, sets axes or changes
 * game state, steps the host for a number of frames, and then checks the result: the controller's
 * signed speed, pedal mode and yaw rate, whether the rider is attached, the bike ZDO's vbRider
 * entry, or the player's look yaw. Tests that change static game state (gamepad mode, the local
 * player, open game UIs) set it back, in a finally block or on the next lines, so later checks and
 * tests start from the defaults.
 */
using UnityEngine;
using Xunit;

namespace ValheimBikeMod.Tests
{
    public class ControlsTests : BikeTest
    {
        string Hover => ((Hoverable)W.Mount).GetHoverText();
        float Speed => W.Controller.SignedSpeed;
        /// <summary>
        /// A yaw in degrees from 0 to 360, so the tests measure turns with Mathf.DeltaAngle, which
        /// handles the wrap from 359 to 0.
        /// </summary>
        float Heading => W.Bike.transform.eulerAngles.y;

        [Fact]
        public void HoverPrompt_ShowsUseKeyOrOccupied()
        {
            // With no gamepad the prompt names E as the use key, wrapped in yellow and bold
            // rich-text tags.
            Assert.Equal("Bicycle\n[<color=yellow><b>E</b></color>] Ride", Hover);
            ZInput.m_gamepadActive = true;
            // The finally block clears the static gamepad flag even when the assertion fails, so
            // later tests do not get gamepad prompts.
            try { Assert.Contains("<b>JoystickButton0</b>", Hover); }
            finally { ZInput.m_gamepadActive = false; }
            Use();
            Assert.Equal("Bicycle (occupied)", Hover);
        }

        [Fact]
        public void GettingOn_AttachesAtSeatIgnoresCollisionsAndStartsAnimation()
        {
            Assert.True(Use());
            Host.Step();
            Assert.True(W.Player.IsAttached());
            Assert.Same(W.Player, W.Mount.Rider);
            // The rider sits 0.55 below the seat point, and must be within 1 cm of that spot.
            Vector3 seat = W.Mount.seatPoint.position + new Vector3(0f, -0.55f, 0f);
            Assert.True(Vector3.Distance(seat, W.Player.transform.position) < 0.01f);
            // The first collider found on the bike, inactive children included, must ignore the
            // player's collider. The physics pair key puts the smaller instance id first, so the
            // order of the two arguments does not matter.
            Assert.True(Physics.GetIgnoreCollision(W.Bike.GetComponentsInChildren<Collider>(true)[0], W.Player.GetComponent<Collider>()));
            Assert.True(Get<BikeRiderAnimation>().HasRider);
            Assert.True(W.Player.GetComponentsInChildren<Animator>(true)[0].playableGraph.IsValid());
        }

        [Fact]
        public void GettingOn_RefusedWhenHeldTakenDeadNotLocalRidingElsewhereOrJustOff()
        {
            // Holding the use key is refused, as are a dead player (health 0) and, below, a player
            // who is not the local one.
            Assert.False(Use(hold: true));
            W.Player.m_health = 0f;
            Assert.False(Use());
            W.Player.m_health = 100f;
            Player other = Example.World.MakePlayer();
            Assert.False(Use(other));                                   // not the local player
            // A vbRider entry that names another player's ZDOID blocks getting on. It is set back
            // to ZDOID.None so that the later refusals have other causes.
            W.Bike.GetComponent<ZNetView>().GetZDO().Set("vbRider", other.GetZDOID());
            Assert.False(Use());                                        // the ZDO names another rider
            W.Bike.GetComponent<ZNetView>().GetZDO().Set("vbRider", ZDOID.None);
            Assert.False(W.Player.IsAttached());

            Mount();
            // Making other the local player lets it try this mount while the bike is already
            // ridden. The next line restores the real local player.
            Player.m_localPlayer = other;
            Assert.False(Use(other));                                   // taken here
            Player.m_localPlayer = W.Player;
            BikeMountController first = W.Mount;
            // The spawn changes the mount that the helpers use, which is why first is assigned
            // back after the checks.
            W.Spawn(new Vector3(5f, 0f, 0f));
            Assert.False(Use());                                        // already rides another bike
            Assert.Same(first, BikeMountController.RiddenBy(W.Player));

            W.Mount = first;
            Hold(1, KeyCode.E);
            // Getting on again in the frame right after getting off is refused. After 30 more
            // steps it is allowed, so the cooldown ends within those frames.
            Assert.False(Use());                                        // just got off
            Host.Step(30);
            Assert.True(Use());
        }

        [Fact]
        public void Pedalling_CruiseSprintBrakeReverseAndCoast()
        {
            Mount();
            Hold(120, KeyCode.W);
            // Cruising with W settles at 12 (checked to two decimals), and W plus LeftShift
            // sprints at 20.4 with PedalMode 2.
            Assert.Equal(12f, Speed, 2);
            Hold(150, KeyCode.W, KeyCode.LeftShift);
            Assert.Equal(20.4f, Speed, 2);
            Assert.Equal(2, W.Controller.PedalMode);
            // Holding W alone for one frame after sprinting drops PedalMode to 1 straight away.
            UnityEngine.Input.Hold(KeyCode.W);
            Host.Step();
            Assert.Equal(1, W.Controller.PedalMode);
            UnityEngine.Input.Release(KeyCode.W);
            // With nothing held, PedalMode is 0 and the bike coasts. After 30 frames it has lost
            // some speed, ending between 15 and 20.3.
            Host.Step(30);
            float coasting = Speed;
            Assert.Equal(0, W.Controller.PedalMode);
            Assert.InRange(coasting, 15f, 20.3f);
            Hold(150, KeyCode.S);
            // Holding S first brakes and then reverses, ending at a reverse speed of -2.5.
            Assert.Equal(-2.5f, Speed, 2);
        }

        [Fact]
        public void PedalInputs_ButtonTriggerMouseTapsAndNoReverse()
        {
            Mount();
            UnityEngine.Input.SetAxis("JoyRTrigger", 0.3f);                // below the threshold
            Host.Step(2);
            Assert.Equal(0, W.Controller.PedalMode);
            // A trigger value of 0.5 pedals (PedalMode 1) where 0.3 did not, so the threshold lies
            // between the two values.
            UnityEngine.Input.SetAxis("JoyRTrigger", 0.5f);
            Host.Step(60);
            Assert.Equal(1, W.Controller.PedalMode);
            UnityEngine.Input.SetAxis("JoyRTrigger", 0f);
            // With the trigger released, Mouse0 and JoystickButton1 each hold PedalMode at 1, so
            // both count as pedal inputs.
            foreach (KeyCode k in new[] { KeyCode.Mouse0, KeyCode.JoystickButton1 })
            {
                Hold(2, k);
                Assert.Equal(1, W.Controller.PedalMode);
            }
            UnityEngine.Input.SetAxis("JoyLTrigger", 1f);
            Host.Step(100);
            Assert.True(Speed < -2f);                                     // left trigger brakes, then reverses
            UnityEngine.Input.SetAxis("JoyLTrigger", 0f);
            Hold(100, KeyCode.JoystickButton1);

            for (int i = 0; i < 2; i++) { Hold(5, KeyCode.W); Host.Step(5); }  // two taps sprint
            Assert.Equal(2, W.Controller.PedalMode);
            Host.Step(60);
            Assert.Equal(0, W.Controller.PedalMode);                       // the taps ran out

            // With reverse disabled, holding JoystickButton0 for 150 frames brakes to exactly 0
            // and never goes below it.
            W.Mount.allowReverse = false;
            Hold(150, KeyCode.JoystickButton0);
            Assert.Equal(0f, Speed);
        }

        [Fact]
        public void Steering_KeysStickAndMouseTurnSharperWhenSlowAndScrubSpeed()
        {
            Mount();
            Hold(40, KeyCode.D);
            // The yaw rate at standstill is the slow reference for the check below.
            float slowYaw = W.Controller.YawRateDeg;
            Assert.InRange(Heading, 1f, 90f);                               // steers while standing still
            float before = Heading;
            UnityEngine.Input.SetAxis("JoyLeftStickX", -1f);
            Hold(40, KeyCode.W);
            UnityEngine.Input.SetAxis("JoyLeftStickX", 0f);
            // A stick value of -1 steers the other way, so the heading must fall by more than 5
            // degrees.
            Assert.True(Mathf.DeltaAngle(before, Heading) < -5f);

            Hold(200, KeyCode.W);
            Hold(40, KeyCode.W, KeyCode.D);
            float fastYaw = W.Controller.YawRateDeg;
            // At speed the yaw rate must be at most the slow rate divided by 1.3. For example, a
            // slow rate of 65 allows at most 50.
            Assert.InRange(fastYaw, 1f, slowYaw / 1.3f);                   // sharper when slow
            // 11.95 sits just under the cruise speed of 12, so any loss while turning passes.
            Assert.True(Speed < 11.95f);                                    // cornering scrubs speed

            before = Heading;
            // With the look 60 degrees right of the heading, Mouse0 drive must turn the bike
            // between 20 and 61 degrees toward the look.
            W.Player.m_lookYaw = before + 60f;
            Hold(40, KeyCode.Mouse0);
            Assert.InRange(Mathf.DeltaAngle(before, Heading), 20f, 61f);   // mouse drive turns toward the look
        }

        [Fact]
        public void CameraFollow_SwingsLookBehindBikeAfterDelayUnlessMouseMovesOrOff()
        {
            Mount();
            UnityEngine.Input.Hold(KeyCode.W);
            Host.Step(120);
            W.Player.m_lookYaw = 90f;
            // While Mouse X is nonzero, the 120 frames of riding leave the look yaw at 90, because
            // mouse movement holds off the follow.
            UnityEngine.Input.SetAxis("Mouse X", 1f);
            Host.Step(120);
            Assert.Equal(90f, W.Player.m_lookYaw);
            UnityEngine.Input.SetAxis("Mouse X", 0f);
            Host.Step(30);
            Assert.Equal(90f, W.Player.m_lookYaw);                          // within the delay
            Host.Step(120);
            // After the delay the look swings back toward the bike's heading, landing between 0
            // and 60.
            Assert.InRange(W.Player.m_lookYaw, 0f, 60f);

            // Restarting with this config text turns auto-follow off, so 200 frames later the look
            // yaw is still 90.
            Restart("[Riding]\nCameraAutoFollow = false\n");
            Mount();
            UnityEngine.Input.Hold(KeyCode.W);
            Host.Step(120);
            W.Player.m_lookYaw = 90f;
            Host.Step(200);
            Assert.Equal(90f, W.Player.m_lookYaw);
        }

        [Fact]
        public void PausedInput_GameUiStopsDriveAndKeys()
        {
            Mount();
            // Each action opens (true) or closes (false) one game UI or camera state. The chat
            // counts as open only through a focused instance, and closing it sets the instance
            // back to null.
            var pauses = new System.Action<bool>[]
            {
                v => Chat.instance = v ? new Chat { m_hasFocus = true } : null, v => Console.m_visible = v,
                v => TextInput.m_visible = v, v => Menu.m_visible = v, v => InventoryGui.m_visible = v,
                v => Minimap.m_open = v, v => StoreGui.m_visible = v, v => GameCamera.m_freeFly = v, v => Hud.m_radial = v
            };
            foreach (var pause in pauses)
            {
                pause(true);
                try
                {
                    Hold(30, KeyCode.W, KeyCode.D, KeyCode.Keypad2);
                    // The use key pressed while a UI is open must not take the rider off either.
                    Hold(2, KeyCode.E);
                    Assert.Equal(0f, Speed);
                    Assert.Equal(0f, W.Controller.SteeringInput);
                    Assert.Equal(0f, W.Controller.LeanInput);
                    Assert.True(W.Player.IsAttached());
                }
                finally { pause(false); }
            }
            // Once every UI is closed, 30 frames of W must bring back a speed above 2.
            Hold(30, KeyCode.W);
            Assert.True(Speed > 2f);
        }

        [Fact]
        public void GettingOff_KeyOrButtonAfterGuardAtDismountPointAndBikeRollsToStop()
        {
            // Use is called directly here so that the guard counts from this frame. E after 10
            // frames is ignored, and it works once more frames have passed.
            Assert.True(Use());
            Host.Step(10);
            Hold(1, KeyCode.E);
            Assert.True(W.Player.IsAttached());                              // too soon after getting on
            Host.Step(20);
            Hold(60, KeyCode.W, KeyCode.D);
            Hold(1, KeyCode.E);
            Assert.False(W.Player.IsAttached());
            Assert.Null(W.Mount.Rider);
            Assert.True(Vector3.Distance(W.Mount.dismountPoint.position, W.Player.transform.position) < 0.01f);
            // The player is left facing the bike's heading, to two decimals.
            Assert.Equal(Heading, W.Player.transform.eulerAngles.y, 2);
            Assert.Equal(ZDOID.None, W.Bike.GetComponent<ZNetView>().GetZDO().GetZDOID("vbRider"));
            Assert.Equal(0, W.Controller.PedalMode);
            // The bike has no rider now, and within 300 frames it rolls to a stop.
            Host.Step(300);
            Assert.Equal(0f, Speed);

            // The 30 frames clear the get-on cooldown after getting off. JoystickButton3 is then
            // checked as the gamepad dismount button.
            Host.Step(30);
            Mount();
            Hold(1, KeyCode.JoystickButton3);
            Assert.False(W.Player.IsAttached());
        }

        [Fact]
        public void GettingOff_WhenRiderDiesIsDetachedOrBikeIsDisabledOrDestroyed()
        {
            // Four ways a ride can end: the rider dies, the attach is stopped, the bike is
            // deactivated, or the bike is destroyed.
            var ways = new System.Action[]
            {
                () => W.Player.m_health = 0f, () => W.Player.AttachStop(),
                () => W.Bike.SetActive(false), () => Object.Destroy(W.Bike)
            };
            foreach (var way in ways)
            {
                // Each pass restores health and spawns a new bike, since the ways above kill the
                // player or disable or remove the bike.
                W.Player.m_health = 100f;
                W.Spawn(new Vector3(0f, 0f, 2f));
                Mount();
                way();
                Host.Step();
                Assert.False(W.Player.IsAttached());
                Assert.Null(BikeMountController.RiddenBy(W.Player));
                Assert.False(Get<BikeRiderAnimation>().HasRider);
            }
        }

        [Fact]
        public void RemappedKey_WorksAndOldKeyNoLonger()
        {
            // The config text remaps the dismount key to G, so after this E no longer gets the
            // rider off but G does.
            Restart("[Controls - keyboard]\nDismountKey = G\n[Internal]\nControlLayoutVersion = 2\n");
            Mount();
            Hold(1, KeyCode.E);
            Assert.True(W.Player.IsAttached());
            Hold(1, KeyCode.G);
            Assert.False(W.Player.IsAttached());
        }
    }
}

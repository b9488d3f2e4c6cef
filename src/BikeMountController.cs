/*
 * Lets a local player mount a bike, turns keyboard, gamepad and mouse input into drive, steer,
 * lean, sprint and hop commands for the sibling BikeController, and shares who is riding over the
 * network. Interact attaches the player to a generated seat transform, writes the rider's ZDOID
 * into the network object and notifies the animation and radio components; Dismount undoes those
 * steps. Each frame Update first runs the throttled SyncTick and then, on the rider's own client
 * only, reads input; LateUpdate eases the camera toward the bike's heading. A static registry of
 * enabled instances backs RiddenBy, and the bike's Crashed event throws the rider off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimBikeMod
{
    public sealed class BikeMountController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Registry of enabled bikes, filled in OnEnable and emptied in OnDisable/OnDestroy;
        /// RiddenBy scans it to enforce one bike per player.
        /// </summary>
        static readonly List<BikeMountController> s_all = new List<BikeMountController>();

        public string hoverName = "Bicycle";
        public Transform seatPoint;
        public Transform dismountPoint;
        public bool allowReverse = true;
        [Tooltip("Local offset from SeatPoint for where the rider's root is attached (bike space).")]
        public Vector3 seatOffset = new Vector3(0f, -0.55f, 0f);
        public bool hideWeaponsWhileRiding = true;

        [Header("Fallback keys (the BepInEx config overrides these in game)")]
        public KeyCode accelButton = KeyCode.JoystickButton1;
        public KeyCode brakeButton = KeyCode.JoystickButton0;
        public KeyCode hopButton = KeyCode.JoystickButton2;
        public KeyCode dismountButton = KeyCode.JoystickButton3;

        public KeyCode dismountKey = KeyCode.E;
        public KeyCode hopKey = KeyCode.Space;
        public KeyCode radioNext = KeyCode.N;
        public KeyCode radioOff = KeyCode.B;
        public KeyCode radioNextButton = KeyCode.JoystickButton5;
        public KeyCode radioOffButton = KeyCode.JoystickButton4;
        public KeyCode radioVolumeDownKey = KeyCode.LeftBracket;
        public KeyCode radioVolumeUpKey = KeyCode.RightBracket;

        [Header("Tap-to-sprint")]
        [Tooltip("A press shorter than this counts as a tap, not a hold.")] public float tapMaxHold = 0.25f;
        [Tooltip("Taps within this rolling window are remembered.")] public float tapWindow = 0.9f;
        [Tooltip("Taps inside the window needed to sprint.")] public int tapsToSprint = 2;
        [Range(0.05f, 0.95f), Tooltip("Trigger travel (0..1) that counts as pressed.")]
        public float triggerThreshold = 0.35f;

        // Per source: 0 = Forward, 1 = accelerate button, 2 = right trigger.
        readonly List<float> taps = new List<float>();
        /// <summary>
        /// Edge state for the three accelerate sources used by TrackTaps: index 0 is the Forward
        /// button, 1 the accelerate button, 2 the right trigger. The -99 start times make sure no
        /// stale press can count as a tap.
        /// </summary>
        readonly bool[] accelWasDown = new bool[3];
        readonly float[] accelPressedAt = new float[3] { -99f, -99f, -99f };
        /// <summary>
        /// ZDO keys for the rider's ZDOID, the signed speed and the pedal mode. The owner writes
        /// them and the other clients read them in SyncTick.
        /// </summary>
        const string RiderVar = "vbRider";
        const string SpeedVar = "vbSpeed";
        const string PedalVar = "vbPedal";

        BikeController bike;
        BikeRiderAnimation anim;
        BikeAudio audioRig;
        BikingRadio radio;
        BikeVisualController visual;
        ZNetView _znv;
        Player rider;
        Collider[] bikeCols;
        Collider[] riderCols;
        Transform seat;
        bool attached;
        /// <summary>
        /// Time of the last mount, starting at -99 so no fresh instance is treated as just mounted.
        /// Update compares against it to ignore dismount, radio, mouse-drive and hop input for the
        /// first 0.4 s.
        /// </summary>
        float mountedAt = -99f;
        // Stamped on dismount to suppress a same-frame re-mount (Interact at the dismount point / a
        // mount key held down) right after the press that dismounted.
        float dismountedAt = -99f;
        /// <summary>
        /// Countdown that throttles SyncTick to one network pass every 0.3 s.
        /// </summary>
        float _syncTimer;
        /// <summary>
        /// Time the owner first noticed the recorded rider had gone from the player list; -1 means
        /// no absence is being timed.
        /// </summary>
        float _riderMissingSince = -1f;

        // Hop charge: the longer the key is held the higher the bike's hop on release.
        // Tracked locally, not synchronised.
        bool hopWasHeld;
        float hopPressedAt;
        /// <summary>
        /// Raw wind-up fraction. HopCharge maps it to 0.35..1 for the HUD, so a charge of 0.5 shows
        /// as 0.675.
        /// </summary>
        float hopCharge; // 0..1

        public Player Rider => rider;

        /// <summary>
        /// Null whenever no player is attached, even if the seat transform was created earlier.
        /// </summary>
        public Transform AttachPoint => attached ? seat : null;

        /// <summary>0..1 while the local rider is holding the hop key; 0 otherwise. For the charge HUD.</summary>
        public float HopCharge => hopWasHeld ? 0.35f + 0.65f * hopCharge : 0f;

        /// <summary>The bike the given player is currently riding, or null.</summary>
        public static BikeMountController RiddenBy(Player p)
        {
            // Linear search over every registered bike; entries whose objects were destroyed are
            // skipped by the null check.
            if (p == null) return null;
            foreach (BikeMountController b in s_all)
                if (b != null && b.rider == p) return b;
            return null;
        }

        void Awake()
        {
            // Cache siblings once so Update / LateUpdate don't dump several GetComponent<>() calls
            // a frame.
            bike = GetComponent<BikeController>();
            anim = GetComponent<BikeRiderAnimation>();
            audioRig = GetComponent<BikeAudio>();
            radio = GetComponent<BikingRadio>();
            visual = GetComponent<BikeVisualController>();
            _znv = GetComponent<ZNetView>();
            bikeCols = GetComponentsInChildren<Collider>(true);
            // Find keeps an assigned inspector reference and otherwise searches the children,
            // inactive ones included, by name, so both the underscored and plain dismount names
            // resolve.
            seatPoint = Find(seatPoint, "SeatPoint");
            dismountPoint = Find(dismountPoint, "Dismount_Point", "DismountPoint");
            if (!bike) Debug.LogError("ValheimBike: missing BikeController", this);
            if (!seatPoint) Debug.LogError("ValheimBike: missing SeatPoint", this);
            if (!dismountPoint) Debug.LogError("ValheimBike: missing Dismount_Point", this);
        }

        void OnEnable()
        {
            // The Contains check stops a bike that is disabled and re-enabled from being listed
            // twice.
            if (!s_all.Contains(this)) s_all.Add(this);
            // OnDisable removes this handler again, so re-enabling never adds it twice.
            if (bike != null) bike.Crashed += OnBikeCrashed;
        }

        void OnDisable()
        {
            if (bike != null) bike.Crashed -= OnBikeCrashed;
            // Passing true asks for a move to the dismount point, but Dismount skips that move
            // once s_quitting is set.
            Dismount(true);
            s_all.Remove(this);
        }

        void OnDestroy()
        {
            Dismount(true);
            s_all.Remove(this);
        }

        static bool s_quitting;
        /// <summary>
        /// Set on shutdown so the Dismount run from OnDisable/OnDestroy does not teleport the
        /// player while the scene is torn down.
        /// </summary>
        void OnApplicationQuit() { s_quitting = true; }

        void Start()
        {
            // A bike that was ridden when the server saved could otherwise come back still
            // thinking it has a rider - nobody will detach it or clear RiderVar. Only the
            // owner clears it, so whoever reloads it first fixes it for everyone.
            if (_znv && _znv.IsValid() && _znv.IsOwner())
            {
                // RiderId reads the same ZDO; the write happens only when a rider is recorded, so
                // a bike with no rider is left unchanged.
                try { if (RiderId() != ZDOID.None) _znv.GetZDO().Set(RiderVar, ZDOID.None); } catch { /* ignore */ }
            }
        }

        Transform Seat()
        {
            // The seat object is created once as a child of the bike, then repositioned on every
            // call. It takes SeatPoint's position in the lean pivot's space (the bike root if
            // there is no pivot), adds seatOffset and uses the sum as its local position under the
            // bike root, with zero local rotation.
            if (seat == null) { seat = new GameObject("BikeAttachPoint").transform; seat.SetParent(transform, false); }
            Transform leanPivot = visual != null && visual.LeanPivot != null ? visual.LeanPivot : transform;
            Vector3 local = seatPoint != null ? leanPivot.InverseTransformPoint(seatPoint.position) : Vector3.zero;
            seat.localPosition = local + seatOffset;
            seat.localRotation = Quaternion.identity;
            return seat;
        }

        // -------- input ---------------------------------------------------------------

        static bool Key(KeyCode k) => k != KeyCode.None && ZInput.GetKey(k);
        /// <summary>
        /// KeyCode.None counts as unbound, so a cleared config binding never reads as pressed.
        /// </summary>
        static bool KeyDown(KeyCode k) => k != KeyCode.None && ZInput.GetKeyDown(k);

        /// <summary>
        /// False while chat, console, text input, menus, inventory, map, store, free-fly camera or
        /// the radial HUD is active. Update then zeroes the bike's input, and camera follow pauses.
        /// </summary>
        static bool GameTakesInput()
        {
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) return false;
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            if (GameCamera.InFreeFly() || Hud.InRadial()) return false;
            return true;
        }

        void Update()
        {
            // Runs on every client for every bike before the rider check, so remote bikes still
            // mirror the ZDO state.
            SyncTick(Time.deltaTime);
            // Only the client whose local player is the rider reads input; other clients just keep
            // the engine sound mode current.
            if (rider == null || rider != Player.m_localPlayer) { PushModes(); return; }
            if (rider.IsDead() || !rider.gameObject.activeInHierarchy) { Dismount(false); return; }
            // Something else (interaction, stagger, etc.) dropped the attach.
            if (attached && !rider.IsAttached()) { Dismount(false); return; }
            // While a UI has focus the bike coasts with no drive or lean, and any hop wind-up or
            // pending taps are dropped so they can't fire after the UI closes.
            if (!GameTakesInput())
            {
                bike.SetInput(0f, 0f, false);
                bike.SetLean(0f);
                hopWasHeld = false;
                hopCharge = 0f;
                taps.Clear();
                PushModes();
                return;
            }

            // 0.4 s after mounting; until then the Use press that mounted the bike cannot dismount
            // it again at once.
            bool settled = Time.time - mountedAt > 0.4f;
            if (settled)
            {
                if (KeyDown(BikeConfig.DismountKey(dismountKey)) || KeyDown(BikeConfig.DismountButton(dismountButton)))
                { Dismount(true); return; }
            }

            if (radio != null)
            {
                if (settled && (KeyDown(BikeConfig.RadioNextKey(radioNext)) || KeyDown(BikeConfig.RadioNextButton(radioNextButton)))) radio.Next();
                if (settled && (KeyDown(BikeConfig.RadioOffKey(radioOff)) || KeyDown(BikeConfig.RadioOffButton(radioOffButton)))) radio.RadioOff();
                // Volume keys are not gated on settled, unlike the other radio keys.
                if (KeyDown(BikeConfig.VolumeDownKey(radioVolumeDownKey))) radio.VolumeDown();
                if (KeyDown(BikeConfig.VolumeUpKey(radioVolumeUpKey))) radio.VolumeUp();
            }

            bool wDown = ZInput.GetButton("Forward");
            bool accelDown = Key(BikeConfig.AccelButton(accelButton));
            bool trigDown = ZInput.GetJoyRTrigger() > triggerThreshold;
            TrackTaps(0, wDown); TrackTaps(1, accelDown); TrackTaps(2, trigDown);
            // Taps older than tapWindow expire. Example with tapWindow 0.9: taps at 1.1 and 1.4
            // count as two until time 2.0, when the first is dropped.
            taps.RemoveAll(t => Time.time - t > tapWindow);

            // Hold the sprint key (LeftShift by default) to sprint, independently of taps.
            bool shiftSprint = Key(BikeConfig.SprintKey(KeyCode.LeftShift));

            // Optional mouse steering: while the left mouse button is held the bike rides and
            // turns toward where the rider is looking.
            float mouseYaw = 0f;
            // Mouse driving needs settled, the MouseDrive config (fallback true) and the left
            // mouse button held; it counts as accelerating as well as steering.
            bool mouseDrive = settled && BikeConfig.MouseDrive(true) && Input.GetKey(KeyCode.Mouse0);
            if (mouseDrive)
            {
                Vector3 aim = Vector3.ProjectOnPlane(rider.GetLookDir(), Vector3.up);
                Vector3 facing = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                // Both vectors are flattened to the ground plane and checked for near-zero length,
                // because a straight-up look direction has no usable yaw.
                if (aim.sqrMagnitude > 0.0001f && facing.sqrMagnitude > 0.0001f)
                    mouseYaw = Mathf.Clamp(Vector3.SignedAngle(facing, aim, Vector3.up) / 25f, -1f, 1f);
            }

            // Any live tap counts as accelerating, so a single short press keeps driving the bike
            // until that tap leaves the window.
            bool accel = wDown || accelDown || trigDown || mouseDrive || taps.Count > 0;
            bool brake = ZInput.GetButton("Backward") || Key(BikeConfig.BrakeButton(brakeButton)) || ZInput.GetJoyLTrigger() > triggerThreshold;
            // Sprint needs accelerating plus either the sprint key or enough recent taps. Example
            // with the fallback of 2: two quick presses of W inside 0.9 s sprint, while one tap
            // only accelerates.
            bool sprint = accel && (shiftSprint || taps.Count >= BikeConfig.TapsToSprint(tapsToSprint));
            // Brake wins over accelerate when both are held.
            float drive = brake ? -1f : (accel ? 1f : 0f);
            // Without reverse, braking only slows the bike down to a halt.
            if (!allowReverse && drive < 0f && bike.SignedSpeed <= 0.05f) drive = 0f;
            // Keyboard, left stick and mouse yaw are summed and then clamped. Example: Right held
            // (+1) with the stick at -0.3 gives 0.7.
            float steer = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f)
                          + ZInput.GetJoyLeftStickX(false) + mouseYaw;
            bike.SetInput(drive, Mathf.Clamp(steer, -1f, 1f), sprint);

            // Lean the body: forward/back on the keyboard, or stick up/down on a gamepad.
            float chest = (Key(BikeConfig.LeanForwardKey(KeyCode.Keypad8)) ? 1f : 0f) - (Key(BikeConfig.LeanBackKey(KeyCode.Keypad2)) ? 1f : 0f)
                          - ZInput.GetJoyLeftStickY(true);
            // Stick Y is subtracted, so pushing the stick up adds to the forward lean, the same
            // sign as the lean-forward key.
            bike.SetLean(Mathf.Clamp(chest, -1f, 1f));

            // Hop charge: hold to wind up, release to hop between the minimum and maximum height.
            bool hopHeld = settled && (Key(BikeConfig.HopKey(hopKey)) || Key(BikeConfig.HopButton(hopButton)));
            if (hopHeld)
            {
                if (!hopWasHeld) hopPressedAt = Time.time;
                // The wind-up time is floored at 0.05 s to avoid dividing by zero or a tiny config
                // value. Example with the fallback 0.8 s: holding 0.4 s gives a charge of 0.5.
                hopCharge = Mathf.Clamp01((Time.time - hopPressedAt) / Mathf.Max(0.05f, BikeConfig.HopChargeTime(0.8f)));
            }
            else if (hopWasHeld)
            {
                // The hop fires on release. A charge of 0.5 with fallbacks 0.35 and 1.1 gives a
                // height of 0.725; a tap gives near 0.35.
                float h = Mathf.Lerp(BikeConfig.HopMinHeight(0.35f), BikeConfig.HopMaxHeight(1.1f), hopCharge);
                bike.Hop(h);
                hopCharge = 0f;
            }
            // Remembering the previous frame's state is what makes press start and release
            // detectable above.
            hopWasHeld = hopHeld;

            PushModes();
        }

        void TrackTaps(int source, bool down)
        {
            // The press time is stamped only on the rising edge, so a held key keeps its original
            // start time.
            if (down && !accelWasDown[source]) accelPressedAt[source] = Time.time;
            // On release, a press no longer than tapMaxHold (0.25 s) records a tap at the release
            // time; longer holds record nothing.
            if (!down && accelWasDown[source] && Time.time - accelPressedAt[source] <= tapMaxHold) taps.Add(Time.time);
            accelWasDown[source] = down;
        }

        void PushModes()
        {
            // Mode 0 is used when the BikeController is missing.
            int mode = bike ? bike.PedalMode : 0;
            // Just sound. The character's pose is BikeRiderAnimation's job alone.
            if (audioRig != null) audioRig.SetMode(mode);
        }

        // -------- network sync ---------------------------------------------------------

        ZDOID RiderId()
        {
            // Returns ZDOID.None when the network view is absent or not yet valid, so callers
            // treat the bike as free.
            ZDO z = _znv && _znv.IsValid() ? _znv.GetZDO() : null;
            return z == null ? ZDOID.None : z.GetZDOID(RiderVar);
        }

        void SyncTick(float dt)
        {
            if (_znv == null || !_znv.IsValid()) return;
            _syncTimer -= dt;
            if (_syncTimer > 0f) return;
            // The timer is reset to a fixed 0.3 s rather than having the overshoot carried over,
            // so passes happen at most about three times a second.
            _syncTimer = 0.3f;

            ZDO z = _znv.GetZDO();
            // Only the rider's own client holds a non-null rider that equals the local player;
            // remote riders are tracked in the field too, but this stays false for them.
            bool localOnBike = rider != null && rider == Player.m_localPlayer;

            // Interact()/Dismount() stamp RiderVar themselves; this frees a bike whose rider has
            // left. Owner only, so two clients can't fight over the same bike.
            if (_znv.IsOwner())
            {
                if (localOnBike)
                {
                    // The owner publishes speed and pedal mode only while its own player is
                    // riding; otherwise zeros are written so remote copies settle at rest.
                    z.Set(SpeedVar, bike ? bike.SignedSpeed : 0f);
                    z.Set(PedalVar, bike ? bike.PedalMode : 0);
                }
                else
                {
                    z.Set(SpeedVar, 0f);
                    z.Set(PedalVar, 0);
                }

                // This local ZDOID shadows the rider field; the field is reached as this.rider in
                // the branch below.
                ZDOID rider = z.GetZDOID(RiderVar);
                if (rider != ZDOID.None && !localOnBike)
                {
                    bool present = false;
                    foreach (Player p in Player.GetAllPlayers())
                        if (p != null && p.GetZDOID() == rider) { present = true; break; }

                    if (!present)
                    {
                        // Give the rider a few seconds to come back before freeing the bike.
                        if (_riderMissingSince < 0f) { _riderMissingSince = Time.time; return; }
                        // Five-second grace period. Example: a rider vanishes at t=10, the tick at
                        // 10 starts the timer, and the first tick after t=15 clears RiderVar so
                        // anyone can mount.
                        if (Time.time - _riderMissingSince > 5f) { z.Set(RiderVar, ZDOID.None); _riderMissingSince = -1f; return; }
                    }
                    else { _riderMissingSince = -1f; return; }
                }
                else { _riderMissingSince = -1f; return; }
            }
            else
            {
                ZDOID rider = z.GetZDOID(RiderVar);
                // RiderVar cleared by the owner: treat it as a dismount of the remote rider.
                if (rider == ZDOID.None)
                {
                    // Only a remote rider is released here; the local rider is left for the local
                    // Dismount path.
                    if (this.rider != null && this.rider != Player.m_localPlayer)
                    {
                        if (anim) { try { anim.OnDismounted(this.rider); } catch { /* ignore */ } }
                        this.rider = null;
                    }
                }
                else if (this.rider == null || this.rider.GetZDOID() != rider)
                {
                    foreach (Player p in Player.GetAllPlayers())
                        if (p != null && p.GetZDOID() == rider)
                        {
                            this.rider = p;
                            // Pose the remote rider on this client too.
                            if (anim) anim.OnMounted(p);
                            break;
                        }
                }
                // The remote rider's model is owned by that client; only the bike's state is mirrored.
                if (bike != null) bike.SetRemoteState(z.GetFloat(SpeedVar), z.GetInt(PedalVar));
            }
        }

        void LateUpdate()
        {
            // The camera is steered only for the local, actually attached rider.
            if (rider == null || rider != Player.m_localPlayer || !attached) return;
            UpdateCameraFollow(Time.deltaTime);
        }

        float lastCameraInput;

        void UpdateCameraFollow(float dt)
        {
            // Follow can be switched off in config (fallback on).
            if (!BikeConfig.CameraAutoFollow(true)) return;
            if (!GameTakesInput()) return;

            // Any mouse movement or right-stick deflection past 0.1 marks manual camera control
            // and suspends follow; it resumes after CameraFollowDelay (fallback 1 s) without
            // input.
            if (ZInput.GetMouseDelta().sqrMagnitude > 0.01f
                || Mathf.Abs(ZInput.GetJoyRightStickX(true)) > 0.1f
                || Mathf.Abs(ZInput.GetJoyRightStickY(true)) > 0.1f)
            {
                lastCameraInput = Time.time;
                return;
            }
            if (Time.time - lastCameraInput < BikeConfig.CameraFollowDelay(1f)) return;

            float speed = bike.SignedSpeed;
            // No follow below a signed speed of 2, which also excludes reversing.
            if (speed < 2f) return;

            Vector3 aim = Vector3.ProjectOnPlane(rider.GetLookDir(), Vector3.up);
            Vector3 facing = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (aim.sqrMagnitude < 0.0001f || facing.sqrMagnitude < 0.0001f) return;

            // The angle from look direction to bike facing; within 3 degrees the camera is left
            // alone to avoid jitter.
            float signedYaw = Vector3.SignedAngle(aim, facing, Vector3.up);
            if (Mathf.Abs(signedYaw) < 3f) return;

            // A frame-rate-independent fraction that grows with speed and is saturated at speed 7.
            // Example: speed 7, dt 0.02 gives 1 - e^-0.036 ≈ 0.035, so a 30 degree error becomes a
            // step of about 1.06 passed to SetMouseLook.
            float strength = 1f - Mathf.Exp(-1.8f * dt * Mathf.Clamp01((speed - 2f) / 5f));
            float step = signedYaw * strength;
            if (Mathf.Abs(step) > 0.0005f) rider.SetMouseLook(new Vector2(step, 0f));
        }

        void OnBikeCrashed(float speed)
        {
            // Crashes count only for the local attached rider; remote copies of the bike ignore
            // the event.
            if (rider == null || rider != Player.m_localPlayer || !attached) return;
            // The player and heading are captured first because Dismount clears the rider field.
            Player knocked = rider;
            Vector3 heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Dismount(false);
            try
            {
                // Launch from the seat so it reads as being thrown forward off the bike.
                knocked.transform.position = (seatPoint != null ? seatPoint.position : transform.position)
                                             + heading * 0.5f + Vector3.up * 0.4f;
                // Forward push is 0.45 of the crash speed, capped at 9, plus 4 upward. Example: a
                // crash at 12 gives 5.4; at 30 it is capped at 9.
                knocked.ForceJump(heading * Mathf.Min(speed * 0.45f, 9f) + Vector3.up * 4f, false);
                knocked.Stagger(-heading);
                knocked.Message(MessageHud.MessageType.Center, "Wipeout!");
            }
            catch (System.Exception ex) { ValheimBikePlugin.Log?.LogWarning("Crash knock-off failed: " + ex.Message); }
        }

        // -------- interaction ---------------------------------------------------------

        string Hoverable.GetHoverName() => hoverName;
        float Hoverable.GetHoverOffset() => 0f;

        string Hoverable.GetHoverText()
        {
            // Any rider, local or remote as mirrored by SyncTick, marks the bike occupied.
            if (rider) return hoverName + " (occupied)";
            // Reflect the user's rebinds in the prompt.
            string key = "E";
            try
            {
                if (ZInput.instance != null)
                {
                    // Uses the gamepad Use binding while a gamepad is active, otherwise the
                    // keyboard one; the fallback "E" remains if lookup fails or returns empty.
                    string bound = ZInput.instance.GetBoundKeyString(ZInput.IsGamepadActive() ? "JoyUse" : "Use", true);
                    if (!string.IsNullOrEmpty(bound)) key = bound;
                }
            }
            catch { /* ignore */ }
            return hoverName + "\n[<color=yellow><b>" + key + "</b></color>] Ride";
        }

        bool Interactable.Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Long-press interactions, occupied bikes, bikes without a seat, non-players, other
            // clients' players and dead players are refused.
            if (hold || rider || seatPoint == null || player == null || player != Player.m_localPlayer || player.IsDead()) return false;

            // Suppress interaction briefly after a dismount so the same press can't re-mount.
            if (Time.time - dismountedAt < 0.4f) return false;
            // Another bike already carries this player - one rider per client at a time.
            if (RiddenBy(player) != null) return false;
            // The ZDO tells everybody who is on the bike, so refuse to hijack it from them.
            if (RiderId() != ZDOID.None && rider == null) return false;

            rider = player;
            // Rider colliders are collected before Ignore(true) because Ignore does nothing while
            // riderCols is null; the BikeController gets the same array.
            riderCols = player.GetComponentsInChildren<Collider>(true);
            if (bike) bike.riderColliders = riderCols;
            Ignore(true);

            player.AttachStart(Seat(), gameObject, hideWeaponsWhileRiding, false, false,
                               "attach_chair", Vector3.zero, null);
            // If AttachStart did not attach, the collider exemptions and rider are rolled back so
            // the bike stays free.
            attached = player.IsAttached();
            if (!attached)
            {
                Debug.LogError("ValheimBike: Player.AttachStart did not attach the rider.", this);
                rider = null; Ignore(false); riderCols = null;
                return false;
            }

            // Input history from before the mount is wiped so old taps or a held hop can't fire on
            // the first ridden frame.
            taps.Clear();
            for (int i = 0; i < accelWasDown.Length; i++) accelWasDown[i] = false;
            hopWasHeld = false;
            hopCharge = 0f;
            mountedAt = Time.time;
            // Treats the mount as fresh camera input, so auto-follow waits its delay before
            // turning the view.
            lastCameraInput = Time.time;

            if (_znv && _znv.IsValid())
            {
                try
                {
                    // Ownership is claimed first so this client becomes the one SyncTick treats as
                    // owner, and the RiderVar write tells every client who is riding.
                    _znv.ClaimOwnership();
                    _znv.GetZDO().Set(RiderVar, player.GetZDOID());
                }
                catch { /* ignore */ }
            }

            if (anim) anim.OnMounted(player);
            if (radio != null) radio.OnMounted();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        bool Interactable.UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Tears down in order: animation, sound, radio, network record, input, collider
        /// exemptions, the attach, then the optional move to the dismount point. Safe to call with
        /// no rider, where it only resets the flags.
        /// </summary>
        public void Dismount(bool move)
        {
            Player player = rider;
            if (!player) { rider = null; attached = false; return; }
            // A destroyed player object skips the animation hook, the ZDO release, AttachStop and
            // the move, but the local state is still cleared.
            bool alive = player && player.gameObject;

            if (anim && alive) { try { anim.OnDismounted(player); } catch { /* ignore */ } }
            if (audioRig != null) audioRig.SetMode(0);
            if (radio != null) { try { radio.OnDismounted(); } catch { /* ignore */ } }

            // Release the bike for other players.
            if (_znv && _znv.IsValid() && alive)
            {
                try { _znv.ClaimOwnership(); _znv.GetZDO().Set(RiderVar, ZDOID.None); } catch { /* ignore */ }
            }

            rider = null;
            // Interact refuses mounts for 0.4 s after this stamp.
            dismountedAt = Time.time;
            hopWasHeld = false;
            hopCharge = 0f;
            if (bike)
            {
                bike.ClearInput();
                bike.riderColliders = null;
            }
            // Must run before riderCols is cleared further down, since Ignore needs both collider
            // arrays to restore collisions.
            Ignore(false);

            if (attached)
            {
                attached = false;
                if (alive) try
                {
                    // AttachStop is called only if the player is still attached; Update reaches
                    // here with the attach already dropped when something else released it.
                    if (player.IsAttached()) player.AttachStop();
                }
                catch (System.Exception e) { Debug.LogWarning("ValheimBike: AttachStop skipped (" + e.Message + ")"); }
            }

            // Skipped while the application is quitting.
            if (move && !s_quitting && alive && dismountPoint)
                player.transform.SetPositionAndRotation(dismountPoint.position, Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            riderCols = null;
            taps.Clear();
        }

        /// <summary>
        /// Turns collision off or on for every pair of bike and rider colliders; destroyed entries
        /// are skipped.
        /// </summary>
        void Ignore(bool value)
        {
            if (bikeCols == null || riderCols == null) return;
            foreach (Collider a in bikeCols)
                foreach (Collider b in riderCols)
                    if (a && b) Physics.IgnoreCollision(a, b, value);
        }

        /// <summary>
        /// Returns the first descendant, in hierarchy order and including inactive ones, whose name
        /// matches any of the given names, or null when none match.
        /// </summary>
        Transform Find(Transform v, params string[] names)
        {
            if (v) return v;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                foreach (string n in names) if (t.name == n) return t;
            return null;
        }
    }
}

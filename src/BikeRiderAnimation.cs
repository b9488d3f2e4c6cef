/*
 * Drives a mounted player's humanoid rig from the bike in two stages each frame. OnMounted picks
 * the player's Animator, caches its bones, fills the idle, start, pedal and stop clip slots from
 * the bundle, builds a PlayableGraph whose mixer feeds that Animator, and computes a seat-height
 * correction; OnDismounted, OnDisable and OnDestroy undo this. Update runs a four-state ride
 * machine from bike speed, pedalling and air time, cross-fades the mixer toward the matching clip,
 * and sets every clip time by hand, with the pedal clip following the crank phase. ApplyPose then
 * runs once per frame, from LateUpdate or the static PoseActiveRiders, and hands a RiderPoseFrame
 * to RiderPoseSolver.
 */
namespace ValheimBikeMod
{
    using System.Collections.Generic;
    using System.Text;
    using UnityEngine;
    using UnityEngine.Animations;
    using UnityEngine.Playables;

    /// <summary>
    /// One script, on the bike prefab, that puts a rider on the bicycle:
    ///
    ///   1. Clips + mixing. An idle, a start, a pedal loop and a stop clip are found in the bundle by
    ///      name fragment and cross-faded on a PlayableGraph by what the bike is doing. The pedal
    ///      loop is not played by wall time but driven by the crank phase.
    ///   2. The pose. After the animator has run, a procedural layer puts the feet on the pedals,
    ///      the hands on the grips and turns the head toward the player's look, and adds body motion
    ///      (crouch on hop charge and landing, sprint hip offset, wheelie and stoppie lean, foot down
    ///      at a stop).
    /// </summary>
    public sealed class BikeRiderAnimation : MonoBehaviour
    {
        /// <summary>
        /// Added to the crank-driven loop fraction in PedalClipTime, so a crank phase of "left
        /// pedal at the bottom" lands on this point of the clip.
        /// </summary>
        [Tooltip("Normalised loop time (0..1) at which the LEFT foot is at the bottom of the stroke.")]
        [Range(0f, 1f)]
        public float loopLeftBottomTime;

        // Clip fragments, lower-cased substrings used to find the clips in the bundle.
        // They are matched in this order: pedal loop, start, stop, idle.
        /// <summary>Pose the rider holds while standing still.</summary>
        [Header("Clips (lower-case name fragments)")]
        public string idleFragment = "start_idle";

        /// <summary>Pose played when starting from a stop.</summary>
        public string startFragment = "to_riding";

        /// <summary>The looping pedalling cycle.</summary>
        public string loopFragment = "pedal_seated_loop";

        /// <summary>Pose played when slowing to a stop.</summary>
        public string stopFragment = "to_stop";

        /// <summary>
        /// Crank revolutions contained in one play-through of the pedal clip. The clip time follows
        /// the crank phase instead of wall time, so faster pedalling moves the legs faster and a
        /// still crank holds the pose.
        /// </summary>
        [Header("Pedal loop timing")]
        [Tooltip("Crank revolutions contained in one play-through of the pedal loop.")]
        [Min(0.5f)] public float revolutionsPerLoop = 2f;

        /// <summary>
        /// The whole graph output and the pose-layer weights ramp from 0 to 1 over this many
        /// seconds after mounting; at 0.3 s and dt 0.016 each frame adds about 0.053.
        /// </summary>
        [Header("Blending")]
        [Min(0.01f)] public float mountBlendTime = 0.3f;
        /// <summary>
        /// Seconds for a mixer input to go fully in or out. The start clip also hands over to the
        /// pedal loop this much scaled clip time before its end, so the fade completes as the clip
        /// finishes.
        /// </summary>
        [Min(0.01f)] public float crossFade = 0.25f;
        /// <summary>
        /// Multiplies dt when advancing the start and stop clip times, so these clips play faster
        /// than authored.
        /// </summary>
        [Min(0.1f)] public float startClipSpeed = 1.35f;
        [Min(0.1f)] public float stopClipSpeed = 1.25f;

        /// <summary>
        /// Riding switches to Stopping (or Still) once the absolute speed stays under this for more
        /// than 0.25 s while on the ground and not pedalling.
        /// </summary>
        [Tooltip("Below this speed, with no pedalling, the rider puts a foot down.")]
        [Min(0f)] public float stopBelowSpeed = 0.45f;

        /// <summary>
        /// When off, ApplyPose only snaps the local player to the attach point and keeps the eye
        /// rotation.
        /// </summary>
        [Header("Pose layer")]
        public bool enablePoseLayer = true;
        /// <summary>
        /// The three IK weights are each scaled by the mount blend weight before reaching the
        /// solver.
        /// </summary>
        [Range(0f, 1f)] public float legIKWeight = 1f;
        [Range(0f, 1f)] public float armIKWeight = 1f;
        [Range(0f, 1f)] public float headLookWeight = 0.6f;
        /// <summary>
        /// Ankle offsets from the pedal are used both by the solver and by FitSeatHeight to find
        /// the bottom-of-stroke ankle position.
        /// </summary>
        public float ankleAbovePedal = 0.075f;
        public float ankleBehindPedal = 0.09f;
        public float kneeOutward = 0.08f;

        /// <summary>
        /// The solver receives this with the bike root's world Y as ground height for the foot-down
        /// pose.
        /// </summary>
        [Tooltip("Ankle height above the ground for the foot-down pose.")]
        public float standingAnkleHeight = 0.085f;

        /// <summary>
        /// Scaled by the foot-down amount, so it only slides the hips when a foot is being put
        /// down.
        /// </summary>
        [Tooltip("How far forward of the saddle the hips slide in the foot-down pose (m).")]
        public float footDownForward = 0.1f;

        /// <summary>
        /// Axes come from the lean pivot, or the bike root; the offset is scaled by the visual's
        /// sprint weight.
        /// </summary>
        [Header("GTA body motion")]
        [Tooltip("Hip offset when sprinting out of the saddle (bike space: x right, y up, z forward).")]
        public Vector3 sprintHipOffset = new Vector3(0f, 0.15f, 0.14f);
        /// <summary>
        /// Torso lean values are in degrees; wheelie lean applies for positive normalised wheelie,
        /// stoppie lean for negative.
        /// </summary>
        public float sprintTorsoLean = 14f;
        public float hopCrouchDepth = 0.15f;
        public float wheelieTorsoLean = -16f;
        public float stoppieTorsoLean = 12f;

        /// <summary>
        /// Gates every message sent through Log.
        /// </summary>
        public bool logVerbose = true;

        /// <summary>
        /// Slot indices shared by the mixer inputs and the clip, weight, time and playable arrays.
        /// </summary>
        private const int IDLE = 0;
        private const int START = 1;
        private const int PEDAL = 2;
        private const int STOP = 3;
        private const int COUNT = 4;

        /// <summary>
        /// Ride states map to clip slots explicitly in Update, not by their numeric values.
        /// </summary>
        private enum Ride
        {
            Still = 0,
            Starting = 1,
            Riding = 2,
            Stopping = 3,
        }

        /// <summary>
        /// Instances with a mounted rider; entries are added in OnMounted, removed in OnDismounted,
        /// and destroyed ones are dropped by PoseActiveRiders.
        /// </summary>
        private static readonly List<BikeRiderAnimation> s_active = new List<BikeRiderAnimation>();

        private BikeController _bike;
        private BikeVisualController _visual;
        private BikeMountController _mount;
        private Transform _leftGrip;
        private Transform _rightGrip;

        private Player _player;
        private bool _isLocal;
        private Animator _rider;
        /// <summary>
        /// Animator settings saved on mount and written back on dismount.
        /// </summary>
        private AnimatorUpdateMode _oldUpdateMode;
        private AnimatorCullingMode _oldCulling;
        private RiderBones _bones;
        /// <summary>
        /// Metres added to the configured hip height, measured once per mount by FitSeatHeight.
        /// </summary>
        private float _autoHipAdjust;

        private PlayableGraph _graph;
        private AnimationPlayableOutput _output;
        private AnimationMixerPlayable _mixer;
        private readonly AnimationClipPlayable[] _playables = new AnimationClipPlayable[COUNT];
        private readonly AnimationClip[] _clips = new AnimationClip[COUNT];
        private readonly float[] _weights = new float[COUNT];
        private readonly float[] _times = new float[COUNT];
        /// <summary>
        /// Both fields persist across frames so PedalClipTime can integrate crank motion as a
        /// signed per-frame delta.
        /// </summary>
        private float _pedalPhase;   // crank phase at the last pose
        private float _pedalTurns;   // crank turns into the pedal loop
        private bool _graphReady;
        /// <summary>
        /// Overall mount blend, 0 at mount and rising toward 1 in Update.
        /// </summary>
        private float _outputWeight;

        private Ride _state;
        private float _stateTime;
        /// <summary>
        /// How long the slow, unpedalled condition has held while Riding; reset on every state
        /// change.
        /// </summary>
        private float _slowTime;

        /// <summary>
        /// Body-motion values are mostly 0..1; _leanFB follows the bike's lean input.
        /// </summary>
        private float _crouch;
        private float _crouchVel;
        private float _landingDip;
        private float _hopExtend;
        private float _leanFB;

        private float _lookYaw;
        private float _lookYawVel;
        private float _lookPitch;
        private float _lookPitchVel;
        /// <summary>
        /// Look direction last handed to the solver, after yaw and pitch smoothing.
        /// </summary>
        private Vector3 _smoothedLook = Vector3.forward;
        /// <summary>
        /// Frame number of the last pose, so ApplyPose runs once per frame whichever caller reaches
        /// it first.
        /// </summary>
        private int _posedFrame = -1;

        public bool HasRider => _player != null;

        private void Awake()
        {
            // The grip points are found by exact child name among all descendants, inactive ones
            // included; a missing grip falls back to a computed point in ApplyPose.
            _bike = GetComponent<BikeController>();
            _visual = GetComponent<BikeVisualController>();
            _mount = GetComponent<BikeMountController>();
            _leftGrip = FindChild("LeftHand_Point");
            _rightGrip = FindChild("RightHand_Point");
        }

        public void OnMounted(Player p)
        {
            // Clears any previous rider first, so event handlers are not attached twice and an old
            // graph is destroyed.
            OnDismounted(null);
            _player = p;
            _isLocal = p == Player.m_localPlayer;
            _rider = PickAnimator(p);
            // Returning here leaves _player set with no Animator; the next Update sees that and
            // dismounts.
            if (_rider == null) {
                Log("OnMounted: no Animator on player.");
                return;
            }

            // AlwaysAnimate keeps the rig posed when off screen; Normal update mode is also
            // reasserted each Update, matching the graph's game-time clock.
            _oldCulling = _rider.cullingMode;
            _rider.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _oldUpdateMode = _rider.updateMode;
            _rider.updateMode = AnimatorUpdateMode.Normal;

            _bones = RiderBones.FromAnimator(_rider);
            // Without a valid bone set the pose layer is skipped, but clips may still play.
            if (_bones == null || !_bones.Valid)
                Log("rider Animator is not humanoid (isHuman=" + _rider.isHuman + ") - pose layer disabled.");

            ResolveClips();
            // The graph needs a pedal clip (other empty slots reuse it) and a humanoid Animator.
            if (_clips[PEDAL] != null && _rider.isHuman)
                BuildGraph();
            else
                Log("no usable pedal clip - rider will keep Valheim's sitting pose.");

            // Mounting a bike already above 1.2 goes straight to Riding and skips the start clip.
            float speed = _bike ? _bike.SignedSpeed : 0f;
            Enter(speed > 1.2f ? Ride.Riding : Ride.Still);
            _outputWeight = 0f;
            _crouch = _landingDip = _hopExtend = 0f;
            _lookYaw = _lookPitch = _lookYawVel = _lookPitchVel = 0f;
            // Run after the bones are cached, because it reads the current thigh and hip
            // positions.
            _autoHipAdjust = FitSeatHeight();

            if (_bike != null) {
                _bike.Hopped += OnHopped;
                _bike.Landed += OnLanded;
            }
            // The Contains check keeps the static list free of duplicates on a remount.
            if (!s_active.Contains(this))
                s_active.Add(this);
        }

        private void ResolveClips()
        {
            // Slots are cleared so a remount never keeps clips from an earlier bundle scan.
            for (int i = 0; i < COUNT; i++)
                _clips[i] = null;

            var found = new StringBuilder();
            if (ValheimBikePlugin.RiderClips != null) {
                foreach (AnimationClip clip in ValheimBikePlugin.RiderClips) {
                    if (clip == null) continue;
                    string lower = clip.name.ToLowerInvariant();
                    found.Append(clip.name).Append(clip.isHumanMotion ? "(humanoid) " : "(GENERIC!) ");
                    // The else-if order decides clips that match several fragments: the pedal loop
                    // wins, then start, stop and idle. A later clip matching the same slot
                    // replaces an earlier one.
                    if (lower.Contains(loopFragment)) _clips[PEDAL] = clip;
                    else if (lower.Contains(startFragment)) _clips[START] = clip;
                    else if (lower.Contains(stopFragment)) _clips[STOP] = clip;
                    else if (lower.Contains(idleFragment)) _clips[IDLE] = clip;
                }
            }
            // Idle falls back to the pedal clip; empty start and stop slots are handled by
            // UpdateState, which skips those states.
            if (_clips[IDLE] == null)
                _clips[IDLE] = _clips[PEDAL];

            Log(string.Format("clips: {0}-> idle:{1} start:{2} pedal:{3} stop:{4}",
                found, Name(_clips[IDLE]), Name(_clips[START]), Name(_clips[PEDAL]), Name(_clips[STOP])));
            // Logged because the humanoid Animator needs humanoid clips to drive the rig.
            if (_clips[PEDAL] != null && !_clips[PEDAL].isHumanMotion)
                Log("!! the pedal clip is not humanoid - rebuild the avatars (Valheim Bike > Build UE5 Mannequin Avatar) and the bundle.");
        }

        private void BuildGraph()
        {
            // Destroys any earlier graph first so only one graph feeds the Animator.
            DestroyGraph();
            _graph = PlayableGraph.Create("ValheimBikeRider_" + _rider.GetInstanceID());
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            _output = AnimationPlayableOutput.Create(_graph, "bike", _rider);
            _mixer = AnimationMixerPlayable.Create(_graph, COUNT);
            _output.SetSourcePlayable(_mixer);
            // The output starts silent; Update raises it with _outputWeight.
            _output.SetWeight(0f);

            for (int i = 0; i < COUNT; i++) {
                // Empty slots reuse the pedal clip so every mixer input holds a valid playable.
                AnimationClip clip = _clips[i] ?? _clips[PEDAL];
                _playables[i] = AnimationClipPlayable.Create(_graph, clip);
                _playables[i].SetApplyFootIK(false);
                _playables[i].SetApplyPlayableIK(false);
                // Speed 0 freezes each clip's own clock; Update sets every time explicitly with
                // SetTime.
                _playables[i].SetSpeed(0d);
                _mixer.ConnectInput(i, _playables[i], 0);
                _weights[i] = 0f;
                _times[i] = 0f;
                _mixer.SetInputWeight(i, 0f);
            }
            _graph.Play();
            _graphReady = true;
            Log(string.Format("PlayableGraph built on '{0}' (humanoid={1}).", _rider.name, _rider.isHuman));
        }

        /// <summary>Hip height correction so the rider's leg just reaches the bottom pedal.</summary>
        private float FitSeatHeight()
        {
            // No correction without bones, a seat point or a crank on the visual.
            if (_bones == null || !_bones.Valid || _mount == null || _mount.seatPoint == null ||
                _visual == null || !_visual.HasCrank)
                return 0f;

            Vector3 up = transform.up;
            Vector3 forward = transform.forward;
            Vector3 hipToThigh = _bones.lThigh.position - _bones.hips.position;
            // How far the thigh joint sits below the hips along bike up, so the thigh is placed
            // that far below the target hip point.
            float thighDrop = Mathf.Max(0f, -Vector3.Dot(hipToThigh, up));
            Vector3 thigh = _mount.seatPoint.position + up * (BikeConfig.SeatHipHeight(0.1f) - thighDrop);
            // Ankle target at the bottom of the stroke: axle minus pedal radius, raised and pulled
            // back by the ankle offsets.
            Vector3 bottomAnkle = _visual.CrankAxle - up * _visual.PedalRadius + up * ankleAbovePedal - forward * ankleBehindPedal;
            float reach = Vector3.Distance(thigh, bottomAnkle);
            float usableLeg = _bones.legLength * 0.95f;
            // Positive when the leg is longer than the reach. Example: leg 0.9 gives usable 0.855;
            // reach 0.95 gives -0.095, lowering the hips 9.5 cm. The range is clamped to
            // -0.25..0.2 m.
            float adjust = Mathf.Clamp(-(reach - usableLeg), -0.25f, 0.2f);
            Log(string.Format("seat fit: leg {0:0.00} m, hip-to-bottom-pedal {1:0.00} m -> hip height adjust {2:+0.00;-0.00} m",
                _bones.legLength, reach, adjust));
            return adjust;
        }

        private void Update()
        {
            if (_player == null) return;
            if (_rider == null) {
                OnDismounted(null);
                return;
            }
            // Reapplied every frame because other code may change the Animator's update mode while
            // mounted.
            if (_rider.updateMode != AnimatorUpdateMode.Normal)
                _rider.updateMode = AnimatorUpdateMode.Normal;

            float dt = Time.deltaTime;
            // Refreshes the visual first so crank phase and speed-based state use this frame's
            // values.
            if (_visual) _visual.EnsureUpdated();
            UpdateState(dt);
            UpdateBodyMotion(dt);
            _outputWeight = Mathf.MoveTowards(_outputWeight, 1f, dt / mountBlendTime);

            // Without a graph, state and body motion still update for the pose layer.
            if (!_graphReady || !_graph.IsValid()) return;

            _output.SetWeight(_outputWeight);
            int target = _state == Ride.Still ? IDLE
                : _state == Ride.Starting ? START
                : _state == Ride.Riding ? PEDAL
                : STOP;
            // Linear fade: crossFade 0.25 and dt 0.02 give a step of 0.08, so a full swap takes
            // 0.25 s. The 0.02 floor keeps the step finite.
            float step = dt / Mathf.Max(0.02f, crossFade);
            for (int i = 0; i < COUNT; i++) {
                _weights[i] = Mathf.MoveTowards(_weights[i], i == target ? 1f : 0f, step);
                _mixer.SetInputWeight(i, _weights[i]);
            }

            // Idle loops on wall time and keeps running while faded out.
            AdvanceLoop(IDLE, dt);
            // Start and stop times advance only in their own state and hold at the clip end; Enter
            // resets them to 0.
            _times[START] = Mathf.Min(_times[START] + (_state == Ride.Starting ? dt * startClipSpeed : 0f), Length(START));
            _times[STOP] = Mathf.Min(_times[STOP] + (_state == Ride.Stopping ? dt * stopClipSpeed : 0f), Length(STOP));
            _times[PEDAL] = PedalClipTime();

            // Needed because every clip playable has speed 0.
            for (int i = 0; i < COUNT; i++) {
                if (_playables[i].IsValid())
                    _playables[i].SetTime(_times[i]);
            }
        }

        private void UpdateState(float dt)
        {
            _stateTime += dt;
            float speed = _bike ? _bike.SignedSpeed : 0f;
            bool pedalling = _bike && _bike.PedalMode > 0;
            bool inAir = _bike && _bike.InAir;

            switch (_state) {
                case Ride.Still:
                    // Thresholds: leave Still above 1.2, finish Starting above 4, return from
                    // Stopping above 1.5; each state also yields to air time.
                    if (inAir || speed > 1.2f) {
                        Enter(Ride.Riding);
                        return;
                    }
                    if (pedalling)
                        Enter(_clips[START] != null ? Ride.Starting : Ride.Riding);
                    break;

                case Ride.Starting:
                    // Example: a 1.0 s start clip with crossFade 0.25 and speed 1.35 hands off at
                    // 0.6625 s of clip time.
                    if (inAir || speed > 4f || _times[START] >= Length(START) - crossFade * startClipSpeed) {
                        Enter(Ride.Riding);
                        return;
                    }
                    // The 0.35 s grace lets the bike begin moving before a brief pedal tap is
                    // cancelled.
                    if (!pedalling && speed < 0.3f && _stateTime > 0.35f)
                        Enter(Ride.Still);
                    break;

                case Ride.Riding:
                    // Rolling backward faster than 0.3 on the ground drops straight to Still.
                    if (!inAir && speed < -0.3f) {
                        Enter(Ride.Still);
                        return;
                    }
                    if (!pedalling && !inAir && Mathf.Abs(speed) < stopBelowSpeed) {
                        _slowTime += dt;
                        // The 0.25 s hold stops short slow moments from triggering the stop clip.
                        if (_slowTime > 0.25f)
                            Enter(_clips[STOP] != null ? Ride.Stopping : Ride.Still);
                    } else {
                        _slowTime = 0f;
                    }
                    break;

                case Ride.Stopping:
                    if (inAir || speed > 1.5f || pedalling) {
                        Enter(Ride.Riding);
                        return;
                    }
                    // Works because the stop time is clamped to exactly Length(STOP).
                    if (_times[STOP] >= Length(STOP))
                        Enter(Ride.Still);
                    break;
            }
        }

        private void Enter(Ride s)
        {
            _state = s;
            _stateTime = 0f;
            _slowTime = 0f;
            // Rewinding here makes each entry play the transition clip from its first frame.
            if (s == Ride.Starting) _times[START] = 0f;
            if (s == Ride.Stopping) _times[STOP] = 0f;
        }

        private void UpdateBodyMotion(float dt)
        {
            float hopCharge = _mount ? _mount.HopCharge : 0f;
            bool inAir = _bike && _bike.InAir;
            // Crouch follows the larger of hop charge and a fixed 0.3 while airborne, damped over
            // about 0.08 s.
            float crouchTarget = Mathf.Max(hopCharge, inAir ? 0.3f : 0f);
            _crouch = Mathf.SmoothDamp(_crouch, crouchTarget, ref _crouchVel, 0.08f, float.PositiveInfinity, dt);
            // Landing dip decays from its set value to 0 in at most 0.35 s; hop extension from 1
            // in 0.25 s.
            _landingDip = Mathf.MoveTowards(_landingDip, 0f, dt / 0.35f);
            _hopExtend = Mathf.MoveTowards(_hopExtend, 0f, dt / 0.25f);
            // Lean follows the bike's lean input at 4 units per second.
            _leanFB = Mathf.MoveTowards(_leanFB, _bike ? _bike.LeanInput : 0f, dt * 4f);
        }

        private void OnHopped(float v)
        {
            // Setting extension and zeroing crouch and its velocity makes the hips spring up at
            // once instead of easing out of the crouch.
            _hopExtend = 1f;
            _crouch = 0f;
            _crouchVel = 0f;
        }

        private void OnLanded(float impact)
        {
            // Example: impact 3.5 gives 0.5; anything below 1.75 gives the 0.25 floor, and 7 or
            // more gives 1.
            _landingDip = Mathf.Clamp(impact / 7f, 0.25f, 1f);
        }

        private void AdvanceLoop(int i, float dt)
        {
            // Mathf.Repeat wraps the time into 0..clip length.
            _times[i] = Mathf.Repeat(_times[i] + dt, Length(i));
        }

        private float Length(int i)
        {
            // Returns 1 for missing or near-zero clips so divisions and wrapping stay finite; the
            // negated comparison also catches NaN.
            if (_clips[i] == null || !(_clips[i].length > 0.01f)) return 1f;
            return _clips[i].length;
        }

        /// <summary>Pedal clip time taken from the crank phase (wall time when the bike has no crank).</summary>
        private float PedalClipTime()
        {
            // Without a crank, the pedal loop advances on wall time like idle.
            if (_visual == null || !_visual.HasCrank)
                return Mathf.Repeat(_times[PEDAL] + Time.deltaTime, Length(PEDAL));

            // Phase is taken relative to the left-bottom phase, in 0..1.
            float phase = Mathf.Repeat(_visual.PedalPhase - _visual.LeftPedalBottomPhase, 1f);
            // The frame delta is wrapped into -0.5..0.5, so crossing 1 to 0 counts forward and
            // backpedalling rewinds. Example: 0.95 then 0.05 gives Repeat(-0.4,1)=0.6, minus 0.5
            // is +0.1 turn. Turns wrap at revolutionsPerLoop.
            _pedalTurns = Mathf.Repeat(_pedalTurns + Mathf.Repeat(phase - _pedalPhase + 0.5f, 1f) - 0.5f, revolutionsPerLoop);
            _pedalPhase = phase;
            // Example: 2 revolutions per loop, 0.5 turns and offset 0.1 give 0.35 of the clip
            // length.
            return Mathf.Repeat(loopLeftBottomTime + _pedalTurns / revolutionsPerLoop, 1f) * Length(PEDAL);
        }

        private void LateUpdate()
        {
            // Runs after the Animator has evaluated, so the procedural pose overrides the clip
            // pose.
            ApplyPose();
        }

        internal static void PoseActiveRiders()
        {
            // Walks backward so RemoveAt does not skip the next entry; the null check uses Unity's
            // destroyed-object test.
            for (int i = s_active.Count - 1; i >= 0; i--) {
                BikeRiderAnimation rider = s_active[i];
                if (rider == null)
                    s_active.RemoveAt(i);
                else
                    rider.ApplyPose();
            }
        }

        private void ApplyPose()
        {
            if (_posedFrame == Time.frameCount || _player == null || _rider == null) return;
            // Skips frames with zero delta time, where the damping calls would make no progress.
            if (Time.deltaTime <= 0f) return;
            _posedFrame = Time.frameCount;
            // Refreshes the visual so pedal, lean pivot and sprint values belong to this frame.
            if (_visual) _visual.EnsureUpdated();

            Vector3 look = _player.GetLookDir();
            Vector3 bikeFlat = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            // Needs a usable bike heading and look vector; otherwise the raw look direction is
            // used unchanged.
            if (bikeFlat.sqrMagnitude > 0.0001f && look.sqrMagnitude > 0.0001f) {
                Vector3 lookFlat = Vector3.ProjectOnPlane(look, Vector3.up);
                float yaw = Vector3.SignedAngle(bikeFlat, lookFlat.normalized, Vector3.up);
                // Pitch in degrees from the look's vertical component; the clamp keeps Asin inside
                // its domain.
                float pitch = Mathf.Asin(Mathf.Clamp(look.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                _lookYaw = Mathf.SmoothDampAngle(_lookYaw, yaw, ref _lookYawVel, 0.12f);
                _lookPitch = Mathf.SmoothDamp(_lookPitch, pitch, ref _lookPitchVel, 0.12f);
                // Rebuilds the look from the bike heading with the smoothed yaw and pitch, about
                // 0.12 s of lag each.
                look = Quaternion.AngleAxis(_lookYaw, Vector3.up) * Quaternion.AngleAxis(-_lookPitch, Vector3.right) * bikeFlat;
            }
            _smoothedLook = look;

            Transform eye = _player.m_eye;
            // The eye rotation is saved before the bones move and written back at both exits.
            Quaternion eyeRotation = eye != null ? eye.rotation : Quaternion.identity;

            Transform attach = _mount ? _mount.AttachPoint : null;
            // Only the local player is snapped to the attach point each frame while attached.
            if (_isLocal && attach != null && _player.IsAttached())
                _player.transform.SetPositionAndRotation(attach.position, attach.rotation);

            if (!enablePoseLayer || _bones == null || !_bones.Valid) {
                if (eye != null) eye.rotation = eyeRotation;
                return;
            }

            // Axes come from the lean pivot when there is one, so the pose leans with the frame.
            Transform frameRoot = _visual && _visual.LeanPivot ? _visual.LeanPivot : transform;
            Vector3 forward = frameRoot.forward;
            Vector3 up = frameRoot.up;
            Vector3 right = frameRoot.right;
            float weight = _outputWeight;
            float sprint = _visual ? _visual.SprintWeight : 0f;
            // 25 degrees counts as full wheelie: 12.5 gives 0.5; negative values mean a stoppie;
            // clamped to ±1.
            float wheelie = _bike ? Mathf.Clamp(_bike.WheelieAngle / 25f, -1f, 1f) : 0f;
            // Crouch depth uses whichever is deeper, hop crouch or landing dip.
            float crouch = Mathf.Clamp01(Mathf.Max(_crouch, _landingDip));

            var frame = new RiderPoseFrame {
                bikeForward = forward,
                bikeUp = up,
                bikeRight = right,
                leanRightDeg = _visual ? _visual.LeanRightDeg : 0f,
                anchorWeight = weight,
                groundHeight = transform.position.y,
                ankleHeight = standingAnkleHeight,
                ankleAbovePedal = ankleAbovePedal,
                ankleBehindPedal = ankleBehindPedal,
                kneeOutward = kneeOutward,
                armWeight = armIKWeight * weight,
                lookDirection = _smoothedLook,
                lookWeight = headLookWeight * weight
            };

            Vector3 seat = _mount && _mount.seatPoint ? _mount.seatPoint.position : transform.position + up;
            float hipHeight = BikeConfig.SeatHipHeight(0.1f) + _autoHipAdjust;
            // Hip target: seat plus hip height, plus sprint offset, minus crouch depth, plus 6 cm
            // at full hop extension, and moved back up to 6 cm in a wheelie.
            frame.hipTarget = seat + up * hipHeight
                + (right * sprintHipOffset.x + up * sprintHipOffset.y + forward * sprintHipOffset.z) * sprint
                - up * (hopCrouchDepth * crouch)
                + up * (0.06f * _hopExtend)
                - forward * (0.06f * Mathf.Max(0f, wheelie));

            // Foot-down amount: full on the idle clip, ramping in late in the stop clip and out early in the start clip.
            float footDown = _weights[IDLE];
            // Stopping ramps the foot down from 35 to 85 percent of the clip: at 60 percent it is
            // 0.5.
            if (_state == Ride.Stopping)
                footDown = Mathf.Max(footDown, Mathf.Clamp01((_times[STOP] / Length(STOP) - 0.35f) / 0.5f));
            // Starting lifts the foot over the first 60 percent of the clip: at 30 percent it is
            // 0.5.
            if (_state == Ride.Starting)
                footDown = Mathf.Max(footDown, 1f - Mathf.Clamp01(_times[START] / Length(START) / 0.6f));
            footDown = Mathf.Clamp01(footDown);
            frame.footDownWeight = footDown;
            frame.hipTarget += forward * (footDownForward * footDown);

            frame.torsoLeanDeg = sprintTorsoLean * sprint + 10f * crouch
                + (wheelie > 0f ? wheelieTorsoLean * wheelie : stoppieTorsoLean * -wheelie)
                + 8f * _leanFB;

            frame.leftPedal = _visual ? _visual.PedalPosition(true) : transform.position;
            frame.rightPedal = _visual ? _visual.PedalPosition(false) : transform.position;
            // At full foot-down the left leg leaves the pedal entirely; the right keeps 60 percent
            // of its pedal weight.
            frame.leftLegWeight = legIKWeight * weight * (1f - footDown);
            frame.rightLegWeight = legIKWeight * weight * (1f - footDown * 0.4f);
            // Missing grip points fall back to half a metre ahead and 0.2 m to either side at one
            // unit above the root.
            frame.leftGrip = _leftGrip ? _leftGrip.position : transform.position + up + forward * 0.5f - right * 0.2f;
            frame.rightGrip = _rightGrip ? _rightGrip.position : transform.position + up + forward * 0.5f + right * 0.2f;

            RiderPoseSolver.Apply(_bones, in frame);

            if (eye != null) eye.rotation = eyeRotation;
        }

        /// <summary>
        /// Each step tolerates a rider already cleared, so mount, disable and destroy all call
        /// this; the argument is not read.
        /// </summary>
        public void OnDismounted(Player p)
        {
            if (_bike != null) {
                _bike.Hopped -= OnHopped;
                _bike.Landed -= OnLanded;
            }
            s_active.Remove(this);
            DestroyGraph();
            // Settings are written back only if the Animator still exists.
            if (_rider != null) {
                _rider.cullingMode = _oldCulling;
                _rider.updateMode = _oldUpdateMode;
            }
            _rider = null;
            _player = null;
            _isLocal = false;
            _bones = null;
            _state = Ride.Still;
        }

        private void DestroyGraph()
        {
            _graphReady = false;
            // IsValid guards against destroying a graph that was never built or is already gone.
            if (_graph.IsValid())
                _graph.Destroy();
        }

        private void OnDisable()
        {
            OnDismounted(null);
        }

        private void OnDestroy()
        {
            OnDismounted(null);
        }

        /// <summary>The player's humanoid Animator, else the one on "Visual", else the first found.</summary>
        private static Animator PickAnimator(Player p)
        {
            if (p == null) return null;
            Animator fallback = null;
            // Inactive children are included; the first humanoid wins at once, otherwise the first
            // Animator found, replaced by one named "Visual".
            foreach (Animator animator in p.GetComponentsInChildren<Animator>(true)) {
                if (animator == null) continue;
                if (animator.isHuman) return animator;
                if (fallback == null || animator.transform.name == "Visual")
                    fallback = animator;
            }
            return fallback;
        }

        private Transform FindChild(string childName)
        {
            foreach (Transform child in GetComponentsInChildren<Transform>(true)) {
                if (child.name == childName) return child;
            }
            return null;
        }

        private static string Name(Object o)
        {
            // Uses Unity's implicit bool, so destroyed objects print "-" too.
            if (!o) return "-";
            return o.name;
        }

        private void Log(string message)
        {
            if (!logVerbose) return;
            // Uses the plugin logger when set, otherwise Unity's console, with the same prefix.
            if (ValheimBikePlugin.Log != null) {
                ValheimBikePlugin.Log.LogInfo("[BikeRiderAnimation] " + message);
                return;
            }
            Debug.Log("[BikeRiderAnimation] " + message);
        }
    }
}

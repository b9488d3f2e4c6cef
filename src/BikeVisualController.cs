/*
 * Animates a bike model from the motion of its own transform and the state read from the
 * BikeController on the same object. Awake finds the parts by name, moves every child under a lean
 * pivot, and measures the wheel radius and crank circle from the rest pose. EnsureUpdated then
 * runs at most once per frame, either from Update or from any caller that needs fresh positions.
 * Each run derives forward travel, pedal phase, cadence, sprint blend, lean and sprint rock, then
 * rolls the wheels, places the pedals and crank in the leaned frame, and turns the handlebars.
 * Bars, pedals and crank are reset to captured rest rotations each frame, so their rotations are
 * set absolutely rather than accumulated.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace ValheimBikeMod
{
    /// <summary>
    /// Rolls the wheels and spins the cranks / pedals by distance travelled, steers the
    /// handlebars, and owns the GTA-style lean of the whole chassis on a LEAN PIVOT node.
    ///
    /// Pedals orbit a horizontal axle at the midpoint between the two pedals' rest positions;
    /// the crank is rotated about the same axle. All children of the bike are re-parented
    /// under the lean node so the chassis can be leaned as one.
    /// </summary>
    [RequireComponent(typeof(BikeController))]
    [DefaultExecutionOrder(-40)]
    public sealed class BikeVisualController : MonoBehaviour
    {
        public Transform frontWheel;
        public Transform rearWheel;
        public Transform handleBars;

        /// <summary>
        /// Only the sign is read; any negative value reverses the crank, the level-phase target and
        /// the bottom-phase value.
        /// </summary>
        [Tooltip("Flip (-1) if the crank / pedals turn backwards when riding forward.")]
        public float crankDirection = 1f;
        /// <summary>
        /// Values at or below 0.01 fall back to measuring.
        /// </summary>
        [Tooltip("0 = measure from the wheel mesh at start-up.")]
        [Min(0f)] public float wheelRadiusOverride = 0f;

        [Range(0f, 45f)] public float maxSteerAngle = 30f;
        [Tooltip("Handlebar turn left at top speed, as a fraction of the standstill turn.")]
        [Range(0.1f, 1f)] public float highSpeedBarTurn = 0.45f;
        [Min(0.01f)] public float steerSmoothTime = 0.09f;

        [Header("Pedalling cadence")]
        [Tooltip("Metres travelled per crank revolution when pedalling (lower = legs spin faster).")]
        [Min(1f)] public float metresPerCrankRev = 11f;
        [Tooltip("Slowest cadence (rev/s) while pushing off from a standstill.")]
        [Min(0.1f)] public float minCadence = 0.7f;
        [Tooltip("Fastest cadence (rev/s) - caps how frantic the legs can look at speed.")]
        [Min(0.2f)] public float maxCadence = 1.4f;
        /// <summary>
        /// Largest phase change per second while easing toward a level crank.
        /// </summary>
        [Tooltip("Rev/s the pedals rotate to level when coasting.")]
        [Min(0f)] public float levelPedalSpeed = 0.35f;

        [Header("Lean (GTA style)")]
        [Tooltip("Scales the physically correct lean angle for the current speed and turn rate.")]
        [Range(0f, 1.5f)] public float leanScale = 0.8f;
        [Min(0.01f)] public float leanSmoothTime = 0.18f;
        /// <summary>
        /// Seconds for SprintWeight to cross the full 0 to 1 range.
        /// </summary>
        [Min(0.01f)] public float sprintBlendTime = 0.3f;

        public Transform pedalLeft;
        public Transform pedalRight;
        public Transform crank;
        public Transform LeanPivot { get; private set; }
        /// <summary>
        /// Crank revolutions in [0, 1); drives pedal placement, crank angle and sprint rock.
        /// </summary>
        public float PedalPhase { get; private set; }
        public float Cadence { get; private set; }
        /// <summary>
        /// Smoothed turn lean plus sprint rock.
        /// </summary>
        public float LeanRightDeg { get; private set; }
        public float SprintWeight { get; private set; }

        BikeController bike;
        /// <summary>
        /// Replaced in Awake; 0.37 is also the measuring fallback.
        /// </summary>
        float wheelRadius = 0.37f;
        int _lastUpdateFrame = -1; // run the visual update at most once per frame
        Vector3 lastPos;
        float steerAngle, steerVel;
        float leanDeg, leanVel;
        /// <summary>
        /// Seconds since pedalling last drove the phase; levelling waits for 0.25.
        /// </summary>
        float coastTime;

        /// <summary>
        /// Restored every frame before that frame's rotation is applied.
        /// </summary>
        Quaternion hbRestLocal, plRestLocal, prRestLocal, crankRestLocal; // baked from the prefab
        Vector3 crankRestPos;

        // Pedal orbit, measured from the pedals' rest poses at start-up.
        Vector3 _axleLocal;        // crank axle = midpoint between the pedals (bike space)
        float _pedalRadius;        // crank arm length, clamped to 0.05..0.6
        float _pedalBase;          // phase of the left pedal at rest
        float plSide, prSide;      // lateral offset of the left / right pedal from the axle
        /// <summary>
        /// True only when both pedals were found; gates all pedal and crank work.
        /// </summary>
        bool crankRig;

        void Awake()
        {
            bike = GetComponent<BikeController>();

            // Resolve keeps an inspector assignment; otherwise it takes the first transform, in
            // hierarchy order, that matches any listed name.
            frontWheel = Resolve(frontWheel, "FrontWheel", "Front_Wheel");
            rearWheel = Resolve(rearWheel, "RearWheel", "BacktWheel", "BackWheel", "Rear_Wheel");
            handleBars = Resolve(handleBars, "HandleBars", "Handlebars", "Handle_Bars");
            crank = Resolve(crank, "Crank");
            pedalLeft = Resolve(pedalLeft, "Pedal left", "PedalLeft", "Pedal_Left", "LeftFoot_Point");
            pedalRight = Resolve(pedalRight, "PedalRight", "Pedal right", "Pedal_Right", "RightFoot_Point");

            // The pivot is still identity here, so the world positions measured below match
            // unleaned bike space.
            BuildLeanPivot();
            // Starting from the current position makes the first frame's travel zero.
            lastPos = transform.position;

            if (handleBars)
            {
                hbRestLocal = handleBars.localRotation;
                // Group the rider's grip targets with the bars so they stay glued under steering.
                foreach (string nm in new[] { "LeftHand_Point", "RightHand_Point" })
                {
                    // Re-parenting keeps each socket's world pose, and later bar rotations then
                    // carry it along.
                    Transform sock = FindChild(nm);
                    if (sock && sock.parent != handleBars) sock.SetParent(handleBars, true);
                }
            }

            wheelRadius = wheelRadiusOverride > 0.01f ? wheelRadiusOverride : MeasureWheelRadius();

            if (crank)
            {
                crankRestLocal = crank.localRotation;
                crankRestPos = crank.localPosition;
            }
            if (pedalLeft && pedalRight)
            {
                crankRig = true;
                plRestLocal = pedalLeft.localRotation;
                prRestLocal = pedalRight.localRotation;

                // The left pedal's offset from the pedal midpoint, projected on bike forward and
                // up, gives crank radius and starting angle. Example: a pedal 0.17 ahead and level
                // gives radius 0.17 and base 0, pointing forward.
                Vector3 mid = (pedalLeft.position + pedalRight.position) * 0.5f;
                _axleLocal = transform.InverseTransformPoint(mid);
                plSide = Vector3.Dot(pedalLeft.position - mid, transform.right);
                prSide = Vector3.Dot(pedalRight.position - mid, transform.right);

                Vector3 rel = pedalLeft.position - mid;
                float f = Vector3.Dot(rel, transform.forward);
                float u = Vector3.Dot(rel, transform.up);
                _pedalRadius = Mathf.Clamp(Mathf.Sqrt(f * f + u * u), 0.05f, 0.6f);
                _pedalBase = Mathf.Atan2(u, f);
            }
        }

        void BuildLeanPivot()
        {
            Transform existing = transform.Find("LeanPivot");
            // An existing LeanPivot is reused as is, and no children are moved under it.
            if (existing) { LeanPivot = existing; return; }

            Transform pivot = new GameObject("LeanPivot").transform;
            pivot.SetParent(transform, false);
            pivot.localPosition = Vector3.zero;
            pivot.localRotation = Quaternion.identity;
            pivot.localScale = Vector3.one;

            // Snapshot first - never re-parent while foreach-enumerating the parent.
            var keep = new System.Collections.Generic.List<Transform>();
            foreach (Transform child in transform)
                if (child != pivot) keep.Add(child);
            // The pivot is an identity transform, so keeping local poses leaves the bike visually unchanged.
            foreach (Transform child in keep) child.SetParent(pivot, false);

            LeanPivot = pivot;
        }

        void Update() { EnsureUpdated(); }

        /// <summary>Runs the per-frame visual update. Idempotent per frame.</summary>
        public void EnsureUpdated()
        {
            // Extra calls in the same frame return at once, so travel and smoothing advance only
            // once per frame.
            if (_lastUpdateFrame == Time.frameCount) return;
            _lastUpdateFrame = Time.frameCount;
            float dt = Time.deltaTime;

            // --- always-present rolling ---
            Vector3 pos = transform.position;
            // If the position ever goes non-finite, skip this frame rather than feed NaN into
            // the rotation writes below.
            if (!Finite(pos)) { lastPos = pos; return; }
            // Only travel along bike forward counts. Sideways slide does not roll the wheels, and
            // reversing gives negative travel that rolls them backward.
            float travelled = Vector3.Dot(pos - lastPos, transform.forward);
            lastPos = pos;
            // Defend against a single translation spike (teleport) that would fling the
            // travelled distance to a huge or non-finite value.
            if (float.IsNaN(travelled) || float.IsInfinity(travelled) || Mathf.Abs(travelled) > 20f)
                travelled = 0f;
            float speedSigned = bike ? bike.SignedSpeed : 0f;
            int mode = bike ? bike.PedalMode : 0;
            bool inAir = bike && bike.InAir;

            // --- sprint stance blend (weights the sprint rock of the chassis) ---
            float sprintTarget = (mode == 2 && speedSigned > 1.5f && !inAir) ? 1f : 0f;
            // With 0.3 s at 60 fps the step is about 0.056, so a full blend takes about 18 frames.
            SprintWeight = Mathf.MoveTowards(SprintWeight, sprintTarget, dt / sprintBlendTime);

            // Pedalling needs a non-zero pedal mode, ground contact, and no backward roll faster
            // than 0.2 m/s.
            if (mode > 0 && !inAir && speedSigned > -0.2f)
            {
                coastTime = 0f;
                float scale = BikeConfig.PedalCadenceScale(1f);
                // PedalMode 2 spins the legs faster so they visibly keep up with the bonus speed.
                float minCad = minCadence * (mode == 2 ? BikeConfig.FastPedalAnimSpeed(1.7f) : 1f);
                // Speed over metres per revolution is raised to the minimum cadence, so pushing
                // off from rest still turns the legs. The result is config-scaled and capped at
                // maxCadence, or 1.25 times that in mode 2.
                Cadence = Mathf.Min(Mathf.Max(minCad, Mathf.Abs(speedSigned) / metresPerCrankRev) * scale,
                                    maxCadence * (mode == 2 ? 1.25f : 1f));
                PedalPhase = Mathf.Repeat(PedalPhase + Cadence * dt, 1f);
            }
            else
            {
                Cadence = 0f;
                coastTime += dt;
                // Example: phase 0.9 with target 0 gives DeltaAngle 36°, so delta is 0.1. At 60
                // fps each frame moves at most 0.35 / 60 ≈ 0.0058 along the shortest way round.
                if (coastTime > 0.25f && crankRig && levelPedalSpeed > 0f)
                {
                    float target = NearestLevelPhase(PedalPhase);
                    float delta = Mathf.DeltaAngle(PedalPhase * 360f, target * 360f) / 360f;
                    PedalPhase = Mathf.Repeat(PedalPhase + Mathf.Clamp(delta, -levelPedalSpeed * dt, levelPedalSpeed * dt), 1f);
                }
            }

            // --- lean: v * yawrate / g, around the whole chassis ---
            float targetLean = 0f;
            // Example: 8 m/s at 30°/s gives 8 × 0.524 / 9.81 ≈ 0.43, atan ≈ 23°, and × 0.8 ≈
            // 18.5°. The lean fades in linearly between 0.8 and 3.8 m/s. In the air the target
            // stays 0.
            float maxLean = BikeConfig.LeanAngle(26f);
            if (bike && maxLean > 0f && !inAir)
            {
                float yaw = bike.YawRateDeg * Mathf.Deg2Rad;   // signed (+ turns right)
                float speed = Mathf.Abs(speedSigned);
                targetLean = Mathf.Atan(speed * yaw / 9.81f) * Mathf.Rad2Deg * leanScale;
                targetLean *= Mathf.Clamp01((speed - 0.8f) / 3f);
                if (bike.WheelieAngle > 1f) targetLean *= 0.4f; // wheelie: settle
                targetLean = Mathf.Clamp(targetLean, -maxLean, maxLean);
            }
            // In the air the smooth time triples, so the chassis rights itself slowly.
            leanDeg = Mathf.SmoothDamp(leanDeg, targetLean, ref leanVel, inAir ? leanSmoothTime * 3f : leanSmoothTime, float.PositiveInfinity, dt);

            float rockRight = 0f;
            float maxRock = BikeConfig.SprintRockAngle(5f);
            // pb is phi plus π, so rockRight =
            // maxRock·cos(phi)·SprintWeight. That is full right when the left pedal points
            // forward, full left when it points back, and zero at top and bottom.
            if (crankRig && maxRock > 0f && SprintWeight > 0f)
            {
                float pb = _pedalBase - (crankDirection < 0f ? -1f : 1f) * PedalPhase * 2f * Mathf.PI + Mathf.PI;
                rockRight = -maxRock * Mathf.Cos(pb) * SprintWeight;
            }

            LeanRightDeg = leanDeg + rockRight;
            // Rotation about local forward, overwritten every frame.
            if (LeanPivot)
                LeanPivot.localRotation = Quaternion.AngleAxis(-LeanRightDeg, Vector3.forward);

            Vector3 rBike = transform.right, uBike = transform.up;

            // --- wheel rolling: advance along the distance actually travelled ---
            float deg = wheelRadius > 0.001f ? (travelled / (2f * Mathf.PI * wheelRadius)) * 360f : 0f;
            // Roll about the lean pivot's right axis so the wheels spin in the leaned frame.
            Vector3 wheelAxis = LeanPivot ? LeanPivot.right : rBike;
            // Example: 0.1 m at radius 0.37 is 0.1 / 2.325 of a turn, about 15.5°. Wheel rotation
            // accumulates frame to frame.
            if (frontWheel) frontWheel.RotateAround(frontWheel.position, wheelAxis, deg);
            if (rearWheel) rearWheel.RotateAround(rearWheel.position, wheelAxis, deg);

            // --- cranks + pedals: fixed axle, equal lengths, opposite arc directions ---
            if (crankRig)
            {
                // Solve in the leaned frame: the pedals orbit the axle in a circle about its
                // right axis, and the crank is turned about the same axle.
                Transform axesT = LeanPivot ? LeanPivot : transform;
                // Axes are read after this frame's lean has been applied.
                Vector3 rC = axesT.right, uC = axesT.up, fC = axesT.forward;
                Vector3 axle = axesT.TransformPoint(_axleLocal);
                float dir = crankDirection < 0f ? -1f : 1f;
                // phi is the left pedal's angle in the forward-up plane, moving one full turn per
                // unit phase. The right pedal takes the opposite vector, so the two stay 180°
                // apart, each at its own lateral offset.
                float phi = _pedalBase - dir * PedalPhase * 2f * Mathf.PI;
                Vector3 along = (fC * Mathf.Cos(phi) + uC * Mathf.Sin(phi)) * _pedalRadius;
                Vector3 left = axle + rC * plSide + along;
                Vector3 right = axle + rC * prSide - along;
                if (Finite(left)) pedalLeft.position = left;   // never write NaN into Transform.position
                if (Finite(right)) pedalRight.position = right;
                // Pedals circle the axle without tumbling, because their rotations stay at rest.
                pedalLeft.localRotation = plRestLocal;
                pedalRight.localRotation = prRestLocal;
                if (crank)
                {
                    // The crank is reset, then turned about the axle by the absolute phase angle,
                    // so it cannot drift.
                    crank.localPosition = crankRestPos;
                    crank.localRotation = crankRestLocal;
                    crank.RotateAround(axle, rC, dir * PedalPhase * 360f);
                }
            }

            // --- steering: the bars turn less at speed, down to highSpeedBarTurn at 15 m/s ---
            float steerSpeedScale = Mathf.Lerp(1f, highSpeedBarTurn, Mathf.Clamp01(Mathf.Abs(speedSigned) / 15f));
            float targetSteer = bike ? Mathf.Clamp(bike.SteeringInput, -1f, 1f) * maxSteerAngle * steerSpeedScale : 0f;
            steerAngle = Mathf.SmoothDampAngle(steerAngle, targetSteer, ref steerVel, steerSmoothTime, float.PositiveInfinity, dt);
            if (handleBars)
            {
                // The bars turn about the leaned up axis through their own position, and the grip
                // sockets under them follow.
                handleBars.localRotation = hbRestLocal;
                handleBars.RotateAround(handleBars.position, LeanPivot ? LeanPivot.up : uBike, steerAngle);
            }
        }

        /// <summary>World position of a side's pedal, or the bike's position if it is missing.</summary>
        public Vector3 PedalPosition(bool left) { return left ? (pedalLeft ? pedalLeft.position : transform.position) : (pedalRight ? pedalRight.position : transform.position); }
        /// <summary>
        /// Phase at which phi is -π/2, with the left pedal straight down. Example: base 0 with
        /// positive direction gives 0.25.
        /// </summary>
        public float LeftPedalBottomPhase { get { float d = crankDirection < 0f ? -1f : 1f; return Mathf.Repeat((_pedalBase + Mathf.PI * 0.5f) / (2f * Mathf.PI) * d, 1f); } }
        public float PedalRadius { get { return _pedalRadius; } }
        public bool HasCrank { get { return crankRig; } }
        /// <summary>
        /// Axle position in the current leaned frame.
        /// </summary>
        public Vector3 CrankAxle { get { return (LeanPivot ? LeanPivot : transform).TransformPoint(_axleLocal); } }

        static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        // When coasting, the pedals settle to the nearer of the rest pose and its mirror
        // half a turn away.
        float NearestLevelPhase(float phase)
        {
            // p0 is the phase where phi is 0 (left pedal forward) and p1 where phi is π (pedal
            // back); both leave the crank horizontal. The nearer one wins, and ties go to p0.
            // Example: base π/2 gives 0.25 and 0.75.
            float d = crankDirection < 0f ? -1f : 1f;
            float p0 = Mathf.Repeat(d * _pedalBase / (2f * Mathf.PI), 1f);
            float p1 = Mathf.Repeat(d * (_pedalBase - Mathf.PI) / (2f * Mathf.PI), 1f);
            float a = Mathf.Abs(Mathf.DeltaAngle(phase * 360f, p0 * 360f));
            float b = Mathf.Abs(Mathf.DeltaAngle(phase * 360f, p1 * 360f));
            return a <= b ? p0 : p1;
        }

        // Wheel radius = half of the wheel mesh's vertical (rolling) extent.
        float MeasureWheelRadius()
        {
            // extents.y is half the world-space bounds height. The larger of the two wheels is
            // used, and 0.37 is returned outside 0.05 to 2.
            float h = 0f;
            foreach (Transform w in new[] { frontWheel, rearWheel })
            {
                var r = w ? w.GetComponent<Renderer>() : null;
                if (r) h = Mathf.Max(h, r.bounds.extents.y);
            }
            return (h > 0.05f && h < 2f) ? h : 0.37f;
        }

        Transform FindChild(string n)
        {
            // Searches inactive objects and the root as well, and returns the first match in
            // hierarchy order.
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == n) return t;
            return null;
        }

        Transform Resolve(Transform current, params string[] names)
        {
            if (current) return current;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                foreach (string n in names)
                    if (t.name == n) return t;
            // Only the first alias is named in the warning. Callers check for the null result.
            Debug.LogWarning("ValheimBike: BikeVisualController could not find '" + names[0] + "'", this);
            return null;
        }
    }
}

using UnityEngine;

namespace ValheimBikeMod
{
    /// <summary>
    /// Dual-mode arcade bicycle:
    ///   - stable kinematic movement ................ StableMove integrates speed, heading
    ///      and pitch and moves the kinematic rigidbody each FixedUpdate
    ///   - dual wheel-ground sampling ............... front + rear probes for pitch,
    ///      averaged for height, plus a deep-water guard
    ///   - tricks and terrain ....................... wheelie / stoppie, bunny hop,
    ///      climbing speed loss on steep slopes
    ///
    /// Vertical: the bike HOLDS THE GROUND and rides over bumps (ground follow), with a
    /// free-fall branch only when it walks off an edge or cliff. Rider lean tilts it.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class BikeController : MonoBehaviour
    {
        // --- State inputs ---
        private Rigidbody rb;
        private float throttle;
        private float steer;
        private float leanInput;
        private bool sprint;

        [Header("Arcade physics")]
        [Min(0f)] public float maxSpeed = 12f;
        [Min(0f)] public float maxReverseSpeed = 2.5f;
        [Min(0f)] public float acceleration = 9f;
        [Min(0f)] public float braking = 16f;
        [Min(0f)] public float coasting = 3f;
        [Min(0f)] public float steerRate = 110f;
        [Min(0f)] public float uprightStrength = 18f;
        [Min(0f)] public float uprightDamping = 5f;
        [Min(0f)] public float lateralGrip = 8f;

        // --- Stability / kinematic body ---
        [Header("Stability")]
        [Tooltip("Move as a controlled kinematic vehicle. Avoids PhysX corrupting the attached Player / camera.")]
        public bool stableKinematicMotion = true;
        private Quaternion lastSafeRotation = Quaternion.identity;
        [Min(0f)] public float gravity = 20f;
        [Min(1f)] public float maxFallSpeed = 30f;

        // --- Kinematic movement state ---
        private float kinematicSpeed;
        private float verticalSpeed;
        private bool grounded;

        // GTA-style integration state: heading and pitch accumulate in fixed
        // rates instead of being rebuilt from the rotation each frame.
        private float _heading;          // deg, yaw
        private float _pitchDeg;         // deg, positive = nose up (terrain)
        private float _wheelieDeg;       // deg, applied on top (stunt)
        private float _smoothGroundY;    // low-passed ground height
        private float _groundYVel;       // SmoothDamp accumulator
        private float _smoothFrontY;     // low-passed wheel heights
        private float _smoothRearY;
        private float _frontYVel;
        private float _rearYVel;
        private bool _inAir;             // airborne (hop / ramp)
        private float _airPitchKick;     // nose-up kick, bleeds off mid-air
        private float _pendingHopSpeed;  // one-shot vertical speed set by Hop()
        private bool _initialised;
        private Transform[] ownTransforms;
        private int characterMask;       // players / enemies / animals ray group
        private int solidGroundMask;     // Default + static_solid, extra ground layers
        private float groundClearance = -1f;   // measured centre-to-lowest-collider distance
        private float _lastGroundedTime = -99f;
        private float _lastHopTime = -99f;

        [Header("Ground follow (smoothed)")]
        [Tooltip("Radius of the down ground probe - larger = skips small terrain triangles.")]
        [Min(0.05f)] public float groundSampleRadius = 0.4f;
        [Tooltip("Distance the two wheel probes sit ahead of / behind centre (half wheelbase).")]
        [Min(0.2f)] public float wheelHalfBase = 0.62f;
        [Min(1f)] public float groundProbeDepth = 25f;
        [Tooltip("Low-pass on the sampled ground height. Higher = smoother, more bumps absorbed.")]
        [Range(0.02f, 0.5f)] public float heightSmoothTime = 0.12f;
        [Tooltip("Cap on how fast the bike corrects its height (m/s).")]
        [Min(0.5f)] public float maxHeightSpeed = 7f;
        [Tooltip("Cap on how fast the bike re-pitches to the slope (deg/s).")]
        [Min(5f)] public float pitchSmoothSpeed = 55f;
        [Tooltip("Steepest slope the bike will pitch to follow.")]
        [Range(0f, 60f)] public float maxSlopeAngle = 32f;
        [Tooltip("Above this SUSTAINED uphill angle the bike loses climbing speed (transient bumps don't count).")]
        [Range(0f, 60f)] public float climbLimit = 26f;
        [Tooltip("If ground drops more than this below the bike it falls freely instead of following the ground.")]
        [Min(0.3f)] public float maxReconnectDrop = 1.6f;

        [Header("Collision (separate from ground follow)")]
        [Min(0.05f)] public float collisionRadius = 0.34f;
        [Min(0f)] public float collisionSkin = 0.06f;
        [Tooltip("Obstacles shorter than this above the ground are ridden over (kerb lip only - rocks / roots / stumps should block).")]
        [Min(0f)] public float stepOverHeight = 0.14f;
        [Tooltip("Front-end kick (deg) when the bike is stopped by an obstacle - a little jolt.")]
        [Range(0f, 20f)] public float obstacleJolt = 7f;
        [Tooltip("Obstacles whose collider top is below this height (m above the ground the bike rides on) are ridden through: dropped items, plants, small stones.")]
        [Min(0f)] public float smallObstacleHeight = 0.65f;
        [Tooltip("Obstacles thinner than this (m across, e.g. saplings, stalks, thin posts) are ridden through no matter how tall they are.")]
        [Min(0f)] public float smallObstacleWidth = 0.35f;
        private int collisionMask = ~0;
        private int groundMask = ~0;

        [Header("Cadence")]
        [Min(1f)] public float sprintSpeedMultiplier = 1.7f;
        [Min(1f)] public float sprintAccelMultiplier = 1.6f;

        // --- Tricks & dynamics ---
        [Header("Tricks (GTA style)")]
        [Tooltip("Largest wheelie angle (deg): lean back while pedalling.")]
        [Range(0f, 45f)] public float maxWheelieAngle = 28f;
        [Tooltip("Largest stoppie angle (deg): lean forward while braking.")]
        [Range(0f, 30f)] public float maxStoppieAngle = 16f;
        [Min(1f)] public float wheelieRaiseSpeed = 70f;
        [Min(1f)] public float wheelieDropSpeed = 110f;
        [Min(0f)] public float wheelieMinSpeed = 2.5f;
        [Tooltip("Fraction of the low-speed steer rate kept at top speed (higher = twitchier at speed).")]
        [Range(0.05f, 1f)] public float highSpeedSteer = 0.45f;
        [Tooltip("Speed scrubbed off when cornering hard (0 = none, realistic bikes slow into turns).")]
        [Range(0f, 1f)] public float corneringDrag = 0.35f;
        [Tooltip("Nose-up kick (deg) at the start of a bunny hop.")]
        [Range(0f, 30f)] public float hopPitchKick = 9f;
        [Tooltip("A hop pressed this long after rolling off an edge still counts.")]
        [Min(0f)] public float hopCoyoteTime = 0.12f;

        // --- Water ---
        [Header("Water")]
        [Min(0f)] public float deepWaterDepth = 0.8f;

        // --- Enemy bowling ---
        [Header("Enemy bowling (GTA style)")]
        [Tooltip("Characters you ride into at speed are sent flying. Players and tamed animals are never hit.")]
        public bool sendEnemiesFlying = true;
        [Tooltip("Base blunt damage dealt to a character hit at speed (scaled by speed). 0 = harmless launches.")]
        [Min(0f)] public float enemyHitDamage = 25f;
        [Tooltip("Below this speed (m/s) characters are just pushed aside instead of launched.")]
        [Min(0f)] public float enemyLaunchMinSpeed = 3f;

        // --- Public API ---
        /// <summary>Signed ground speed, + forward / - reverse.</summary>
        public float SignedSpeed
        {
            get
            {
                if (RemoteDriven()) return _remoteSpeed;            // watching, not steering
                if (stableKinematicMotion) return kinematicSpeed;
                if (!rb) return 0f;
                return Vector3.Dot(rb.linearVelocity, transform.forward);
            }
        }
        /// <summary>Current (smoothed) steering amount, -1..1.</summary>
        public float SteeringInput => _steerSmooth;
        public float Throttle => throttle;
        public float LeanInput => leanInput;
        public bool IsGrounded => grounded;
        public bool InAir => _inAir;
        public float VerticalSpeed => verticalSpeed;
        public float WheelieAngle => _wheelieDeg;
        /// <summary>Yaw rate this frame, deg/s (HUD steering wheel).</summary>
        public float YawRateDeg { get; private set; }
        /// <summary>True for a hop press: stopped on the ground or rolling off.</summary>
        public bool CanHop =>
            stableKinematicMotion && Time.time - _lastHopTime > 0.3f
            && (!_inAir || Time.time - _lastGroundedTime <= hopCoyoteTime);

        /// <summary>Pedal state for other players to mirror: 0 coast / 1 pedal / 2 sprint.</summary>
        public int PedalMode =>
            RemoteDriven() ? _remotePedal : (throttle > 0.01f ? (sprint ? 2 : 1) : 0);
        // Per-character launch cooldown.
        private static readonly System.Collections.Generic.Dictionary<Character, float> s_nextLaunch =
            new System.Collections.Generic.Dictionary<Character, float>();

        // Above this speed Destruction Mode smashes breakables, so they no longer block.
        private const float SmashSpeed = 2.5f;

        // Per-object smash cooldown.
        private static readonly System.Collections.Generic.Dictionary<Component, float> s_nextSmash =
            new System.Collections.Generic.Dictionary<Component, float>();

        /// <summary>Landed after a hop / fall; value = impact speed (m/s, downward).</summary>
        public event System.Action<float> Landed;
        /// <summary>Speed-scaled punch on a fatal impact; value = impact speed (m/s).</summary>
        public event System.Action<float> Crashed;
        /// <summary>Hop pressed; value = launch speed.</summary>
        public event System.Action<float> Hopped;
        private ZNetView _znv;
        private float _steerSmooth;       // low-passed steer for HUD / turning
        private float _steerVel;
        [System.NonSerialized]            // set from outside for the current rider
        public Collider[] riderColliders;

        // Remote driver (we are watching, not steering):
        private float _remoteSpeed;
        private int _remotePedal;

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            ownTransforms = GetComponentsInChildren<Transform>(true);
            rb.interpolation = RigidbodyInterpolation.Interpolate;  // smooth render of the kinematic move
            rb.maxAngularVelocity = 8f;
            if (ValidRotation(rb.rotation))
                lastSafeRotation = rb.rotation;

            // What counts as "a character" for launching: players, enemies, tamed animals.
            characterMask = 0;
            foreach (var name in new[] {"character", "character_net", "character_ghost", "character_trigger", "character_noenv"})
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) characterMask |= 1 << layer;
            }

            collisionMask = Physics.DefaultRaycastLayers;
            foreach (var name in new[] {
                "terrain", "character", "character_net", "character_ghost", "character_trigger", "character_noenv",
                "piece_nonsolid", "item", "item_floating", "movinginstance", "Water", "WaterVolume",
                "smoke", "weapon", "blocker", "pathblocker", "viewblock" })
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) collisionMask &= ~(1 << layer);
            }

            groundMask = 0;
            foreach (var name in new[] { "terrain", "piece", "vehicle" })
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) groundMask |= 1 << layer;
            }
            if (groundMask == 0) groundMask = Physics.DefaultRaycastLayers;

            // Extra ground layers (map geometry that isn't on 'terrain'); SampleGround
            // filters these by surface normal.
            solidGroundMask = 0;
            foreach (var name in new[] { "Default", "static_solid" })
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0) solidGroundMask |= 1 << layer;
            }

            if (stableKinematicMotion)
            {
                groundClearance = MeasureGroundClearance();
                rb.isKinematic = true;
                rb.useGravity = false;
            }
        }

        // Sync position to the ZDO so other players see the bike (vanilla
        // Vehicle's approach); owner writes every 0.5m of travel.
        private void Start()
        {
            _znv = GetComponent<ZNetView>();
        }

        private Vector3 _lastZdoPush = new Vector3(9e8f, 9e8f, 9e8f);

        private void PushZdoPosition()
        {
            if (_znv == null) _znv = GetComponent<ZNetView>();
            if (_znv == null) return;
            try
            {
                if (!_znv.IsValid() || !_znv.IsOwner()) return;
                if ((rb.position - _lastZdoPush).sqrMagnitude < 0.25f) return;
                ZDO z = _znv.GetZDO();
                if (z == null) return;
                z.SetPosition(rb.position);
                _lastZdoPush = rb.position;
            }
            catch { /* ZNet mid-shutdown */ }
        }

        /// <summary>Drive inputs: throttle, steer in [-1,1]; sprint is the pedal flag.</summary>
        public void SetInput(float t, float s, bool sprinting = false)
        {
            throttle = Mathf.Clamp(t, -1f, 1f);
            steer = Mathf.Clamp(s, -1f, 1f);
            sprint = sprinting && throttle > 0f;
        }

        /// <summary>Lean rider while moving: -1 back, +1 forward. Pitches the bike.</summary>
        public void SetLean(float lean) => leanInput = Mathf.Clamp(lean, -1f, 1f);

        /// <summary>Like vanilla Vehicle: stop() clears drive inputs so the bike holds still on dismount.</summary>
        public void ClearInput()
        {
            throttle = steer = leanInput = 0f;
            sprint = false;
            _pendingHopSpeed = 0f;
        }

        /// <summary>Bunny hop: vertical speed from h = v²/2g.</summary>
        public bool Hop(float height)
        {
            if (!CanHop || _pendingHopSpeed > 0f) return false;
            _pendingHopSpeed = Mathf.Sqrt(2f * Mathf.Max(0.1f, gravity) * Mathf.Max(0.02f, height));
            _lastHopTime = Time.time;    // touchdown within 0.3s isn't a landing
            return true;
        }

        private void FixedUpdate()
        {
            if (!rb) return;
            if (RemoteDriven()) return;     // someone else owns this bike; we just render it
            if (stableKinematicMotion)
            {
                StableMove();
                PushZdoPosition();          // broadcast position AFTER the move (net-correctness)
                return;
            }
            DynamicMove();
            PushZdoPosition();
        }

        /// <summary>True when this client is riding but doesn't own the ZDO.</summary>
        private bool RemoteDriven() =>
            stableKinematicMotion && _znv != null && _znv.IsValid() && !_znv.IsOwner();

        /// <summary>Apply a remote driver's pedalling as if it were local input.</summary>
        internal void SetRemoteState(float speed, int pedal)
        {
            _remoteSpeed = speed;
            _remotePedal = Mathf.Clamp(pedal, 0, 2);
        }

        /// <summary>First breakable component up the hit collider's ancestry, or null.</summary>
        private static Component FindDestructible(Collider c)
        {
            foreach (var comp in c.GetComponentsInParent<Component>(true))
            {
                if (comp is Destructible || comp is WearNTear || comp is MineRock5 || comp is MineRock
                    || comp is TreeBase || comp is TreeLog)
                    return comp;
            }
            return null;
        }

        /// <summary>Smash breakable obstacles in the direction of travel: a sphere is swept at
        /// the same height as the collision sweep, and every breakable taller than the small
        /// obstacle height it catches takes heavy damage (once per second per object).</summary>
        private void DestroyObstacles(Vector3 from, Vector3 delta)
        {
            float dist = delta.magnitude;
            if (dist < 1e-5f) return;
            Vector3 dir = delta / dist;

            // Same sweep as the collision check.
            float buttY = from.y - groundClearance;
            float castY = buttY + stepOverHeight + collisionRadius;
            var hits = Physics.SphereCastAll(new Vector3(from.x, castY, from.z), collisionRadius, dir,
                                             dist + collisionSkin, collisionMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.distance <= 0f) continue;
                if (IsOwnOrRider(hit.collider) || IsCharacter(hit.collider)) continue;
                if (hit.collider is TerrainCollider) continue;       // ground, not clutter
                // Compare the collider's TOP against the ride height.
                if (hit.collider.bounds.max.y < buttY + BikeConfig.SmallObstacleHeight(smallObstacleHeight))
                    continue;             // everything taller than ~a wheel is an obstacle

                // Destructible (pickaxe rocks, pieces): smash it and keep rolling. Enumerated cast
                // up the ancestry — Valheim hits often carry several breakable components.
                Component ds = FindDestructible(hit.collider);
                if (ds == null) continue;
                if (s_nextSmash.TryGetValue(ds, out float nextAt) && Time.time < nextAt) continue;
                s_nextSmash[ds] = Time.time + 1f;
                try
                {
                    var info = new HitData();
                    info.m_damage = new HitData.DamageTypes
                    { m_blunt = 9999f, m_slash = 9999f, m_chop = 9999f, m_pickaxe = 9999f };
                    info.m_pushForce = 25f;
                    info.m_point = hit.point;
                    info.m_dir = dir;
                    switch (ds)
                    {
                        case Destructible d: d.Destroy(info); break;
                        case WearNTear w: w.Damage(info); break;
                        case MineRock5 r: r.Damage(info); break;
                        case MineRock r: r.Damage(info); break;
                        case TreeBase t: t.Damage(info); break;
                        case TreeLog l: l.Damage(info); break;
                    }
                }
                catch (System.Exception ex)
                {
                    ValheimBikePlugin.Log?.LogWarning($"smash failed on {ds.name}: {ex.Message}");
                }
            }

            // Prune dead-object keys so the dictionary can't grow all session.
            if (s_nextSmash.Count > 64)
            {
                var dead = new System.Collections.Generic.List<Component>();
                foreach (var key in s_nextSmash.Keys)
                    if (key == null) dead.Add(key);
                foreach (var key in dead) s_nextSmash.Remove(key);
            }
        }

        /// <summary>GTA-style bowling: characters in the ride path are knocked flying at speed.
        /// Characters of the player faction and tamed animals are excluded.</summary>
        private void LaunchCharacters(Vector3 from, Vector3 delta)
        {
            if (!BikeConfig.SendEnemiesFlying(sendEnemiesFlying)) return;
            float speed = Mathf.Abs(kinematicSpeed);
            if (speed < BikeConfig.EnemyLaunchMinSpeed(enemyLaunchMinSpeed)
                || delta.sqrMagnitude < 1e-8f)
                return;
            Vector3 dir = delta.normalized;
            var hits = Physics.SphereCastAll(from + Vector3.up * (collisionRadius + 0.35f), 0.7f, dir,
                                             delta.magnitude + 0.7f, characterMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                Character ch = hit.collider ? hit.collider.GetComponentInParent<Character>() : null;
                if (ch == null) continue;
                if (IsOwnOrRider(hit.collider)) continue;
                if (ch.m_faction == Character.Faction.Players || ch.IsTamed()) continue;    // PvP fights and pets are unaffected
                // Each bike hits a character once per window even if its
                // sphere cast catches through several frames.
                if (s_nextLaunch.TryGetValue(ch, out float nextHit) && Time.time < nextHit) continue;
                s_nextLaunch[ch] = Time.time + 0.75f;
                try
                {
                    // THE real damage path (same as a raid attack): ApplyDamage with blunt
                    // damage + the message the server relays to its owner. Faster = bigger hit.
                    float speedFactor = Mathf.Clamp(speed / 9f, 0.6f, 2.2f);
                    var info = new HitData();
                    info.m_damage = new HitData.DamageTypes
                    { m_blunt = BikeConfig.EnemyHitDamage(enemyHitDamage) * speedFactor };
                    info.m_pushForce = 15f * speedFactor;
                    info.m_point = ch.transform.position + Vector3.up * 0.5f;
                    info.m_dir = dir;
                    ch.ApplyDamage(info, showDamageText: true, triggerEffects: false, HitData.DamageModifier.Normal);
                    ch.Stagger(dir);
                    // Then the arc: up and out.
                    // SPEED-CORRELATED so the throw reads as *caused* by the bike, not a dice roll.
                    var body = ch.GetComponent<Rigidbody>();
                    if (body != null)
                    {
                        float r = Random.Range(0.85f, 1.25f);
                        if (Random.value < 0.2f) r *= 1.7f;    // rare 'miracle launch'
                        // Strong speed scaling: a flat, weak flip could only ever read as coinflip.
                        Vector3 push = dir * (speed * 1.05f * r)
                                     + Vector3.up * (Mathf.Min(5f + speed * 0.55f, 13f) * (0.8f + 0.2f * r));
                        body.velocity = push * BikeConfig.EnemyLaunchPower(1f);
                    }
                }
                catch (System.Exception ex)
                {
                    ValheimBikePlugin.Log?.LogWarning($"enemy launch failed on {ch.name}: {ex.Message}");
                }
            }

            // Prune dead-object keys so the dictionary can't grow all session.
            if (s_nextLaunch.Count > 64)
            {
                var dead = new System.Collections.Generic.List<Character>();
                foreach (var key in s_nextLaunch.Keys)
                    if (key == null) dead.Add(key);
                foreach (var key in dead) s_nextLaunch.Remove(key);
            }
        }


        // --- Controlled kinematic movement ---
        private void StableMove()
        {
            float dt = Time.fixedDeltaTime;

            if (groundClearance < 0f) groundClearance = MeasureGroundClearance();

            Vector3 pos = rb.position;
            Vector3 flatFwd = Vector3.ProjectOnPlane((ValidRotation(rb.rotation) ? rb.rotation : lastSafeRotation) * Vector3.forward, Vector3.up);
            if (flatFwd.sqrMagnitude < 1e-4f) flatFwd = Vector3.forward;
            flatFwd.Normalize();

            // --- Latch GTA state from the spawn orientation on first tick ---
            if (!_initialised)
            {
                _heading = Mathf.Atan2(flatFwd.x, flatFwd.z) * Mathf.Rad2Deg;
                _pitchDeg = 0f;
                _smoothGroundY = pos.y - groundClearance;
                _smoothFrontY = _smoothRearY = pos.y - groundClearance;
                _initialised = true;
            }

            // --- Ground sampling (axis-aligned at this level for stability) ---
            Vector3 frontProbe = pos + flatFwd * wheelHalfBase;
            Vector3 rearProbe = pos - flatFwd * wheelHalfBase;
            bool hasFront = SampleGround(frontProbe, out float frontY);
            bool hasRear = SampleGround(rearProbe, out float rearY);
            bool hasMid = SampleGround(pos, out float midY);

            int sampleCount = 0;
            float sum = 0f;
            if (hasFront) { sum += frontY; sampleCount++; }
            if (hasRear) { sum += rearY; sampleCount++; }
            float groundAtPos = sampleCount > 0 ? sum / sampleCount : (hasMid ? midY : _smoothGroundY);
            bool hasGround = sampleCount > 0 || hasMid;

            float groundedTargetY = groundAtPos + groundClearance;
            bool canFollowGround = hasGround && groundedTargetY > pos.y - maxReconnectDrop;

            float waterY = WaterLevel();
            bool deepWater = !float.IsNaN(waterY) && hasGround && groundAtPos < waterY - deepWaterDepth;

            // A hop launches this frame with the stored vertical speed.
            float hopLaunch = 0f;
            if (_pendingHopSpeed > 0f)
            {
                hopLaunch = _pendingHopSpeed;
                verticalSpeed = _pendingHopSpeed;
                _pendingHopSpeed = 0f;
                _inAir = true;
                _airPitchKick = hopPitchKick;
            }

            if (hasFront)
                _smoothFrontY = Mathf.SmoothDamp(_smoothFrontY, frontY, ref _frontYVel, heightSmoothTime, Mathf.Infinity, dt);
            if (hasRear)
                _smoothRearY = Mathf.SmoothDamp(_smoothRearY, rearY, ref _rearYVel, heightSmoothTime, Mathf.Infinity, dt);

            // --- Pitch & wheelie (GTA): terrain attitude from wheel heights ---
            float targetPitch = 0f;
            if (_inAir)
            {
                // Mid-air: weight shift (lean back climbs) + kick that bleeds off, pulling nose flat.
                _airPitchKick = Mathf.MoveTowards(_airPitchKick, 0f, hopPitchKick * 1.2f * dt);
                targetPitch = Mathf.Clamp(-leanInput * 22f + (verticalSpeed > 0f ? _airPitchKick : -_airPitchKick * 0.4f), -35f, 35f);
            }
            else if (hasFront && hasRear && canFollowGround)
            {
                float deg = Mathf.Atan2(_smoothFrontY - _smoothRearY, wheelHalfBase * 2f) * Mathf.Rad2Deg;
                targetPitch = Mathf.Clamp(deg, -maxSlopeAngle, maxSlopeAngle);
            }
            _pitchDeg = Mathf.MoveTowardsAngle(_pitchDeg, targetPitch, pitchSmoothSpeed * (_inAir ? 0.8f : 1f) * dt);

            // --- Movement: configured speeds for cruise, sprint and reverse ---
            float runSpeed = BikeConfig.BaseSpeed(maxSpeed);
            float cruise = BikeConfig.CruiseMultiplier(1f);
            float sprintMul = BikeConfig.SprintMultiplier(sprintSpeedMultiplier);
            float reverse = BikeConfig.ReverseSpeed(maxReverseSpeed);
            float braking = BikeConfig.Braking(this.braking);

            float tMax = runSpeed * (sprint ? sprintMul : cruise);
            float targetSpeed = throttle >= 0f ? throttle * tMax : throttle * reverse;

            if (_inAir)
            {
                // Arc: gentle mid-air drift either way, new speed persists
                targetSpeed = kinematicSpeed + Mathf.Clamp(throttle, -0.35f, 0.6f) * 2.5f;
            }
            else if (deepWater)
            {
                targetSpeed = 0f;
            }
            else if (targetSpeed > 0f)
            {
                if (_pitchDeg > climbLimit)
                {
                    float climb = Mathf.InverseLerp(climbLimit, maxSlopeAngle, _pitchDeg);
                    targetSpeed *= Mathf.Clamp01(1f - 0.85f * climb);
                }
            }

            bool wheelieCatch = _wheelieDeg < -1f;
            float targetAccel = _inAir ? 0f : (deepWater ? braking * 1.5f :
                (throttle == 0f ? coasting :
                    (Mathf.Sign(targetSpeed) != Mathf.Sign(kinematicSpeed) && Mathf.Abs(kinematicSpeed) > 0.2f ?
                        braking * (wheelieCatch ? 1.3f : 1f) :
                        BikeConfig.Acceleration(acceleration) * (sprint ? BikeConfig.SprintAccelMultiplier(sprintAccelMultiplier) : 1f))));
            kinematicSpeed = Mathf.MoveTowards(kinematicSpeed, targetSpeed, targetAccel * dt);

            // Hard cornering scrubs speed (realistic bikes slow into turns).
            if (!_inAir && corneringDrag > 0f && Mathf.Abs(kinematicSpeed) > 0.1f)
                kinematicSpeed *= Mathf.Clamp01(1f - corneringDrag * Mathf.Abs(_steerSmooth) * dt);
            if (Mathf.Abs(kinematicSpeed) < 0.02f) kinematicSpeed = 0f;

            // --- Wheelies & stoppies ---
            // Lean back while pedalling = wheelie; lean forward while braking = stoppie.
            float targetWheelie = 0f;
            if (!_inAir && BikeConfig.Wheelies(true) && kinematicSpeed > wheelieMinSpeed)
            {
                if (leanInput < -0.3f && throttle > 0.01f)
                    targetWheelie = maxWheelieAngle * Mathf.InverseLerp(0.3f, 1f, -leanInput);
                else if (leanInput > 0.3f && throttle < -0.01f)
                    targetWheelie = -maxStoppieAngle * Mathf.InverseLerp(0.3f, 1f, leanInput);
            }
            float wheelieRate = Mathf.Abs(targetWheelie) > Mathf.Abs(_wheelieDeg) ? wheelieRaiseSpeed : wheelieDropSpeed;
            _wheelieDeg = Mathf.MoveTowards(_wheelieDeg, targetWheelie, wheelieRate * dt);

            float wheelDrop = wheelHalfBase * Mathf.Sin(Mathf.Abs(_wheelieDeg) * Mathf.Deg2Rad);

            // --- Steer: smoothed, and less sharp at speed ---
            _steerSmooth = Mathf.SmoothDamp(_steerSmooth, steer, ref _steerVel, 0.12f, Mathf.Infinity, dt);
            float ds = Mathf.Clamp(_steerSmooth, -1f, 1f);

            float topSpeed = Mathf.Max(0.01f, runSpeed * Mathf.Max(cruise, sprintMul));
            float speedFactor = Mathf.Lerp(1f, BikeConfig.HighSpeedSteer(highSpeedSteer), Mathf.Clamp01(Mathf.Abs(kinematicSpeed) / topSpeed));
            if (_wheelieDeg > 1f) speedFactor *= Mathf.Lerp(1f, 0.35f, _wheelieDeg / Mathf.Max(1f, maxWheelieAngle));
            if (_inAir) speedFactor *= 0.55f;            // mid-air steering is mostly futile
            float direction = Mathf.Abs(kinematicSpeed) < 0.15f ? 1f : Mathf.Sign(kinematicSpeed);
            float desiredTurn = ds * BikeConfig.TurnRate(steerRate) * speedFactor * direction;
            _heading += desiredTurn * dt;
            YawRateDeg = desiredTurn;

            // --- Move horizontally (sweep) ---
            float collisionSpeed = 0f;
            Vector3 delta = flatFwd * kinematicSpeed * dt;

            // Breakable obstacles in the direction of travel are smashed when
            // Destruction Mode is on and the bike is moving fast enough.
            if (BikeConfig.DestructionMode(false) && delta.sqrMagnitude > 1e-8f && Mathf.Abs(kinematicSpeed) > SmashSpeed)
                DestroyObstacles(pos, delta);

            if (delta.sqrMagnitude > 1e-8f && SweepBlocked(pos, delta, out float allowed))
            {
                float hitSpeed = Mathf.Abs(kinematicSpeed);
                bool impact = hitSpeed > 1f;
                delta = delta.normalized * Mathf.Max(0f, allowed);
                kinematicSpeed = 0f;                   // stop dead
                if (impact && obstacleJolt > 0f)      // transmit the shock
                    _pitchDeg = Mathf.Min(_pitchDeg + obstacleJolt, maxSlopeAngle);
                // Bad crash: the rider is knocked off.
                float crashAt = BikeConfig.CrashKnockOffSpeed(0f);
                if (BikeConfig.FallOffBike(false) && crashAt > 0f && hitSpeed >= crashAt)
                    collisionSpeed = hitSpeed;   // Crashed event: punch SCALED BY SPEED in controller
            }

            Vector3 nextPos = pos + delta;
            LaunchCharacters(pos, delta);

            // --- Height: follow the ground when it's reachable, else free-fall ---
            float landedSpeed = 0f;   // impact speed on touchdown (0 = airborne / none)
            if (_inAir)
            {
                verticalSpeed = Mathf.Max(verticalSpeed - gravity * dt, -maxFallSpeed);
                nextPos.y = pos.y + verticalSpeed * dt;

                if (hasGround && verticalSpeed <= 0f && nextPos.y <= groundedTargetY)
                {
                    // Touchdown (airborne any distance counts - Landed event
                    // scales the ragdoll punch by speed; flat geometry included).
                    landedSpeed = Mathf.Max(0.01f, -verticalSpeed);
                    nextPos.y = groundedTargetY;
                    _smoothGroundY = groundAtPos;
                    _groundYVel = 0f;
                    if (hasFront) _smoothFrontY = frontY;
                    if (hasRear) _smoothRearY = rearY;
                    _frontYVel = _rearYVel = 0f;
                    verticalSpeed = 0f;
                    _inAir = false;
                    grounded = true;
                }
                else
                {
                    grounded = false;
                }
            }
            else if (canFollowGround)
            {
                // Ride ON the ground: never leaves it on bumps, drops, or slopes.
                float followCap = Mathf.Max(maxHeightSpeed, Mathf.Abs(kinematicSpeed) * 0.85f);
                _smoothGroundY = Mathf.SmoothDamp(_smoothGroundY, groundAtPos, ref _groundYVel, heightSmoothTime, followCap, dt);
                float targetY = _smoothGroundY + groundClearance + wheelDrop;
                nextPos.y = Mathf.MoveTowards(pos.y, targetY, followCap * dt);
                verticalSpeed = 0f;
                grounded = true;
            }
            else
            {
                // Off the edge: free fall until the ground reconnects.
                _inAir = true;
                verticalSpeed = Mathf.Max(-gravity * dt, -maxFallSpeed);
                nextPos.y = pos.y + verticalSpeed * dt;
                grounded = false;
            }

            if (grounded) _lastGroundedTime = Time.time;
            Quaternion newRot = Quaternion.Euler(-(_pitchDeg + _wheelieDeg), _heading, 0f);
            if (Finite(nextPos) && ValidRotation(newRot))
            {
                newRot = Normalize(newRot);
                rb.MoveRotation(newRot);
                rb.MovePosition(nextPos);
                lastSafeRotation = newRot;
            }
            else
            {
                kinematicSpeed = 0f;
                verticalSpeed = 0f;
                ClearInput();
                rb.MoveRotation(lastSafeRotation);
                Debug.LogError("ValheimBike: rejected invalid kinematic movement.", this);
            }

            // Callbacks AFTER the move, so a handler (riding down an embankment, a knock-off
            // launching the Player) is never clobbered by this frame's own MovePosition.
            if (hopLaunch > 0f) Hopped?.Invoke(hopLaunch);
            if (landedSpeed > 0f) Landed?.Invoke(landedSpeed);
            if (collisionSpeed > 0f) Crashed?.Invoke(collisionSpeed);
        }

        // --- Dynamic rigidbody movement (fallback) ---
        private void DynamicMove()
        {
            if (rb.isKinematic) return;

            if (!Finite(rb.linearVelocity) || !Finite(rb.angularVelocity) || !ValidRotation(rb.rotation))
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.rotation = lastSafeRotation;
                ClearInput();
                return;
            }

            lastSafeRotation = rb.rotation;

            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.1f) forward = transform.forward;
            float tMax = maxSpeed * (sprint ? sprintSpeedMultiplier : 1f);
            float forwardSpeed = Vector3.Dot(rb.linearVelocity, forward);
            float targetSpeed = throttle >= 0f ? throttle * tMax : throttle * maxReverseSpeed;
            float targetAccel = acceleration * (sprint ? sprintAccelMultiplier : 1f);
            float targetBrake = throttle == 0f ? coasting :
                (Mathf.Sign(targetSpeed) != Mathf.Sign(forwardSpeed) && Mathf.Abs(forwardSpeed) > 0.2f
                    ? braking
                    : targetAccel);
            float newSpeed = Mathf.MoveTowards(forwardSpeed, targetSpeed, targetBrake * Time.fixedDeltaTime);

            rb.AddForce(forward * (newSpeed - forwardSpeed), ForceMode.VelocityChange);

            Vector3 lat = Vector3.Project(rb.linearVelocity, transform.right);
            rb.AddForce(-lat * lateralGrip, ForceMode.Acceleration);

            // High-speed stability: twitchy steering is nerfed as you tear down a hill
            float topSpeed = Mathf.Max(0.01f, maxSpeed);
            float steerFactor = Mathf.Lerp(1f, highSpeedSteer, Mathf.Clamp01(Mathf.Abs(forwardSpeed) / topSpeed));
            float direction = Mathf.Abs(forwardSpeed) < 0.15f ? 1f : Mathf.Sign(forwardSpeed);
            Quaternion turn = Quaternion.AngleAxis(steer * steerRate * steerFactor * direction * Time.fixedDeltaTime, Vector3.up);
            Quaternion desiredRot = turn * rb.rotation;
            if (ValidRotation(desiredRot)) rb.MoveRotation(Normalize(desiredRot));

            Vector3 uprightAxis = Vector3.Cross(transform.up, Vector3.up);
            Vector3 yawDamp = Vector3.ProjectOnPlane(rb.angularVelocity, Vector3.up);
            rb.AddTorque(uprightAxis * uprightStrength - yawDamp * uprightDamping, ForceMode.Acceleration);
        }

        // --- Ground sampling: sphere casts down from above the probe; ignores the bike,
        // its rider and characters. The highest hit wins.
        private bool SampleGround(Vector3 probe, out float y)
        {
            y = 0f;
            bool found = false;
            float lift = groundClearance + 3f;
            Vector3 from = new Vector3(probe.x, probe.y + lift, probe.z);
            float maxDistance = lift + groundProbeDepth;
            var hits = Physics.SphereCastAll(from, groundSampleRadius, Vector3.down, maxDistance,
                                             groundMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.distance <= 0f) continue; // start-penetration = junk
                if (IsOwnOrRider(hit.collider)) continue;
                if (IsCharacter(hit.collider)) continue;                       // NPCs are not ground
                float y0 = hit.point.y;
                if (!found || y0 > y) { y = y0; found = true; }
            }

            // The extra ground layers (Default + static_solid) - rock, caves, walkways that
            // don't set the 'terrain' layer - but with a surface filter: steep faces are
            // rejected so a wall on these layers never becomes a floor.
            if (solidGroundMask != 0)
            {
                var hits2 = Physics.SphereCastAll(from, groundSampleRadius, Vector3.down, maxDistance,
                                                  solidGroundMask, QueryTriggerInteraction.Ignore);
                foreach (var hit in hits2)
                {
                    if (hit.collider == null || hit.distance <= 0f) continue;
                    if (IsOwnOrRider(hit.collider)) continue;
                    if (IsCharacter(hit.collider)) continue;
                    if (hit.normal.y < 0.55f) continue;      // not a walkable floor/slope
                    float y0 = hit.point.y;
                    if (!found || y0 > y) { y = y0; found = true; }
                }
            }

            // Also take the ground height reported by ZoneSystem.
            float groundY = TerrainHeight(probe);
            if (!float.IsNaN(groundY))
            {
                if (!found || groundY > y) y = groundY;
                found = true;
            }

            return found;
        }

        // --- Forward collision sweep ---
        private bool SweepBlocked(Vector3 from, Vector3 delta, out float allowed)
        {
            allowed = delta.magnitude;
            if (allowed < 1e-5f) return false;
            Vector3 dir = delta / allowed;
            // Cast from the seat level: stepOverHeight is ABOVE the ground, and
            // the centre is `groundClearance` above it — a flat ground ray passes
            // *under* a 0.1–0.2 m kerb and misses it entirely.
            float buttY = from.y - groundClearance;
            float castY = buttY + stepOverHeight + collisionRadius;
            var hits = Physics.SphereCastAll(new Vector3(from.x, castY, from.z), collisionRadius, dir, allowed + collisionSkin, collisionMask, QueryTriggerInteraction.Ignore);
            bool blocked = false;
            float smallH = BikeConfig.SmallObstacleHeight(smallObstacleHeight);
            float smallW = BikeConfig.SmallObstacleWidth(smallObstacleWidth);
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.distance <= 0f) continue;
                if (IsOwnOrRider(hit.collider)) continue;
                if (IsCharacter(hit.collider)) continue;
                if (hit.collider is TerrainCollider) continue;   // ground handled by height
                // Ride through whole categories of small/soft clutter:
                //  - anything no wider than a sapling/stalk/thin post,
                //  - anything whose top is below the small obstacle height above the riding level,
                //  - pickable plants.
                Vector3 ext = hit.collider.bounds.size;
                if (smallW > 0f && Mathf.Max(ext.x, ext.z) < smallW) continue;
                if (hit.collider.bounds.max.y < buttY + smallH) continue;
                if (hit.collider.GetComponentInParent<Pickable>() != null) continue;
                // With Destruction Mode on, breakables hit fast enough to smash don't block.
                if (BikeConfig.DestructionMode(false) && Mathf.Abs(kinematicSpeed) > SmashSpeed && FindDestructible(hit.collider) != null) continue;
                // Contacts below the step-over height are ridden over.
                if (hit.point.y < buttY + stepOverHeight) continue;
                float d = hit.distance - collisionSkin;
                if (d < allowed) { allowed = Mathf.Max(0f, d); blocked = true; }
            }
            return blocked;
        }

        // --- Helpers ---
        private float MeasureGroundClearance()
        {
            float lowest = transform.position.y;
            bool found = false;
            foreach (var col in GetComponentsInChildren<Collider>(true))
            {
                if (col == null || col.isTrigger) continue;
                lowest = found ? Mathf.Min(lowest, col.bounds.min.y) : col.bounds.min.y;
                found = true;
            }
            if (!found) return 0f;
            return Mathf.Clamp(transform.position.y - lowest, 0f, 1.5f);
        }

        private static float TerrainHeight(Vector3 p)
        {
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs == null) return float.NaN;
                float gh = zs.GetGroundHeight(p);
                return float.IsNaN(gh) || float.IsInfinity(gh) ? float.NaN : gh;
            }
            catch
            {
                return float.NaN;
            }
        }

        private static float WaterLevel()
        {
            // Sea plane height from ZoneSystem.
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs != null) return zs.m_waterLevel;
            }
            catch { }
            return float.NaN;     // no zone system yet: treat as no water
        }

        /// <summary>True if the collider belongs to this bike (or is a child of one of its
        /// transforms) or is one of the current rider's colliders.</summary>
        private bool IsOwnOrRider(Collider c)
        {
            Transform t = c.transform;
            if (ownTransforms != null)
            {
                foreach (Transform b in ownTransforms)
                {
                    if (b == t || (b && t.IsChildOf(b)))
                        return true;
                }
            }
            if (riderColliders != null)
            {
                foreach (var rc in riderColliders)
                    if (rc == c) return true;
            }
            return false;
        }

        /// <summary>True if the collider is a player / enemy / tamed animal (never a ground hit).</summary>
        private bool IsCharacter(Collider c)
        {
            return characterMask != 0 && (characterMask & (1 << c.gameObject.layer)) != 0;
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        private static bool ValidRotation(Quaternion q)
        {
            float lengthSq = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return !float.IsNaN(lengthSq) && !float.IsInfinity(lengthSq) && lengthSq > 0.5f && lengthSq < 1.5f;
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float mag = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return mag > 1e-4f
                ? new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag)
                : Quaternion.identity;
        }
    }
}

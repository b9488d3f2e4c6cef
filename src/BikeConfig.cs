/*
 * Binds the bike's speed, handling, riding, animation and keyboard/gamepad settings as BepInEx
 * config entries, and hands them to the rest of the mod through small accessor methods. Init must
 * be called once with a ConfigFile. It binds every entry, tagging each with an increasing display
 * order through Desc, then runs MigrateOldDefaults and only then sets Ready. Until Ready is true,
 * each accessor returns the fallback its caller passes in, so callers supply their own defaults.
 * The migration rewrites a few stored values that still match old defaults, guarded by a stored
 * layout number so it runs only while that number is below CurrentLayout.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimBikeMod
{
    /// <summary>
    /// Player-tunable settings, exposed through BepInEx ConfigurationManager.
    /// Every accessor reads the (possibly unbound) config entry and falls back to the
    /// hard-coded default, so the mod behaves sensibly even before the entries are bound.
    /// </summary>
    internal static class BikeConfig
    {
        /// <summary>
        /// Set only as the last step of Init, after every entry is bound and migrated. While Init
        /// is still running, accessors therefore keep returning fallbacks even for entries already
        /// bound.
        /// </summary>
        public static bool Ready { get; private set; }

        /// <summary>Keybinding layout version, so new default keys can be migrated
        /// without clobbering anything the player remapped on purpose.</summary>
        const int CurrentLayout = 2;

        /// <summary>
        /// Every entry field stays null until Init binds it. That is why each accessor checks for
        /// null as well as Ready.
        /// </summary>
        static ConfigEntry<float> _baseSpeed, _cruiseMul, _sprintMul, _accel, _sprintAccelMul, _braking, _reverseSpeed;
        static ConfigEntry<float> _turnRate, _highSpeedSteer;
        static ConfigEntry<int> _tapsToSprint;
        static ConfigEntry<float> _smallObstacle, _smallObstacleW, _leanAngle, _sprintRock;
        static ConfigEntry<float> _hopMinHeight, _hopMaxHeight, _hopChargeTime;
        static ConfigEntry<bool> _wheelies, _fallOff, _sendFlying;
        static ConfigEntry<float> _enemyDmg, _enemyMinSpeed, _enemyPower;
        static ConfigEntry<bool> _destruction;
        static ConfigEntry<float> _crashSpeed;
        static ConfigEntry<bool> _cameraFollow;
        static ConfigEntry<float> _cameraFollowDelay;
        static ConfigEntry<float> _fastPedalAnimSpeed, _cadenceScale, _hipHeight;
        static ConfigEntry<KeyCode> _sprintKey;
        static ConfigEntry<bool> _mouseDrive;
        static ConfigEntry<KeyCode> _hopKey, _dismountKey, _leanForwardKey, _leanBackKey;
        static ConfigEntry<KeyCode> _radioNextKey, _radioOffKey, _volumeUpKey, _volumeDownKey;
        static ConfigEntry<KeyCode> _accelButton, _brakeButton, _hopButton, _dismountButton, _radioNextButton, _radioOffButton;
        /// <summary>
        /// Holds the layout number stored in the config file. MigrateOldDefaults compares it with
        /// CurrentLayout and then overwrites it.
        /// </summary>
        static ConfigEntry<int> _layout;

        /// <summary>
        /// Running counter read and incremented by every Desc call, so each entry gets a distinct
        /// Order in the order it is bound. For example, BaseSpeed gets 0, CruiseSpeedMultiplier
        /// gets 1, and so on down the list.
        /// </summary>
        static int _order;
        /// <summary>
        /// Wraps a description and an optional accepted-value range with ConfigurationManager
        /// attributes. The range stays null for bool and KeyCode entries, which are bound without
        /// one.
        /// </summary>
        static ConfigDescription Desc(string desc, AcceptableValueBase range = null)
        {
            return new ConfigDescription(desc, range,
                new ConfigurationManagerAttributes { ShowRestart = false, Order = _order++ });
        }

        /// <summary>
        /// Bind reads any value already saved under the same section and key, so the defaults given
        /// here only apply to entries the file does not yet contain. The order of these calls is
        /// also the order of the Order values.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            // With no config file, nothing is bound and Ready stays false, so every accessor keeps
            // returning its caller's fallback.
            if (cfg == null) return;
            // Resetting the counter means a second Init numbers the entries from zero again rather
            // than continuing from the previous run.
            _order = 0;

            // Each float entry carries an AcceptableValueRange, which BepInEx uses to limit the
            // values the entry accepts; for example BaseSpeed is kept between 1 and 60.
            _baseSpeed = cfg.Bind("Speed", "BaseSpeed", 12f,
                Desc("Top speed (m/s) when pedalling steadily at a cruise.", new AcceptableValueRange<float>(1f, 60f)));
            _cruiseMul = cfg.Bind("Speed", "CruiseSpeedMultiplier", 1f,
                Desc("Speed multiplier while just holding W / B (easy, relaxed pace).", new AcceptableValueRange<float>(0.1f, 5f)));
            _sprintMul = cfg.Bind("Speed", "SprintSpeedMultiplier", 1.7f,
                Desc("Speed multiplier while fast-pedalling (hold Shift, or tap-mash W / B).", new AcceptableValueRange<float>(0.1f, 6f)));
            _accel = cfg.Bind("Speed", "Acceleration", 9f,
                Desc("How quickly the bike reaches its target speed (m/s^2).", new AcceptableValueRange<float>(0.5f, 60f)));
            _sprintAccelMul = cfg.Bind("Speed", "SprintAccelMultiplier", 1.6f,
                Desc("Acceleration multiplier while fast-pedalling.", new AcceptableValueRange<float>(0.1f, 6f)));
            _braking = cfg.Bind("Speed", "Braking", 16f,
                Desc("Deceleration when braking / reversing (m/s^2).", new AcceptableValueRange<float>(1f, 80f)));
            _reverseSpeed = cfg.Bind("Speed", "ReverseSpeed", 2.5f,
                Desc("Top speed (m/s) when reversing (hold S when stopped).", new AcceptableValueRange<float>(0f, 20f)));

            // TurnRate is also one of the values MigrateOldDefaults may rewrite, from 85 to 130.
            _turnRate = cfg.Bind("Handling", "TurnRate", 130f,
                Desc("Steering rate (degrees/second at low speed). Higher = sharper turning.", new AcceptableValueRange<float>(10f, 240f)));
            _highSpeedSteer = cfg.Bind("Handling", "HighSpeedSteerFactor", 0.45f,
                Desc("Fraction of the low-speed steer rate still available at top speed (higher = more responsive / twitchier when moving fast).", new AcceptableValueRange<float>(0.05f, 1f)));
            // This is the only int setting besides the internal layout number, and it is limited
            // to 1 through 6.
            _tapsToSprint = cfg.Bind("Handling", "TapsToSprint", 2,
                Desc("Rapid taps of W / B inside the tap window needed to trigger fast pedalling.", new AcceptableValueRange<int>(1, 6)));
            // Height and width both allow 0 as their lower bound. Between them they set when an
            // obstacle counts as small enough to ride through.
            _smallObstacle = cfg.Bind("Handling", "SmallObstacleHeight", 0.65f,
                Desc("Obstacles shorter than this (metres above the ground) are ridden THROUGH: dropped food / items, " +
                     "plants, grass tufts, small stones. Taller obstacles (rocks, walls, trees, stumps) still stop the bike.",
                    new AcceptableValueRange<float>(0f, 2f)));
            _smallObstacleW = cfg.Bind("Handling", "SmallObstacleWidth", 0.35f,
                Desc("Obstacles narrower than this (metres across) are ridden through no matter how tall they are - " +
                     "saplings, shoots, thin stalks simply bend aside.", new AcceptableValueRange<float>(0f, 2f)));

            _leanAngle = cfg.Bind("Riding", "LeanAngle", 26f,
                Desc("Maximum angle (degrees) the bike and rider lean into corners. 0 = stay upright.", new AcceptableValueRange<float>(0f, 45f)));
            _sprintRock = cfg.Bind("Riding", "SprintRockAngle", 3f,
                Desc("Side-to-side rock (degrees) of the bike while sprinting out of the saddle.", new AcceptableValueRange<float>(0f, 15f)));
            // The hop minimum and maximum heights have separate ranges (0.05–3 and 0.1–50). The
            // charge time is limited to 0.05–4 seconds.
            _hopMinHeight = cfg.Bind("Riding", "BunnyHopMinHeight", 0.45f,
                Desc("Bunny hop height (m) for a quick tap of the hop key.", new AcceptableValueRange<float>(0.05f, 3f)));
            _hopMaxHeight = cfg.Bind("Riding", "BunnyHopMaxHeight", 1.8f,
                Desc("Bunny hop height (m) when the hop key is held for the full charge time - the longer you hold Space, the higher you go, up to this. Crank it up for silly moon jumps.", new AcceptableValueRange<float>(0.1f, 50f)));
            _hopChargeTime = cfg.Bind("Riding", "BunnyHopChargeTime", 1f,
                Desc("Seconds of holding the hop key to reach the maximum hop height.", new AcceptableValueRange<float>(0.05f, 4f)));
            _wheelies = cfg.Bind("Riding", "Wheelies", true,
                Desc("Lean back while pedalling for a wheelie, lean forward while braking for a stoppie."));
            _fallOff = cfg.Bind("Riding", "FallOffBike", false,
                Desc("True = a hard crash (above CrashKnockOffSpeed) throws the rider over the handlebars. False = you never fall off; the bike just stops."));
            _sendFlying = cfg.Bind("Riding", "SendEnemiesFlying", true,
                Desc("Ride into monsters / wild animals at speed and they go FLYING. Other players and tamed animals are never hit."));
            _enemyDmg = cfg.Bind("Riding", "EnemyHitDamage", 25f,
                Desc("Blunt damage dealt to an enemy you ride into (scaled by speed). 0 = harmless launches; the top of the slider hits like a battering ram.",
                    new AcceptableValueRange<float>(0f, 500f)));
            _enemyMinSpeed = cfg.Bind("Riding", "EnemyLaunchMinSpeed", 3f,
                Desc("Below this speed (m/s) enemies are just pushed aside instead of launched.", new AcceptableValueRange<float>(0f, 15f)));
            _enemyPower = cfg.Bind("Riding", "EnemyLaunchPower", 1f,
                Desc("How FAR enemies fly when you ride into them. 1 = normal bowling; crank it up for home-run launches across the map.", new AcceptableValueRange<float>(0.5f, 10f)));
            _destruction = cfg.Bind("Riding", "DestructionMode", true,
                Desc("SMASH MODE: ride through trees, rocks, bushes and structures and destroy them (they drop their normal resources). " +
                     "WARNING: this includes player buildings - including your own. Turn off to collide with things normally."));
            // The default of 13 m/s matches the Riding section's other speed thresholds in units.
            // The setting is read through CrashKnockOffSpeed.
            _crashSpeed = cfg.Bind("Riding", "CrashKnockOffSpeed", 13f,
                Desc("Only used when FallOffBike is True: hitting a solid obstacle faster than this (m/s) throws the rider off.", new AcceptableValueRange<float>(0f, 60f)));
            _cameraFollow = cfg.Bind("Riding", "CameraAutoFollow", true,
                Desc("Swing the camera back behind the bike when you stop moving the mouse / right stick."));
            _cameraFollowDelay = cfg.Bind("Riding", "CameraFollowDelay", 1f,
                Desc("Seconds without camera input before the camera starts swinging behind the bike.", new AcceptableValueRange<float>(0f, 10f)));

            _fastPedalAnimSpeed = cfg.Bind("Animation", "FastPedalAnimSpeed", 1.7f,
                Desc("Pedal cadence multiplier while sprinting out of the saddle.", new AcceptableValueRange<float>(1f, 4f)));
            _cadenceScale = cfg.Bind("Animation", "PedalCadenceScale", 1f,
                Desc("Scales how fast the legs turn the pedals for a given speed.", new AcceptableValueRange<float>(0.25f, 4f)));
            // This is the only range here that allows a negative value, so the hip can sit down to
            // 0.3 m below the saddle.
            _hipHeight = cfg.Bind("Animation", "SeatHipHeight", 0.1f,
                Desc("Height (m) of the rider's hip joint above the saddle. Raise if the rider sinks into the seat.", new AcceptableValueRange<float>(-0.3f, 0.5f)));

            // KeyCode entries use Unity's KeyCode enum and are bound without a range.
            _sprintKey = cfg.Bind("Controls - keyboard", "SprintKey", KeyCode.LeftShift,
                Desc("Hold for fast pedalling (stand up on the pedals). Tap-mashing W does the same."));
            _mouseDrive = cfg.Bind("Controls - keyboard", "MouseDrive", true,
                Desc("Hold LEFT MOUSE to pedal AND steer toward wherever the camera is looking."));

            _hopKey = cfg.Bind("Controls - keyboard", "BunnyHopKey", KeyCode.Space,
                Desc("Bunny hop. Hold to crouch and charge a higher hop, release to jump."));
            _dismountKey = cfg.Bind("Controls - keyboard", "DismountKey", KeyCode.E,
                Desc("Get off the bike (the same key that gets you on)."));
            _leanForwardKey = cfg.Bind("Controls - keyboard", "LeanForwardKey", KeyCode.Keypad8,
                Desc("Lean forward (brake + lean forward = stoppie)."));
            _leanBackKey = cfg.Bind("Controls - keyboard", "LeanBackKey", KeyCode.Keypad2,
                Desc("Lean back (pedal + lean back = wheelie)."));
            _radioNextKey = cfg.Bind("Controls - keyboard", "RadioNextKey", KeyCode.N,
                Desc("Next radio track."));
            _radioOffKey = cfg.Bind("Controls - keyboard", "RadioOffKey", KeyCode.B,
                Desc("Turn the radio off."));
            _volumeUpKey = cfg.Bind("Controls - keyboard", "RadioVolumeUpKey", KeyCode.RightBracket,
                Desc("Radio volume up."));
            _volumeDownKey = cfg.Bind("Controls - keyboard", "RadioVolumeDownKey", KeyCode.LeftBracket,
                Desc("Radio volume down."));

            // Gamepad bindings are also KeyCode values, using Unity's JoystickButton numbers. The
            // letters in the descriptions are their button labels.
            _accelButton = cfg.Bind("Controls - gamepad", "AccelButton", KeyCode.JoystickButton1,
                Desc("Pedal (default B). Hold = cruise, tap-mash = sprint. The right trigger also pedals."));
            _brakeButton = cfg.Bind("Controls - gamepad", "BrakeButton", KeyCode.JoystickButton0,
                Desc("Brake / reverse (default A). The left trigger also brakes."));
            _hopButton = cfg.Bind("Controls - gamepad", "BunnyHopButton", KeyCode.JoystickButton2,
                Desc("Bunny hop (default X). Hold to charge, release to jump."));
            _dismountButton = cfg.Bind("Controls - gamepad", "DismountButton", KeyCode.JoystickButton3,
                Desc("Get off the bike (default Y)."));
            _radioNextButton = cfg.Bind("Controls - gamepad", "RadioNextButton", KeyCode.JoystickButton5,
                Desc("Next radio track (default RB)."));
            _radioOffButton = cfg.Bind("Controls - gamepad", "RadioOffButton", KeyCode.JoystickButton4,
                Desc("Turn the radio off (default LB)."));

            // When the file has no stored layout, this entry starts at 1, which is below
            // CurrentLayout. A brand-new file therefore also passes through the migration once.
            // Its keys already hold the new defaults, so nothing moves and only the layout number
            // is written.
            _layout = cfg.Bind("Internal", "ControlLayoutVersion", 1,
                Desc("Used to migrate old default key bindings. Don't edit."));
            // This must come after the dismount, radio and turn-rate entries are bound, because
            // the migration reads their Value without a null check. It must also come before
            // Ready, so no accessor reads a value partway through migration.
            MigrateOldDefaults();

            Ready = true;
        }

        /// <summary>
        /// Replaces a setting only if it still equals its old default, so a key the player
        /// deliberately changed to something else is left alone. For example, DismountKey set to
        /// Space becomes E, but DismountKey set to F stays F.
        /// </summary>
        static void MigrateOldDefaults()
        {
            // Once the stored layout reaches CurrentLayout, this returns at once. A player who
            // later sets DismountKey back to Space keeps it on every future launch.
            if (_layout.Value >= CurrentLayout) return;

            // Tracks whether any value was actually rewritten, and only decides whether the log
            // line below is written.
            bool moved = false;
            if (_dismountKey.Value == KeyCode.Space)   { _dismountKey.Value  = KeyCode.E; moved = true; }   // Space -> E
            if (_radioNextKey.Value == KeyCode.E)      { _radioNextKey.Value = KeyCode.N; moved = true; }   // E -> N
            if (_radioOffKey.Value  == KeyCode.R)      { _radioOffKey.Value  = KeyCode.B; moved = true; }   // R -> B
            // The turn rate is a float read back from the file, so it is matched with
            // Approximately rather than ==.
            if (Mathf.Approximately(_turnRate.Value, 85f)) { _turnRate.Value = 130f; moved = true; }        // snappier default turning

            // The layout is written even when nothing moved, so the next Init returns early from
            // this method.
            _layout.Value = CurrentLayout;
            // The null-conditional call skips logging when the plugin's Log is not set.
            if (moved)
                ValheimBikePlugin.Log?.LogInfo("Bike config: moved old default keys to the new layout " +
                    "(Space = bunny hop, E = get off, N / B = radio).");
        }

        // ---- accessors --------------------------------------------------------

        static float F(ConfigEntry<float> e, float fallback) { return Ready && e != null ? e.Value : fallback; }
        /// <summary>
        /// Like F, this returns the bound value only after Init has finished and the entry exists,
        /// and otherwise the caller's fallback.
        /// </summary>
        static bool B(ConfigEntry<bool> e, bool fallback) { return Ready && e != null ? e.Value : fallback; }

        /// <summary>
        /// Once Ready is true, the caller's fallback is ignored and the bound value wins, even if
        /// the caller passes a different default from the one bound in Init.
        /// </summary>
        public static float BaseSpeed(float fallback) { return F(_baseSpeed, fallback); }
        public static float CruiseMultiplier(float fallback) { return F(_cruiseMul, fallback); }
        public static float SprintMultiplier(float fallback) { return F(_sprintMul, fallback); }
        public static float Acceleration(float fallback) { return F(_accel, fallback); }
        public static float SprintAccelMultiplier(float fallback) { return F(_sprintAccelMul, fallback); }
        public static float Braking(float fallback) { return F(_braking, fallback); }
        public static float ReverseSpeed(float fallback) { return F(_reverseSpeed, fallback); }
        public static float TurnRate(float fallback) { return F(_turnRate, fallback); }
        public static float HighSpeedSteer(float fallback) { return F(_highSpeedSteer, fallback); }
        /// <summary>
        /// Uses the same Ready-and-null test as F and B, written inline because there is no int
        /// helper.
        /// </summary>
        public static int TapsToSprint(int fallback) { return Ready && _tapsToSprint != null ? _tapsToSprint.Value : fallback; }
        public static float SmallObstacleHeight(float fallback) { return F(_smallObstacle, fallback); }
        public static float SmallObstacleWidth(float fallback) { return F(_smallObstacleW, fallback); }
        public static float LeanAngle(float fallback) { return F(_leanAngle, fallback); }
        public static float SprintRockAngle(float fallback) { return F(_sprintRock, fallback); }
        public static float HopMinHeight(float fallback) { return F(_hopMinHeight, fallback); }
        public static float HopMaxHeight(float fallback) { return F(_hopMaxHeight, fallback); }
        public static float HopChargeTime(float fallback) { return F(_hopChargeTime, fallback); }
        public static bool Wheelies(bool fallback) { return B(_wheelies, fallback); }
        public static bool FallOffBike(bool fallback) { return B(_fallOff, fallback); }
        public static bool SendEnemiesFlying(bool fallback) { return B(_sendFlying, fallback); }
        public static float EnemyHitDamage(float fallback) { return F(_enemyDmg, fallback); }
        public static float EnemyLaunchMinSpeed(float fallback) { return F(_enemyMinSpeed, fallback); }
        public static float EnemyLaunchPower(float fallback) { return F(_enemyPower, fallback); }
        public static bool DestructionMode(bool fallback) { return B(_destruction, fallback); }
        public static float CrashKnockOffSpeed(float fallback) { return F(_crashSpeed, fallback); }
        public static bool CameraAutoFollow(bool fallback) { return B(_cameraFollow, fallback); }
        public static float CameraFollowDelay(float fallback) { return F(_cameraFollowDelay, fallback); }
        public static float FastPedalAnimSpeed(float fallback) { return F(_fastPedalAnimSpeed, fallback); }
        public static float PedalCadenceScale(float fallback) { return F(_cadenceScale, fallback); }
        public static float SeatHipHeight(float fallback) { return F(_hipHeight, fallback); }

        /// <summary>
        /// The KeyCode version of F and B, with the same Ready-and-null test.
        /// </summary>
        static KeyCode K(ConfigEntry<KeyCode> e, KeyCode fallback) { return Ready && e != null ? e.Value : fallback; }
        /// <summary>
        /// Although it sits among the key bindings, MouseDrive is a bool and goes through B.
        /// </summary>
        public static bool MouseDrive(bool fallback) { return B(_mouseDrive, fallback); }
        public static KeyCode SprintKey(KeyCode f) { return K(_sprintKey, f); }
        public static KeyCode HopKey(KeyCode f) { return K(_hopKey, f); }
        public static KeyCode DismountKey(KeyCode f) { return K(_dismountKey, f); }
        public static KeyCode LeanForwardKey(KeyCode f) { return K(_leanForwardKey, f); }
        public static KeyCode LeanBackKey(KeyCode f) { return K(_leanBackKey, f); }
        public static KeyCode RadioNextKey(KeyCode f) { return K(_radioNextKey, f); }
        public static KeyCode RadioOffKey(KeyCode f) { return K(_radioOffKey, f); }
        public static KeyCode VolumeUpKey(KeyCode f) { return K(_volumeUpKey, f); }
        public static KeyCode VolumeDownKey(KeyCode f) { return K(_volumeDownKey, f); }
        /// <summary>
        /// Gamepad accessors read the "Controls - gamepad" entries exactly as the keyboard ones do,
        /// falling back to the passed KeyCode before Init completes.
        /// </summary>
        public static KeyCode AccelButton(KeyCode f) { return K(_accelButton, f); }
        public static KeyCode BrakeButton(KeyCode f) { return K(_brakeButton, f); }
        public static KeyCode HopButton(KeyCode f) { return K(_hopButton, f); }
        public static KeyCode DismountButton(KeyCode f) { return K(_dismountButton, f); }
        public static KeyCode RadioNextButton(KeyCode f) { return K(_radioNextButton, f); }
        public static KeyCode RadioOffButton(KeyCode f) { return K(_radioOffButton, f); }
    }
}

/*
 * Replaces the character motor's normal movement with a fuel-limited flight model that acts only
 * where the body has effective authority. StepFlight is given a time step and does the following
 * in order. It rebuilds its speed and fuel multipliers from the body's stats and items, and
 * decides whether the body is grounded from the motor and a downward ray. It then runs one of four
 * movement regimes (hover or jet, each grounded or airborne) on a private flight velocity, writes
 * that velocity into the motor, and checks for wall crashes, stomp slams and enemy rams. Update
 * only turns the body toward the aim and eases a per-instance camera offset. The teleport hook and
 * TriggerVectorSnap let outside code reset fuel and velocity or force a short dash, and every path
 * reads and rewrites the shared velocity, fuel and timers.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using RoR2.Stats;
using UnityEngine.Networking;
using KinematicCharacterController;
using R2API.Networking;

namespace OppressorMk2.Components
{
    [RequireComponent(typeof(CharacterBody))]
    [RequireComponent(typeof(CharacterMotor))]
    public sealed class OppressorFlightController : MonoBehaviour
    {
        /// <summary>
        /// Each call adds another handler, so calling this more than once would run the fuel reset
        /// more than once per map-zone teleport.
        /// </summary>
        public static void InitHooks()
        {
            On.RoR2.MapZone.TeleportBody += MapZone_TeleportBody;
        }

        /// <summary>
        /// The game's own teleport runs first so the body has already moved; then any flight
        /// controller on the body refills fuel to its floor and drops its momentum.
        /// </summary>
        private static void MapZone_TeleportBody(On.RoR2.MapZone.orig_TeleportBody orig, MapZone self, CharacterBody characterBody)
        {
            orig(self, characterBody);
            if (characterBody)
            {
                var flight = characterBody.GetComponent<OppressorFlightController>();
                if (flight)
                {
                    flight.OnVoidRespawn();
                }
            }
        }

        /// <summary>
        /// Speeds are world units per second before SpeedCompressionMult scales them; fuel capacity
        /// and regen rates are scaled by FuelMult.
        /// </summary>
        public const float BaseHoverSpeed      = 10.5f;
        public const float BaseJetSpeed        = 16.5f;
        public const float BaseMaxFuel         = 200f;
        public const float BaseHoverGroundRegen = 72f;
        public const float BaseJetGroundRegen   = 40f;
        /// <summary>
        /// A stall clears only on the ground once fuel is back to this share of max; with 200 max
        /// fuel that means 40 fuel.
        /// </summary>
        public const float StallUnlockFraction = 0.20f;
        /// <summary>
        /// Fuel floor after a teleport: with 200 max fuel, a body holding 30 is raised to 70, while
        /// one holding 150 keeps 150.
        /// </summary>
        public const float VoidRespawnMinFraction = 0.35f;

        /// <summary>
        /// Returns 0 instead of dividing when MaxFuel is near zero.
        /// </summary>
        public float FuelFraction => MaxFuel > 0.01f ? Mathf.Clamp01(CurrentFuel / MaxFuel) : 0f;

        private CharacterBody _body;
        private CharacterMotor _motor;
        private CharacterDirection _dir;
        private InputBankTest _input;

        public float CurrentFuel { get; private set; } = BaseMaxFuel;
        public float MaxFuel { get; private set; } = BaseMaxFuel;
        /// <summary>
        /// All three multipliers are rebuilt on every StepFlight from move speed and item counts,
        /// so they follow buffs as they change.
        /// </summary>
        public float FuelMult { get; private set; } = 1f;
        public float SpeedCompressionMult { get; private set; } = 1f;
        public float AuthorityMult { get; private set; } = 1f;
        public bool IsJetMode { get; private set; }
        /// <summary>
        /// IsGroundedRaw is this step's contact test, while IsGroundedOrGraced stays true up to
        /// 0.25 s after contact ends so small bumps don't flip the movement regime.
        /// </summary>
        public bool IsGroundedRaw { get; private set; }
        public bool IsGroundedOrGraced { get; private set; }
        public bool IsRechargingOnGround { get; private set; }
        public bool IsAirbraking { get; private set; }
        public bool IsFuelStalled { get; private set; }
        /// <summary>
        /// Net fuel per second over the last step, taken from the before and after values, so regen
        /// and burn in the same step cancel out.
        /// </summary>
        public float FuelChangeRate { get; private set; }
        public bool IsVectorSnapping => _vectorSnapTimer > 0f;
        public Vector3 GroundSlopeNormal { get; private set; } = Vector3.up;
        public float CurrentSpeed { get; private set; }
        public Vector3 CurrentVelocity => _flightVelocity;
        public float VisualBankAngleDeg { get; private set; }
        public float VisualPitchAngleDeg { get; private set; }
        public float ForwardInput { get; private set; }
        public float StrafeInput { get; private set; }
        public bool IsClimbing { get; private set; }
        public bool IsMovingInput { get; private set; }

        /// <summary>
        /// The model owns this velocity and writes it into the motor at the end of each step, so
        /// outside changes to the motor's velocity are lost unless StepFlight detects them as a
        /// large upward kick.
        /// </summary>
        private Vector3 _flightVelocity;
        /// <summary>
        /// A change of more than 25 units between steps is treated as a teleport.
        /// </summary>
        private Vector3 _prevPosition = Vector3.zero;
        /// <summary>
        /// Velocity from the end of the last step, used to detect outside launches and to measure
        /// crash impact speed.
        /// </summary>
        private Vector3 _prevVelocity = Vector3.zero;
        private bool _wasJetMode;
        /// <summary>
        /// These timers count down by dt in StepFlight and take effect while above zero.
        /// </summary>
        private float _groundGraceTimer;
        private float _airbrakeTimer;
        private float _externalImpulseGraceTimer;
        private float _crashCooldownTimer;
        private float _quailCooldownTimer;
        private bool _jumpWasDown;
        /// <summary>
        /// Midair boosts left, refilled to the Feather item count whenever raw ground contact is
        /// made.
        /// </summary>
        private int _featherBoostsRemaining;

        /// <summary>
        /// The dash lasts while _vectorSnapTimer is positive; during that time _vectorSnapVelocity
        /// is the velocity the flight velocity is pulled toward.
        /// </summary>
        private float _vectorSnapTimer;
        private float _dodgeCrashImmunityTimer;
        private Vector3 _vectorSnapVelocity;
        public Vector3 VectorSnapLocalDir { get; private set; }

        private float _stallSputterCooldown;

        /// <summary>
        /// The camera offset is smoothed on a cloned parameter asset; the starting values sit near
        /// the hover targets.
        /// </summary>
        private CameraTargetParams _camTarget;
        private CharacterCameraParams _runtimeCamParams;
        private float _smoothCamX;
        private float _smoothCamZ = -10.4f;
        private float _smoothCamY = 0.3f;

        /// <summary>
        /// Raises fuel to at least 35% of max without lowering it, clears the stall and zeroes
        /// flight velocity. The teleport hook calls it, and so does StepFlight when the body moves
        /// more than 25 units in one step.
        /// </summary>
        public void OnVoidRespawn()
        {
            float minFuel = MaxFuel * VoidRespawnMinFraction;
            if (CurrentFuel < minFuel) CurrentFuel = minFuel;
            IsFuelStalled = false;
            FuelChangeRate = 0f;
            _flightVelocity = Vector3.zero;
        }

        /// <summary>
        /// Starts a dash. It sets the flight and motor velocity to burstSpeed along desiredDir. For
        /// 0.38 s StepFlight pulls the velocity toward that burst instead of running its normal
        /// regimes, and for 0.6 s jet crashes are ignored. A near-zero direction falls back to the
        /// facing.
        /// </summary>
        public void TriggerVectorSnap(Vector3 desiredDir, float burstSpeed)
        {
            if (desiredDir.sqrMagnitude < 0.01f)
            {
                desiredDir = _dir ? _dir.forward : transform.forward;
            }
            desiredDir.Normalize();

            // The burst is also kept separately, because the normal step then only pulls the live
            // velocity back toward this value.
            _flightVelocity = desiredDir * burstSpeed;
            _vectorSnapVelocity = _flightVelocity;
            _vectorSnapTimer = 0.38f;
            _dodgeCrashImmunityTimer = 0.6f;

            if (_motor)
            {
                _motor.velocity = _flightVelocity;
            }

            // The bike frame comes from the current facing unless a usable aim replaces it below.
            Vector3 bikeForward = (_dir && _dir.forward.sqrMagnitude > 0.01f ? _dir.forward : transform.forward);
            if (_dir)
            {
                _dir.moveVector = Vector3.zero;
                _dir.driveFromRootRotation = false;
                _dir.shouldDirectPitch = false;
                _dir.pitch = 0f;
            }

            // Turn the bike to face the aim direction instantly
            if (_dir && _input && _input.aimDirection.sqrMagnitude > 0.001f)
            {
                // Only the horizontal part of the aim sets the yaw, so looking up or down doesn't
                // tilt the bike.
                Vector3 flatAim = new Vector3(_input.aimDirection.x, 0f, _input.aimDirection.z);
                if (flatAim.sqrMagnitude > 0.001f)
                {
                    flatAim.Normalize();
                    // Atan2(x, z) measures yaw from +Z toward +X, as Unity yaw does: an aim of (1,
                    // 0, 0) gives 90 degrees.
                    float aimYaw = Mathf.Atan2(flatAim.x, flatAim.z) * Mathf.Rad2Deg;
                    _dir.yaw = aimYaw;
                    bikeForward = flatAim;
                }
            }

            // Flatten to the horizontal plane
            bikeForward.y = 0f;
            // A facing that is straight up or down has nothing left after flattening, so world
            // forward is used.
            if (bikeForward.sqrMagnitude < 0.001f)
            {
                bikeForward = Vector3.forward;
            }
            bikeForward.Normalize();
            
            // In Unity's left-handed frame, Cross(up, forward) points right: a forward of +Z gives
            // +X.
            Vector3 bikeRight = Vector3.Cross(Vector3.up, bikeForward).normalized;
            
            float localForward = Vector3.Dot(desiredDir, bikeForward);
            float localRight = Vector3.Dot(desiredDir, bikeRight);

            // Dash direction relative to the bike: x is right, y is vertical, z is forward. With
            // the bike facing +Z and a dash along +X, it is (1, 0, 0).
            VectorSnapLocalDir = new Vector3(localRight, desiredDir.y, localForward);
        }

        /// <summary>
        /// CharacterDirection and InputBankTest aren't required components, so later code tests
        /// them before use.
        /// </summary>
        private void Awake()
        {
            _body = GetComponent<CharacterBody>();
            _motor = GetComponent<CharacterMotor>();
            _dir = GetComponent<CharacterDirection>();
            _input = GetComponent<InputBankTest>();
            _prevPosition = transform.position;
        }

        /// <summary>
        /// Routing is computed first so the tank is filled to the item-scaled MaxFuel and not to
        /// the base 200.
        /// </summary>
        private void Start()
        {
            RecalculateTurbineRouting();
            CurrentFuel = MaxFuel;
            _prevPosition = transform.position;

            // Stops CharacterDirection from steering itself from motion or pitch, so only the yaw
            // set here turns the body.
            if (_dir)
            {
                _dir.driveFromRootRotation = false;
                _dir.shouldDirectPitch = false;
                _dir.moveVector = Vector3.zero;
                _dir.pitch = 0f;
            }

            _camTarget = GetComponent<CameraTargetParams>();
            if (_camTarget && _camTarget.cameraParams)
            {
                // The clone means changes made in Update touch only this body's camera and not the
                // shared asset.
                _runtimeCamParams = UnityEngine.Object.Instantiate<CharacterCameraParams>(_camTarget.cameraParams);
                _runtimeCamParams.name = "ccpOppressorRuntime";
                _camTarget.cameraParams = _runtimeCamParams;
            }
        }

        /// <summary>
        /// Runs each rendered frame, and only for the authority; StepFlight turns the facing too,
        /// so yaw follows the aim between physics steps.
        /// </summary>
        private void Update()
        {
            if (!_body || !_body.hasEffectiveAuthority)
            {
                return;
            }

            float dt = Time.deltaTime;
            // A paused or zero-length frame would make the smoothing factors zero, so it is
            // skipped.
            if (dt <= 0.0001f)
            {
                return;
            }

            UpdateBikeFacing(dt);

            if (!_runtimeCamParams)
            {
                return;
            }

            // Speed is scaled against 22: at 11 units/s speedNorm is 0.5, so the jet camera
            // distance is halfway between -10.6 and -12.2, which is -11.4.
            float speedNorm = Mathf.Clamp01(CurrentSpeed / 22f);
            // Priority is dash, then airbrake, then jet, then hover; more negative values pull the
            // camera further back.
            float targetZ = IsVectorSnapping ? -11.8f : (IsAirbraking ? -9.2f : (IsJetMode ? Mathf.Lerp(-10.6f, -12.2f, speedNorm) : -10.2f));
            // The camera slides against the bank: 20 degrees of bank gives -0.28, capped at plus
            // or minus 0.45.
            float targetX = Mathf.Clamp(-VisualBankAngleDeg * 0.014f, -0.45f, 0.45f);
            float targetY = IsJetMode ? 0.25f : 0.3f;
            
            // Frame-rate independent easing: at dt 0.0167 about 11.8% of the gap closes per frame,
            // and the share closed per second is the same at any frame rate.
            float damp = 1f - Mathf.Exp(-7.5f * dt);
            _smoothCamZ = Mathf.Lerp(_smoothCamZ, targetZ, damp);
            _smoothCamX = Mathf.Lerp(_smoothCamX, targetX, damp);
            _smoothCamY = Mathf.Lerp(_smoothCamY, targetY, damp);

            _runtimeCamParams.data.idealLocalCameraPos = new Vector3(_smoothCamX, _smoothCamY, _smoothCamZ);
        }

        /// <summary>
        /// Hover mode snaps yaw to the flat aim, while jet mode turns toward it at an exponential
        /// rate. The direction component's own drive is cleared on every call so nothing else
        /// rotates the body.
        /// </summary>
        private void UpdateBikeFacing(float dt)
        {
            if (!_dir || !_input)
            {
                return;
            }

            _dir.moveVector = Vector3.zero;
            _dir.driveFromRootRotation = false;
            _dir.shouldDirectPitch = false;
            _dir.pitch = 0f;

            Vector3 aim = _input.aimDirection;
            Vector3 flatAim = new Vector3(aim.x, 0f, aim.z);
            // When the aim is almost vertical (flat length under 0.02) the yaw is kept, because
            // Atan2 would be unstable.
            if (flatAim.sqrMagnitude < 0.0004f)
            {
                return;
            }

            flatAim.Normalize();
            float aimYaw = Mathf.Atan2(flatAim.x, flatAim.z) * Mathf.Rad2Deg;

            if (IsJetMode)
            {
                // Turn rate is 26 during a dash, 14 grounded and 12 airborne, times AuthorityMult
                // clamped to 1–2. Airborne with AuthorityMult 1.5 it is 18, so at dt 0.02 about
                // 30% of the angle gap closes.
                float turnRate = (IsVectorSnapping ? 26f : (IsGroundedOrGraced ? 14f : 12f)) * Mathf.Clamp(AuthorityMult, 1f, 2.0f);
                // LerpAngle takes the short way round, so 350 to 10 degrees turns through 0 and
                // not through 180.
                _dir.yaw = Mathf.LerpAngle(_dir.yaw, aimYaw, 1f - Mathf.Exp(-turnRate * dt));
            }
            else
            {
                _dir.yaw = aimYaw;
            }
        }

        /// <summary>
        /// Builds the multipliers from how far move speed exceeds base move speed, with the sprint
        /// factor divided out so going into jet mode doesn't raise them.
        /// </summary>
        private void RecalculateTurbineRouting()
        {
            if (!_body)
            {
                return;
            }

            // The sprint multiplier is floored at 1 so dividing by it can't raise the speed.
            float currentSpeedMult = _body.isSprinting ? Mathf.Max(1f, _body.sprintingSpeedMultiplier) : 1f;
            float baseMoveSpeed = Mathf.Max(0.1f, _body.baseMoveSpeed);
            float dimensionlessMoveSpeed = _body.moveSpeed / currentSpeedMult;
            // stackNorm is the bonus fraction: moveSpeed 8.4 over base 7 gives 0.2, which makes
            // SpeedCompressionMult 1.036 and AuthorityMult 1.1.
            float stackNorm = Mathf.Max(0f, (dimensionlessMoveSpeed / baseMoveSpeed) - 1f);

            int featherCount = _body.inventory ? _body.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.Feather) : 0;

            // Fuel grows faster with speed than top speed does. With stackNorm 0.2 and two
            // Feathers, the fuel factor is 1.164 times 1.4, about 1.63, and MaxFuel becomes about
            // 326.
            SpeedCompressionMult = 1f + (0.18f * stackNorm);
            // Each feather adds 20% max fuel.
            float rawFuelMult = (1f + (0.82f * stackNorm)) * (1f + (0.2f * featherCount));
            
            // Keeps the fill fraction when capacity changes (100 of 200 becomes 150 of 300).
            // Changes of 0.1 or less are ignored so float noise doesn't drift fuel, and the floor
            // of 1 keeps the division finite.
            float oldMaxFuel = Mathf.Max(1f, MaxFuel);
            float fuelFraction = Mathf.Clamp01(CurrentFuel / oldMaxFuel);
            FuelMult = rawFuelMult;
            MaxFuel = BaseMaxFuel * FuelMult;
            if (Mathf.Abs(MaxFuel - oldMaxFuel) > 0.1f)
            {
                CurrentFuel = fuelFraction * MaxFuel;
            }

            AuthorityMult = 1f + (0.5f * stackNorm);
        }

        /// <summary>
        /// One physics step, skipped if components are missing, dt is tiny or authority is absent.
        /// Order matters: timers tick, ground and jet state are decided, one-shot boosts apply,
        /// then exactly one regime sets velocity and fuel. The motor receives the result, visuals
        /// follow, and crashes and rams may overwrite the velocity last.
        /// </summary>
        public void StepFlight(float dt)
        {
            if (!_body || !_motor || !_input || dt <= 0.0001f)
            {
                return;
            }
            if (!_body.hasEffectiveAuthority)
            {
                return;
            }
            RecalculateTurbineRouting();

            // 625 is 25 squared, so a jump of more than 25 units in one step resets fuel and
            // velocity as a teleport.
            if (Vector3.SqrMagnitude(transform.position - _prevPosition) > 625f)
            {
                OnVoidRespawn();
            }
            _prevPosition = transform.position;

            if (_crashCooldownTimer > 0f) _crashCooldownTimer -= dt;
            if (_quailCooldownTimer > 0f) _quailCooldownTimer -= dt;
            if (_stallSputterCooldown > 0f) _stallSputterCooldown -= dt;
            if (_externalImpulseGraceTimer > 0f) _externalImpulseGraceTimer -= dt;
            if (_vectorSnapTimer > 0f) _vectorSnapTimer -= dt;
            if (_dodgeCrashImmunityTimer > 0f) _dodgeCrashImmunityTimer -= dt;

            // A rise of more than 10.5 in vertical motor velocity that ends above 14 (for example
            // from 2 to 15) counts as an outside launch. The model takes over the motor's velocity
            // and drops ground grace, and for 0.55 s it lets vertical speed decay instead of
            // snapping it to targets.
            if (_motor.velocity.y - _prevVelocity.y > 10.5f && _motor.velocity.y > 14f)
            {
                _externalImpulseGraceTimer = 0.55f;
                _flightVelocity = _motor.velocity;
                _groundGraceTimer = 0f;
            }

            bool rawMotorGrounded = _motor.isGrounded;
            bool manualRayGrounded = false;
            Vector3 manualRayNormal = Vector3.up;
            // The ray starts 0.35 above the origin and reaches further while already grounded
            // (1.15) than while airborne (0.65), so contact holds once it is made.
            float manualRayLength = IsGroundedOrGraced ? 1.15f : 0.65f;

            if (Physics.Raycast(transform.position + Vector3.up * 0.35f, Vector3.down, out RaycastHit rayHit, manualRayLength, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Surfaces steeper than 52 degrees don't count as ground for the ray.
                if (Vector3.Angle(rayHit.normal, Vector3.up) <= 52f)
                {
                    manualRayGrounded = true;
                    manualRayNormal = rayHit.normal;
                }
            }

            // The ray alone counts as ground only when not rising faster than 2.5 and outside
            // launch grace, so takeoffs and launches aren't pulled back down.
            IsGroundedRaw = rawMotorGrounded || (manualRayGrounded && _flightVelocity.y <= 2.5f && _externalImpulseGraceTimer <= 0f);
            if (IsGroundedRaw)
            {
                _groundGraceTimer = 0.25f;
                GroundSlopeNormal = manualRayNormal;
                int currentFeathers = _body.inventory ? _body.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.Feather) : 0;
                _featherBoostsRemaining = currentFeathers;
            }
            else if (_groundGraceTimer > 0f)
            {
                _groundGraceTimer -= dt;
                // Grace ends at once when nothing lies within about 1.2 below the origin, so
                // riding off a ledge switches straight to an air regime.
                if (!Physics.Raycast(transform.position + Vector3.up * 0.35f, Vector3.down, 1.55f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    _groundGraceTimer = 0f;
                }
            }
            else
            {
                GroundSlopeNormal = Vector3.up;
            }

            IsGroundedOrGraced = IsGroundedRaw || _groundGraceTimer > 0f;
            // Jet mode is the sprint state.
            IsJetMode = _body.isSprinting;

            // Entering jet cancels any airbrake. Leaving jet faster than 9.45 (90% of 10.5) starts
            // a 1.55 s airbrake that eases speed down toward hover pace.
            if (IsJetMode && !_wasJetMode)
            {
                _airbrakeTimer = 0f;
                RoR2.Util.PlaySound("Play_Oppressor_afterburner_ignite", gameObject);
            }
            else if (!IsJetMode && _wasJetMode && _flightVelocity.magnitude > BaseHoverSpeed * 0.9f)
            {
                _airbrakeTimer = 1.55f;
                RoR2.Util.PlaySound("Play_Oppressor_airbrake_spool", gameObject);
            }
            _wasJetMode = IsJetMode;

            Vector3 stickInput = _input.moveVector;
            // The forward direction keeps the aim's pitch so airborne jet thrust climbs or dives
            // with it; the flattened copy below steers all horizontal logic.
            Vector3 bikeForward = _input.aimDirection.sqrMagnitude > 0.001f ? _input.aimDirection.normalized : (_dir ? _dir.forward : transform.forward);
            Vector3 flatForward = new Vector3(bikeForward.x, 0f, bikeForward.z);
            if (flatForward.sqrMagnitude < 0.001f)
            {
                flatForward = (_dir && _dir.forward.sqrMagnitude > 0.01f ? _dir.forward : transform.forward);
            }
            // Falls back to the facing and then to world forward so the bike frame is never zero
            // length.
            flatForward.y = 0f;
            if (flatForward.sqrMagnitude < 0.001f)
            {
                flatForward = Vector3.forward;
            }
            flatForward.Normalize();
            Vector3 bikeRight = Vector3.Cross(Vector3.up, flatForward).normalized;

            // Stick input projected onto the bike's flat forward and right axes.
            float stickForward = Vector3.Dot(stickInput, flatForward);
            float stickRight = Vector3.Dot(stickInput, bikeRight);

            bool jumpDown = _input.jump.down;
            // True only on the step the jump button goes down; the held state is kept for the next
            // step.
            bool jumpJustPressed = jumpDown && !_jumpWasDown;
            _jumpWasDown = jumpDown;

            ForwardInput = Mathf.Clamp(stickForward, -1f, 1f);
            StrafeInput = Mathf.Clamp(stickRight, -1f, 1f);
            IsClimbing = jumpDown && !IsFuelStalled && CurrentFuel > 0.5f;
            IsMovingInput = stickInput.sqrMagnitude > 0.04f || IsClimbing;

            // Aim pitch in degrees; clamping the input to plus or minus 0.95 keeps it within about
            // 72 degrees.
            float pitchDeg = Mathf.Asin(Mathf.Clamp(bikeForward.y, -0.95f, 0.95f)) * Mathf.Rad2Deg;

            int jumpBoostCount = _body.inventory ? _body.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.JumpBoost) : 0;

            // Jet dash from JumpBoost, at most once per 0.85 s. The burst is 8.5 plus 3.5 per
            // stack, so with 2 stacks 15.5 is added along the stick direction, or along the flat
            // forward when there is no stick input.
            if (jumpJustPressed && IsJetMode && jumpBoostCount > 0 && _quailCooldownTimer <= 0f)
            {
                _quailCooldownTimer = 0.85f;
                Vector3 quailDir = stickInput.sqrMagnitude > 0.05f ? stickInput.normalized : flatForward;
                float quailBurstSpeed = 8.5f + (3.5f * jumpBoostCount);
                _flightVelocity += quailDir * quailBurstSpeed;
                RoR2.Util.PlaySound("Play_Oppressor_afterburner_ignite", gameObject);
            }

            bool featherBoostActive = false;
            // A Feather boost adds 7 to vertical speed with a minimum of 13.5 (-3 becomes 13.5, 10
            // becomes 17). The 0.25 s grace and featherBoostActive stop this step's air regime
            // from cancelling the kick or charging fuel for it.
            if (jumpJustPressed && !IsGroundedOrGraced && !IsFuelStalled && _featherBoostsRemaining > 0)
            {
                _featherBoostsRemaining--;
                _flightVelocity.y = Mathf.Max(_flightVelocity.y + 7f, 13.5f);
                _externalImpulseGraceTimer = 0.25f;
                featherBoostActive = true;
                RoR2.Util.PlaySound("Play_Oppressor_afterburner_ignite", gameObject);
            }

            // canBurnFuel is taken before the unstall check, so a stall that clears on this step
            // still blocks auto-launch until the next one.
            bool canBurnFuel = !IsFuelStalled && CurrentFuel > 0.5f;
            if (IsFuelStalled && IsGroundedOrGraced && FuelFraction >= StallUnlockFraction)
            {
                IsFuelStalled = false;
            }

            bool autoLaunchActive = false;
            // From the ground, holding jump launches; so does jet mode with the stick over 0.25
            // forward and the aim pitched above 17 degrees.
            if (IsGroundedOrGraced && canBurnFuel)
            {
                if (jumpDown)
                {
                    autoLaunchActive = true;
                }
                else if (IsJetMode && stickForward > 0.25f && pitchDeg > 17f)
                {
                    autoLaunchActive = true;
                }
            }

            if (autoLaunchActive)
            {
                // ForceUnground keeps the kinematic motor from snapping back to the ground for
                // 0.15 s. The local flags are cleared so this same step already runs an air
                // regime.
                _motor.Motor.ForceUnground(0.15f);
                IsGroundedRaw = false;
                IsGroundedOrGraced = false;
                _groundGraceTimer = 0f;
            }

            // In jet mode, pulling back more than 0.25 holds the airbrake; after leaving jet, the
            // timer holds it in any mode.
            bool isHoldingAirbrake = (IsJetMode && stickForward < -0.25f) || _airbrakeTimer > 0f;
            if (_airbrakeTimer > 0f)
            {
                // Pulling back drains the airbrake timer 2.1 times faster.
                float decay = stickForward < -0.2f ? 2.1f : 1f;
                _airbrakeTimer = Mathf.Max(0f, _airbrakeTimer - (dt * decay));
            }
            IsAirbraking = isHoldingAirbrake && CurrentSpeed > 4.5f;

            var gravityParams = _motor.gravityParameters;
            // With an anti-gravity granter channeled the motor applies no gravity of its own, so
            // all vertical motion comes from the flight velocity; it is reapplied on every step.
            gravityParams.channeledAntiGravityGranterCount = 1;
            _motor.gravityParameters = gravityParams;

            float effectiveHoverSpeed = BaseHoverSpeed * SpeedCompressionMult;
            float effectiveJetSpeed = BaseJetSpeed * SpeedCompressionMult;

            UpdateBikeFacing(dt);

            IsRechargingOnGround = false;
            float oldFuel = CurrentFuel;

            // Exactly one branch runs: a dash overrides everything, then grounded hover, airborne
            // hover, grounded jet and airborne jet.
            if (_vectorSnapTimer > 0f)
            {
                _flightVelocity = Vector3.Lerp(_flightVelocity, _vectorSnapVelocity, 1f - Mathf.Exp(-14f * dt));
            }
            else if (!IsJetMode && IsGroundedOrGraced)
            {
                // Hover ground regen is 72 per second times FuelMult, so with FuelMult 1 an empty
                // 200 tank refills in about 2.8 s.
                CurrentFuel = Mathf.Min(MaxFuel, CurrentFuel + (BaseHoverGroundRegen * FuelMult * dt));
                IsRechargingOnGround = CurrentFuel < MaxFuel - 0.1f;

                // Full hover speed in the stick direction regardless of stick magnitude; no input
                // aims for a stop.
                Vector3 targetMoveVelocity = stickInput.sqrMagnitude > 0.01f ? stickInput.normalized * effectiveHoverSpeed : Vector3.zero;

                if (_airbrakeTimer > 0f)
                {
                    // During an airbrake, horizontal speed eases toward the stick target at 1.65,
                    // or 4.8 when pulling back, scaled by AuthorityMult clamped to 1–1.8.
                    float airbrakeDamp = (stickForward < -0.2f ? 4.8f : 1.65f) * Mathf.Clamp(AuthorityMult, 1f, 1.8f);
                    Vector3 hVel = new Vector3(_flightVelocity.x, 0f, _flightVelocity.z);
                    hVel = Vector3.Lerp(hVel, targetMoveVelocity, 1f - Mathf.Exp(-airbrakeDamp * dt));
                    _flightVelocity.x = hVel.x;
                    _flightVelocity.z = hVel.z;
                }
                else
                {
                    bool hasInput = stickInput.sqrMagnitude > 0.01f;
                    var hVel = new Vector3(_flightVelocity.x, 0f, _flightVelocity.z);
                    // Counts as reversing when moving faster than 1 and the target points more
                    // than about 98 degrees away (dot below -0.15), which gets the stronger drag.
                    bool isBrakingOrReversing = hasInput && hVel.sqrMagnitude > 1f && Vector3.Dot(hVel.normalized, targetMoveVelocity.normalized) < -0.15f;

                    // With AuthorityMult 1 and dt 0.02, reversing closes 19% of the speed gap per
                    // step, steering 14%, and coasting with no input only 5%.
                    float dragStrength = hasInput ? (isBrakingOrReversing ? 10.5f : 7.6f) * Mathf.Clamp(AuthorityMult, 1f, 1.8f) : 2.75f;
                    
                    hVel = Vector3.Lerp(hVel, targetMoveVelocity, 1f - Mathf.Exp(-dragStrength * dt));
                    // With no input, leftover speed under 0.16 is zeroed so the bike actually
                    // stops.
                    if (!hasInput && hVel.magnitude < 0.16f) hVel = Vector3.zero;
                    
                    _flightVelocity.x = hVel.x;
                    _flightVelocity.z = hVel.z;
                }

                if (_externalImpulseGraceTimer <= 0f)
                {
                    // A small downward speed keeps contact: -1.5 when the motor reports ground,
                    // and -4.5 when only the ray or grace does, to pull the body onto the surface.
                    _flightVelocity.y = rawMotorGrounded ? -1.5f : -4.5f;
                }
            }
            else if (!IsJetMode && !IsGroundedOrGraced)
            {
                Vector3 targetMoveVelocity = stickInput.sqrMagnitude > 0.01f ? stickInput.normalized * effectiveHoverSpeed : Vector3.zero;

                bool hasInput = stickInput.sqrMagnitude > 0.01f;
                var hVel = new Vector3(_flightVelocity.x, 0f, _flightVelocity.z);
                bool isBrakingOrReversing = hasInput && hVel.sqrMagnitude > 1f && Vector3.Dot(hVel.normalized, targetMoveVelocity.normalized) < -0.15f;
                // Airborne hover uses softer drag than on the ground; an active airbrake timer
                // forces the gentle 1.65.
                float dragStrength = _airbrakeTimer > 0f ? 1.65f : (hasInput ? (isBrakingOrReversing ? 8.2f : 6.2f) * Mathf.Clamp(AuthorityMult, 1f, 1.8f) : 1.65f);
                hVel = Vector3.Lerp(hVel, targetMoveVelocity, 1f - Mathf.Exp(-dragStrength * dt));
                _flightVelocity.x = hVel.x;
                _flightVelocity.z = hVel.z;

                // Vertical priority: during launch grace speed falls by 12 per second squared, a
                // stall sinks toward -6.5, holding jump climbs toward a target while burning 24
                // fuel per second, and otherwise the bike glides down toward -3.5.
                if (_externalImpulseGraceTimer > 0f)
                {
                    _flightVelocity.y -= 12f * dt;
                }
                else if (IsFuelStalled)
                {
                    _flightVelocity.y = Mathf.Lerp(_flightVelocity.y, -6.5f, 1f - Mathf.Exp(-6f * dt));
                }
                else if (jumpDown && CurrentFuel > 0f)
                {
                    // Climb target is 8.5 times SpeedCompressionMult clamped to 1–1.4, so a
                    // multiplier of 1.2 gives 10.2.
                    float boostRiseTarget = 8.5f * Mathf.Clamp(SpeedCompressionMult, 1f, 1.4f);
                    _flightVelocity.y = Mathf.Lerp(_flightVelocity.y, boostRiseTarget, 1f - Mathf.Exp(-9f * dt));
                    if (!featherBoostActive)
                    {
                        ConsumeFuel(24f * dt);
                    }
                }
                else
                {
                    _flightVelocity.y = Mathf.Lerp(_flightVelocity.y, -3.5f, 1f - Mathf.Exp(-6.5f * dt));
                }
            }
            else if (IsJetMode && IsGroundedOrGraced)
            {
                // Jet mode regens on the ground at 40 per second, slower than hover's 72.
                CurrentFuel = Mathf.Min(MaxFuel, CurrentFuel + (BaseJetGroundRegen * FuelMult * dt));
                IsRechargingOnGround = CurrentFuel < MaxFuel - 0.1f;

                Vector3 gHVel = new Vector3(_flightVelocity.x, 0f, _flightVelocity.z);
                float authMult = Mathf.Clamp(AuthorityMult, 1f, 2f);
                float groundVelBlend = 3.2f * authMult;

                // Pulling back first brakes any forward motion above 1.2 toward zero. Once slow,
                // it reverses at 48% of hover speed (5.04 at base) with strafe at 55%.
                if (stickForward < -0.25f)
                {
                    float forwardDot = Vector3.Dot(gHVel, flatForward);
                    if (forwardDot > 1.2f)
                    {
                        gHVel = Vector3.Lerp(gHVel, Vector3.zero, 1f - Mathf.Exp(-5.5f * AuthorityMult * dt));
                    }
                    else
                    {
                        Vector3 reverseTarget = (-flatForward * (effectiveHoverSpeed * 0.48f)) + (bikeRight * (stickRight * effectiveHoverSpeed * 0.55f));
                        gHVel = Vector3.Lerp(gHVel, reverseTarget, 1f - Mathf.Exp(-5f * dt));
                    }
                }
                else
                {
                    // With no forward stick the bike still drives at 82% of jet speed.
                    float powerBlend = stickForward > 0.05f ? stickForward : 0.82f;
                    Vector3 forwardTarget = (flatForward * (effectiveJetSpeed * powerBlend)) + (bikeRight * (stickRight * effectiveJetSpeed * 0.62f));
                    // Diagonal input is capped at 1.08 times jet speed: at base 16.5, full forward
                    // and right gives about 19.4, which is scaled down to 17.82.
                    if (forwardTarget.magnitude > effectiveJetSpeed * 1.08f)
                    {
                        forwardTarget = forwardTarget.normalized * (effectiveJetSpeed * 1.08f);
                    }

                    gHVel = Vector3.Lerp(gHVel, forwardTarget, 1f - Mathf.Exp(-groundVelBlend * dt));
                }

                _flightVelocity.x = gHVel.x;
                _flightVelocity.z = gHVel.z;

                if (_externalImpulseGraceTimer <= 0f)
                {
                    // Grounded jet mode holds a stronger downward speed than hover (-2.2 or -5) to
                    // keep the faster bike on slopes.
                    _flightVelocity.y = rawMotorGrounded ? -2.2f : -5f;
                }
            }
            else
            {
                // Air blend rate 3.1 times AuthorityMult clamped to 1–2.
                float airVelBlend = 3.1f * Mathf.Clamp(AuthorityMult, 1f, 2f);
                if (IsFuelStalled)
                {
                    // A stalled jet glides forward with at least 35% forward and 70% strafe
                    // authority, at most 1.15 times hover speed, sinking toward -6.5.
                    Vector3 stalledVector = (flatForward * Mathf.Max(0.35f, stickForward)) + (bikeRight * stickRight * 0.7f);
                    if (stalledVector.sqrMagnitude > 1f) stalledVector.Normalize();
                    Vector3 stalledTarget = stalledVector * (effectiveHoverSpeed * 1.15f);
                    stalledTarget.y = -6.5f;
                    _flightVelocity = Vector3.Lerp(_flightVelocity, stalledTarget, 1f - Mathf.Exp(-3.5f * dt));
                }
                else
                {
                    Vector3 jetTarget;
                    if (stickForward < -0.25f)
                    {
                        // Airbraking in the air aims for zero forward speed with strafe only;
                        // holding jump climbs at 7.5, otherwise the bike sinks at 2.2. The rate
                        // scales with the unclamped AuthorityMult.
                        jetTarget = bikeRight * (stickRight * effectiveHoverSpeed * 0.65f);
                        jetTarget.y = jumpDown ? 7.5f : -2.2f;
                        _flightVelocity = Vector3.Lerp(_flightVelocity, jetTarget, 1f - Mathf.Exp(-4.8f * AuthorityMult * dt));
                    }
                    else
                    {
                        // Without forward stick, thrust is 78% of jet speed; it acts along the
                        // pitched aim, so looking up climbs and looking down dives.
                        float thrustForwardSpeed = stickForward > 0.05f ? effectiveJetSpeed : (effectiveJetSpeed * 0.78f);
                        jetTarget = (bikeForward * thrustForwardSpeed) + (bikeRight * (stickRight * effectiveJetSpeed * 0.58f));

                        if (jumpDown)
                        {
                            // Holding jump sets a minimum climb of 9.5 times SpeedCompressionMult
                            // clamped to 1–1.35.
                            jetTarget.y = Mathf.Max(jetTarget.y, (9.5f * Mathf.Clamp(SpeedCompressionMult, 1f, 1.35f)));
                        }
                        if (_externalImpulseGraceTimer > 0f)
                        {
                            // During launch grace the target can't drop more than 10 per second
                            // squared below the current vertical speed, so a launch arcs over
                            // instead of being cut short.
                            jetTarget.y = Mathf.Max(jetTarget.y, _flightVelocity.y - (10f * dt));
                        }
                        _flightVelocity = Vector3.Lerp(_flightVelocity, jetTarget, 1f - Mathf.Exp(-airVelBlend * dt));
                    }

                    if (_externalImpulseGraceTimer <= 0f && !featherBoostActive)
                    {
                        // Burn is 12.5 plus up to 10.5 as climb speed nears 10, plus 6.5 while
                        // jump is held. Climbing at 5 with jump held costs 24.25 per second, which
                        // empties a 200 tank in about 8.2 s.
                        float climbRatio = Mathf.Clamp01(_flightVelocity.y / 10f);
                        float baseBurn = 12.5f + (climbRatio * 10.5f) + (jumpDown ? 6.5f : 0f);
                        ConsumeFuel(baseBurn * dt);
                    }
                }
            }

            FuelChangeRate = (CurrentFuel - oldFuel) / dt;

            // The motor now carries the model's velocity; any later crash or ram handling writes
            // the motor again itself.
            _motor.velocity = _flightVelocity;
            CurrentSpeed = _flightVelocity.magnitude;

            // Sideways drift and forward speed in the bike frame feed the visual bank and pitch.
            float lateralSlip = Vector3.Dot(_flightVelocity, bikeRight);
            float forwardSpeedAlongBike = Vector3.Dot(_flightVelocity, flatForward);
            float bankScale = IsJetMode ? 28f : 14f;

            if (IsVectorSnapping)
            {
                // During a dash the bank follows the dash direction, up to 34 degrees.
                VisualBankAngleDeg = Mathf.Clamp(-Vector3.Dot(_vectorSnapVelocity.normalized, bikeRight) * 34f, -34f, 34f);
            }
            else
            {
                // Bank comes mostly from the stick, plus a slip term: full right stick in jet mode
                // with no drift gives -28 degrees.
                VisualBankAngleDeg = Mathf.Clamp((-stickRight * bankScale) - (lateralSlip / Mathf.Max(8f, effectiveJetSpeed) * 12f), -32f, 32f);
            }
            
            if (IsVectorSnapping)
            {
                float snapForwardDot = Vector3.Dot(_vectorSnapVelocity.normalized, flatForward);
                // Dash pitch tips forward with forward dashes and back with rising ones, clamped
                // to -18 through 14.
                VisualPitchAngleDeg = Mathf.Clamp((snapForwardDot * 10f) - (_vectorSnapVelocity.normalized.y * 18f), -18f, 14f);
            }
            else if (IsAirbraking)
            {
                VisualPitchAngleDeg = -15f;
            }
            else if (!IsGroundedOrGraced && IsJetMode)
            {
                // Airborne jet pitch follows the flight path: climbing at 6 with speed 12 gives
                // asin(0.5), which is -30 degrees, then -25.5 after scaling. The speed floor of 6
                // stops slow vertical drift from saturating it.
                float velocityPitch = -Mathf.Asin(Mathf.Clamp(_flightVelocity.y / Mathf.Max(6f, CurrentSpeed), -0.75f, 0.75f)) * Mathf.Rad2Deg;
                VisualPitchAngleDeg = Mathf.Clamp(velocityPitch * 0.85f, -38f, 38f);
            }
            else
            {
                // Elsewhere pitch leans gently with forward speed, at most 10 degrees either way.
                VisualPitchAngleDeg = Mathf.Clamp(forwardSpeedAlongBike * (IsJetMode ? 0.55f : 0.45f), -10f, 10f);
            }

            // These run after the motor write and may replace both the flight velocity and the
            // motor velocity.
            CheckObstacleCrashAndHeadstompers();
            CheckKineticEnemyRamming(dt);

            // Stored after crash and ram adjustments, so the next step's impulse and crash tests
            // compare against the final velocity.
            _prevVelocity = _flightVelocity;
        }

        /// <summary>
        /// Fuel stops at zero, and reaching 0.01 or less stalls the engine. The sputter sound is
        /// held to once per 1.6 s.
        /// </summary>
        private void ConsumeFuel(float amount)
        {
            if (amount <= 0f) return;
            CurrentFuel = Mathf.Max(0f, CurrentFuel - amount);
            if (CurrentFuel <= 0.01f && !IsFuelStalled)
            {
                IsFuelStalled = true;
                if (_stallSputterCooldown <= 0f)
                {
                    _stallSputterCooldown = 1.6f;
                    RoR2.Util.PlaySound("Play_Oppressor_stall_sputter", gameObject);
                }
            }
        }

        /// <summary>
        /// Tests against last step's velocity by sweeping a 0.55 sphere 1.35 ahead of the body
        /// core. A stomp slam takes priority over a wall crash.
        /// </summary>
        private void CheckObstacleCrashAndHeadstompers()
        {
            if (!_body || !_body.healthComponent || !_body.healthComponent.alive) return;

            float impactSpeed = _prevVelocity.magnitude;
            // Below 12 units per second neither a stomp nor a crash can happen.
            if (impactSpeed < 12f) return;

            bool hasFallBoots = _body.inventory && _body.inventory.GetItemCountEffective(RoR2.RoR2Content.Items.FallBoots) > 0;

            Vector3 investigateDir = _prevVelocity.normalized;
            if (Physics.SphereCast(_body.corePosition, 0.55f, investigateDir, out RaycastHit hit, 1.35f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Speed straight into the surface; a glancing hit scores low even when fast.
                float intoSurfaceSpeed = Vector3.Dot(_prevVelocity, -hit.normal);
                float normalAngle = Vector3.Angle(hit.normal, Vector3.up);

                // A stomp needs FallBoots, a floor under 45 degrees, a fall faster than 12 and an
                // expired cooldown; it then skips all crash handling.
                if (hasFallBoots && normalAngle < 45f && _prevVelocity.y < -12f && _crashCooldownTimer <= 0f)
                {
                    _crashCooldownTimer = 1.0f;
                    TriggerHeadstomperDiveSlam(hit.point, impactSpeed);
                    return;
                }

                // Walls of 44 degrees or more, or head-on hits at 19 or faster, qualify. A crash
                // also needs jet mode, no dash immunity, at least 15.5 into the surface and an
                // expired cooldown.
                if (normalAngle >= 44f || intoSurfaceSpeed >= 19f)
                {
                    if (IsJetMode && _dodgeCrashImmunityTimer <= 0f && intoSurfaceSpeed >= 15.5f && _crashCooldownTimer <= 0f)
                    {
                        _crashCooldownTimer = 0.8f;

                        // The bounce keeps 35% of the reflected velocity and adds 4.5 along the
                        // surface normal so the bike clears the wall.
                        Vector3 reflectedVelocity = Vector3.Reflect(_prevVelocity, hit.normal);
                        _flightVelocity = (reflectedVelocity * 0.35f) + (hit.normal * 4.5f);
                        if (_motor)
                        {
                            _motor.velocity = _flightVelocity;
                        }

                        // Hits faster than 20 into the surface play the metal crash sound; slower
                        // ones play the scrape.
                        RoR2.Util.PlaySound(intoSurfaceSpeed > 20f ? "Play_Oppressor_crash_metal" : "Play_Oppressor_crash_scrape", gameObject);

                        OppressorMk2.Content.OppressorVFX.SpawnCrashSparks(hit.point, hit.normal);

                        if (!hasFallBoots)
                        {
                            // Damage rises from 10% to 35% of full combined health between 15.5
                            // and 29.5 into the surface, so 22.5 gives 22.5%. It is capped to
                            // leave 1 health and marked NonLethal.
                            float damageFraction = Mathf.Clamp01((intoSurfaceSpeed - 15.5f) / 14f);
                            float desiredDamage = _body.healthComponent.fullCombinedHealth * Mathf.Lerp(0.10f, 0.35f, damageFraction);
                            float maxSafeDamage = Mathf.Max(0f, _body.healthComponent.combinedHealth - 1f);
                            float finalDamage = Mathf.Min(desiredDamage, maxSafeDamage);

                            // Hits worth less than 1 damage are skipped.
                            if (finalDamage >= 1f)
                            {
                                var crashInfo = new DamageInfo
                                {
                                    damage = finalDamage,
                                    position = hit.point,
                                    force = hit.normal * 250f,
                                    damageType = DamageType.NonLethal | DamageType.BypassArmor,
                                    damageColorIndex = DamageColorIndex.Default,
                                    attacker = null,
                                    inflictor = gameObject,
                                    procCoefficient = 0f
                                };
                                // Flight runs only where the body has authority, often a
                                // client, so the damage is sent on to the server from there.
                                if (_body.hasEffectiveAuthority)
                                {
                                    crashInfo.DealDamage(_body.mainHurtBox, true, false, false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Area blast at the landing point using the body's team and damage, with linear falloff
        /// and a rolled crit.
        /// </summary>
        private void TriggerHeadstomperDiveSlam(Vector3 point, float diveSpeed)
        {
            // The blast fires where flight runs, on the authority, and lands its hits on the server.
            if (!_body.hasEffectiveAuthority)
            {
                return;
            }

            // Radius is 12 plus 0.4 per unit of speed, held to 12–26. Damage multiplier is 8 plus
            // 0.45 per unit, held to 10–30. At a dive of 25 that gives radius 22 and 19.25 times
            // body damage.
            float scalingRadius = Mathf.Clamp(12f + (diveSpeed * 0.4f), 12f, 26f);
            float scalingDamageMult = Mathf.Clamp(8f + (diveSpeed * 0.45f), 10f, 30f);

            var blast = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = _body.teamComponent.teamIndex,
                position = point,
                radius = scalingRadius,
                baseDamage = _body.damage * scalingDamageMult,
                baseForce = 2400f,
                bonusForce = Vector3.up * 600f,
                crit = _body.RollCrit(),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.Linear
            };
            blast.Fire();

            OppressorMk2.Content.OppressorVFX.SpawnCrashSparks(point, Vector3.up);
            RoR2.Util.PlaySound("Play_Oppressor_c4_explode", gameObject);
        }

        /// <summary>
        /// Per-enemy ram cooldown in seconds, keyed by the body's instance ID.
        /// </summary>
        private readonly Dictionary<int, float> _ramCooldowns = new Dictionary<int, float>();
        /// <summary>
        /// A reused key buffer lets the dictionary be changed without editing it while enumerating
        /// it.
        /// </summary>
        private readonly List<int> _ramCleanupKeys = new List<int>(16);

        private void CheckKineticEnemyRamming(float dt)
        {
            // Ticks every cooldown down by dt and removes those that expire; this runs even when
            // too slow to ram.
            if (_ramCooldowns.Count > 0)
            {
                _ramCleanupKeys.Clear();
                foreach (KeyValuePair<int, float> kvp in _ramCooldowns)
                {
                    _ramCleanupKeys.Add(kvp.Key);
                }
                for (int i = 0; i < _ramCleanupKeys.Count; i++)
                {
                    int key = _ramCleanupKeys[i];
                    float nextTimer = _ramCooldowns[key] - dt;
                    if (nextTimer <= 0f) _ramCooldowns.Remove(key);
                    else _ramCooldowns[key] = nextTimer;
                }
            }

            // Rams happen only in jet mode at 12 or faster.
            if (!IsJetMode || CurrentSpeed < 12f) return;

            Vector3 velDir = _flightVelocity.normalized;

            // Looks 1.15 ahead of the core along the velocity, radius 1.35, on precise hurt boxes,
            // with trigger colliders included.
            Vector3 bikeFront = _body.corePosition + (velDir * 1.15f);
            float ramSearchRadius = 1.35f;
            Collider[] hitColliders = Physics.OverlapSphere(bikeFront, ramSearchRadius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);

            if (hitColliders == null || hitColliders.Length == 0) return;

            TeamIndex myTeam = _body.teamComponent.teamIndex;
            bool appliedCollisionStop = false;

            foreach (Collider col in hitColliders)
            {
                if (!col) continue;
                HurtBox hurtBox = col.GetComponent<HurtBox>();
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.body) continue;

                CharacterBody enemyBody = hurtBox.healthComponent.body;
                if (enemyBody == _body) continue;
                // Skips itself and teammates; bodies without a team component can be hit.
                if (enemyBody.teamComponent && enemyBody.teamComponent.teamIndex == myTeam) continue;

                int enemyId = enemyBody.GetInstanceID();
                // Several colliders of one enemy hit it only once, and then not again for 0.5 s.
                if (_ramCooldowns.ContainsKey(enemyId)) continue;

                _ramCooldowns[enemyId] = 0.5f;

                // Scales with speed relative to base jet speed, held to 0.75–2.2: at 24.75 it is
                // 1.5.
                float kineticSpeedMult = Mathf.Clamp(CurrentSpeed / BaseJetSpeed, 0.75f, 2.2f);
                // Champions and bodies of 400 mass or more count as heavy; they take a quarter of
                // the knockback and bounce the bike.
                bool isHeavy = enemyBody.isChampion || (enemyBody.characterMotor && enemyBody.characterMotor.mass >= 400f);

                if (_body.hasEffectiveAuthority)
                {
                    // Knockback is mostly forward with some lift, scaled by speed; damage is 1.5
                    // times body damage times the same factor.
                    Vector3 launchForce = ((velDir * 1800f) + (Vector3.up * 450f)) * kineticSpeedMult;

                    var ramInfo = new DamageInfo
                    {
                        attacker = gameObject,
                        inflictor = gameObject,
                        damage = _body.damage * 1.5f * kineticSpeedMult,
                        crit = _body.RollCrit(),
                        position = hurtBox.transform.position,
                        force = isHeavy ? (launchForce * 0.25f) : launchForce,
                        procCoefficient = 0.5f,
                        damageType = DamageType.Generic
                    };
                    // The damage and the on-hit and hit-all item effects are sent on to the
                    // server from the authority, which may be a client.
                    ramInfo.DealDamage(hurtBox, true, true, true);
                }

                RoR2.Util.PlaySound("Play_Oppressor_ram_hit", gameObject);
                OppressorMk2.Content.OppressorVFX.SpawnCrashSparks(hurtBox.transform.position, -velDir);

                // Only the first heavy target in a step bounces the bike, so several overlapping
                // heavy bodies don't stack bounces.
                if (isHeavy && !appliedCollisionStop)
                {
                    appliedCollisionStop = true;
                    Vector3 pushAway = _body.corePosition - enemyBody.corePosition;
                    pushAway.y = Mathf.Max(pushAway.y, 0.35f);
                    if (pushAway.sqrMagnitude < 0.01f) pushAway = -velDir;
                    pushAway.Normalize();

                    // The bounce pushes away from the enemy with at least 0.35 of lift, at 55% of
                    // current speed but never under 8.
                    _flightVelocity = pushAway * Mathf.Max(8f, CurrentSpeed * 0.55f);
                    if (_motor)
                    {
                        _motor.velocity = _flightVelocity;
                    }
                }
                else
                {
                    // Each light target trims speed by 4%, so plowing through three leaves about
                    // 88.5%.
                    _flightVelocity *= 0.96f;
                }
            }
        }
    }
}

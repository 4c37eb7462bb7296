/*
 * Fires one nose machine-gun round each time this state is entered. On entry it decays and then
 * grows a shared bloom value and fires from the alternating barrel. It returns the machine to main
 * once the attack-speed-scaled duration has passed. Barrel choice, bloom and last-shot time are
 * static, so they carry over from one instance to the next. The bullet goes straight at the
 * crosshair while that point is inside the gun's yaw and pitch limits; otherwise it is clamped to
 * those limits around the body's facing. The file also holds the bike's death state, which
 * explodes the bike and ragdolls the rider.
 */
using EntityStates;
using OppressorMk2.Components;
using OppressorMk2.Content;
using RoR2;
using UnityEngine;

namespace OppressorMk2.SkillStates
{
    /// <summary>
    /// Primary: nose machine gun alternating between the left and right barrels.
    /// </summary>
    public sealed class NoseMachineGun : BaseSkillState
    {
        /// <summary>
        /// At attack speed 1 a shot lasts 0.144 s and at 2 it lasts 0.072 s; attackSpeedStat is
        /// floored at 0.25 in OnEnter, so no shot lasts longer than 0.576 s.
        /// </summary>
        public const float BaseDuration = 0.144f;
        public const float DamageCoefficient = 1.0f;
        public const float ProcCoefficient = 0.65f;
        /// <summary>
        /// One range is shared by the crosshair aim point, the sticky-bomb ray check and the
        /// bullet's maxDistance.
        /// </summary>
        public const float MaxRange = 160f;

        /// <summary>
        /// Alternates each shot between nose left and right muzzles. Kept
        /// static so the sequence persists when the new state instance is spawned per shot.
        /// </summary>
        private static bool _alternateBarrel;

        /// <summary>
        /// Cone-base width after hold. Kept static so it persists when the new state instance is spawned
        /// per shot. Additive to the base spread, capped at 2.4.
        /// </summary>
        private static float _sustainedBloom;

        /// <summary>
        /// Real-time timestamp of the last MG shot fired. Used to decay <see cref="_sustainedBloom"/>
        /// during a pause and reset it after being idle long enough.
        /// </summary>
        private static float _lastShotTime;

        private float _duration;

        public override void OnEnter()
        {
            base.OnEnter();
            _duration = BaseDuration / Mathf.Max(0.25f, attackSpeedStat);

            // Decay bloom by time elapsed since the last shot before building on it.
            float delta = Time.time - _lastShotTime;
            // Bloom falls by 2.2 per second of gap and gains 0.28 per shot, so it only builds when
            // shots come less than about 0.127 s apart. At attack speed 1 the gap is at least
            // 0.144 s, the decay of about 0.317 clears it, and it sits at 0.28. At attack speed 2
            // it nets roughly +0.12 per shot toward the 2.4 cap. The very first shot sees a gap
            // equal to Time.time, so it starts from 0.
            _sustainedBloom = Mathf.Max(0f, _sustainedBloom - delta * 2.2f);
            _sustainedBloom = Mathf.Min(2.4f, _sustainedBloom + 0.28f);
            _lastShotTime = Time.time;

            FireBullet();
        }

        private void FireBullet()
        {
            // Alternate every consecutive MG shot between nose-left and nose-right.
            // Click and muzzle flash both match the barrel that actually fired.
            _alternateBarrel = !_alternateBarrel;
            // The flag is flipped before it is read, so the first shot after load uses the left
            // barrel and every later shot swaps sides.
            string muzzleName = _alternateBarrel ? "Opp_MuzzleMG_L" : "Opp_MuzzleMG_R";
            Util.PlaySound(_alternateBarrel ? "Play_Oppressor_mg_shot" : "Play_Oppressor_mg_shot_2", gameObject);
            Ray aim = GetAimRay();
            OppressorFlightController flight = GetComponent<OppressorFlightController>();
            bool groundedNow = flight && flight.IsGroundedOrGraced;
            Vector3 crosshairAim = OppressorAimHelper.ResolveAimPoint(gameObject, aim, MaxRange);
            Transform barrelTransform = FindModelChild(muzzleName);
            // Without a barrel child, the shot starts from the aim ray origin instead.
            Vector3 barrelPos = barrelTransform ? barrelTransform.position : aim.origin;
            Vector3 toCrosshair = (crosshairAim - barrelPos).normalized;

            Vector3 characterForward = characterDirection ? characterDirection.forward : transform.forward;
            // A near-zero facing cannot be normalized meaningfully, so it falls back to world
            // forward.
            if (characterForward.sqrMagnitude < 0.01f) characterForward = Vector3.forward;
            characterForward.Normalize();

            Vector3 flatRight = Vector3.Cross(Vector3.up, characterForward).normalized;
            float forwardDot = Vector3.Dot(toCrosshair, characterForward);
            // Yaw error is measured in the horizontal plane against the facing. The forward
            // component is floored at 0.001, so a target beside or behind the bike reads as about
            // ±90 degrees instead of wrapping around.
            float yawAimErrDeg = Mathf.Atan2(Vector3.Dot(toCrosshair, flatRight),
                                             Mathf.Max(0.001f, forwardDot)) * Mathf.Rad2Deg;
            // Example: a crosshair 60 degrees to the right gives atan2(0.866, 0.5) = 60 degrees,
            // which is clamped to 45 for the fallback direction.
            float muzzleYawError = Mathf.Clamp(yawAimErrDeg, -45f, 45f);
            // Being grounded, or within the flight controller's grace, raises the upward pitch
            // limit from 55 to 80 degrees.
            float upLimit = groundedNow ? 80f : 55f;
            // Pitch comes from the vertical component of the unit direction, clamped to ±0.98 so
            // that Asin stays in range.
            float rawPitch = Mathf.Asin(Mathf.Clamp(toCrosshair.y, -0.98f, 0.98f)) * Mathf.Rad2Deg;
            float muzzlePitchError = Mathf.Clamp(rawPitch, -55f, upLimit);

            Vector3 pitchRight = Vector3.Cross(Vector3.up, Quaternion.AngleAxis(muzzleYawError, Vector3.up)
                * characterForward).normalized;
            // The fallback direction first yaws the facing by the clamped yaw, then pitches it
            // about the matching right axis. The angle is negated because a positive Unity
            // rotation about the right axis tips forward downward, so a positive pitch aims up.
            Vector3 fireAim = (Quaternion.AngleAxis(-muzzlePitchError, pitchRight)
                * Quaternion.AngleAxis(muzzleYawError, Vector3.up) * characterForward).normalized;
            // When the true direction is within the limits, allowing one degree of slack, and not
            // well behind the bike, the bullet goes exactly at the crosshair. Otherwise it leaves
            // along the edge of the allowed cone.
            if (Mathf.Abs(yawAimErrDeg) <= 46f && rawPitch >= -56f && rawPitch <= upLimit + 1f && forwardDot > -0.1f)
                fireAim = toCrosshair;

            if (OppressorVFX.MgMuzzleFlashPrefab)
                EffectManager.SimpleMuzzleFlash(
                    OppressorVFX.MgMuzzleFlashPrefab,
                    gameObject,
                    muzzleName,
                    false);

            // Only the authority fires the bullet; the sound and muzzle flash above and the recoil
            // and crosshair bloom below run on every instance.
            if (isAuthority)
            {
                // The origin is pushed 0.32 along the fire direction so the ray starts just past
                // the barrel. The sticky-bomb check uses this same origin, direction and range and
                // runs before the bullet is fired.
                Vector3 muzzlePosition = barrelPos + fireAim * 0.32f;
                StickyBombController.TryDetonateBricksAlongRay(gameObject, muzzlePosition, fireAim, MaxRange, 0.85f);
                Transform selfRoot = transform;
                GameObject selfObj = gameObject;
                // maxSpread grows with bloom, from 0.83 at the resting 0.28 up to 2.95 at the 2.4
                // cap, while minSpread stays at 0.25.
                BulletAttack bullet = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = muzzlePosition,
                    aimVector = fireAim,
                    minSpread = 0.25f,
                    maxSpread = 0.55f + _sustainedBloom,
                    bulletCount = 1,
                    procCoefficient = ProcCoefficient,
                    damage = damageStat * DamageCoefficient,
                    force = 180f,
                    falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                    tracerEffectPrefab = OppressorVFX.MgTracerPrefab,
                    muzzleName = muzzleName,
                    hitEffectPrefab = OppressorVFX.MgHitSparkPrefab,
                    isCrit = RollCrit(),
                    HitEffectNormal = true,
                    radius = 0.35f,
                    maxDistance = MaxRange,
                    smartCollision = true,
                    stopperMask = LayerIndex.CommonMasks.bullet,
                    filterCallback = (BulletAttack ba, ref BulletAttack.BulletHit hitInfo) =>
                    {
                        // Rejects hits on the shooter's own object and on any collider under its
                        // transform, such as bike and rider parts, before the default filter runs.
                        // selfObj and selfRoot are captured locals.
                        if (hitInfo.entityObject == selfObj)
                            return false;
                        if (hitInfo.collider && hitInfo.collider.transform.IsChildOf(selfRoot))
                            return false;
                        return BulletAttack.defaultFilterCallback(ba, ref hitInfo);
                    }
                };
                bullet.Fire();
            }

            AddRecoil(-0.18f, -0.28f, -0.15f, 0.15f);

            if (characterBody)
            {
                // Maps sustained bloom into 0.18–0.285: a bloom of 0.28 gives about 0.192, and the
                // 2.4 cap gives 0.2856, which is clamped to 0.285.
                float bloomValue = Mathf.Clamp(0.18f + _sustainedBloom * 0.044f, 0.18f, 0.285f);
                characterBody.SetSpreadBloom(bloomValue, true);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state, once fixedAge reaches the attack-speed-scaled
            // duration.
            if (fixedAge >= _duration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // A shot in progress can only be cut short by an interrupt at Skill priority or
            // higher.
            return InterruptPriority.Skill;
        }
    }

    /// <summary>
    /// Death state for the bike: it stops all movement, explodes the bike once, leaves wreckage,
    /// ragdolls the rider and moves the camera onto the ragdoll.
    /// </summary>
    public sealed class OppressorDeathState : GenericCharacterDeath
    {
        /// <summary>
        /// Guards the explosion section so that it runs at most once per state instance.
        /// </summary>
        private bool _triggeredExplosion;

        public override void OnEnter()
        {
            OppressorFlightController flight = GetComponent<OppressorFlightController>();
            // Velocity is read before base.OnEnter and before the motor is zeroed below, so the
            // wreckage and ragdoll receive the speed at the moment of death. The flight
            // controller's value is preferred, then the motor's, then zero.
            Vector3 onDeathVelocity = flight ? flight.CurrentVelocity
                : characterMotor ? characterMotor.velocity : Vector3.zero;

            base.OnEnter();

            if (flight)
            {
                // Flight is disabled and the motor and main capsule are switched off, so the dead
                // body neither moves nor collides.
                flight.enabled = false;
            }

            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                if (characterMotor.Motor)
                    characterMotor.Motor.enabled = false;
            }

            CapsuleCollider mainCollider = GetComponent<CapsuleCollider>();
            if (mainCollider)
                mainCollider.enabled = false;
            Transform modelRoot = GetModelTransform();
            OppressorBikeVisuals bikeVisuals = modelRoot ? modelRoot.GetComponent<OppressorBikeVisuals>() : null;
            OppressorRiderRig rider = modelRoot ? modelRoot.GetComponent<OppressorRiderRig>() : null;
            // The bike visuals are told of the explosion even on a void death, which returns right
            // after this call.
            if (bikeVisuals)
                bikeVisuals.OnBikeExploded();
            if (isVoidDeath || _triggeredExplosion)
                return;
            _triggeredExplosion = true;

            // The blast origin falls back from the visual pivot to the body's core position, and
            // then to the transform position.
            Vector3 blastOrigin = bikeVisuals && bikeVisuals.BikeVisualPivot
                ? bikeVisuals.BikeVisualPivot.position
                : characterBody
                    ? characterBody.corePosition
                    : transform.position;

            // The sounds play on a separate object at the blast origin, which is destroyed after
            // 4.5 s, so they stay at the wreck rather than on the dying body.
            GameObject audioHolder = new GameObject("OppressorBikeDeathAudio");
            audioHolder.transform.position = blastOrigin;
            Util.PlaySound("Play_Oppressor_c4_explode", audioHolder);
            Util.PlaySound("Play_Oppressor_crash_metal", audioHolder);
            Object.Destroy(audioHolder, 4.5f);

            OppressorVFX.SpawnBikeDeathExplosion(blastOrigin);
            // Wreckage needs the rider's bike renderers and the visual pivot, so it is skipped
            // when either component or the pivot is missing.
            if (rider && bikeVisuals && bikeVisuals.BikeVisualPivot)
            {
                OppressorVFX.SpawnCharredBikeWreckage(
                    rider.BikePartRenderers,
                    bikeVisuals.BikeVisualPivot,
                    onDeathVelocity);
            }

            Transform riderRagdollRoot = rider ? rider.DetachAndRagdoll(onDeathVelocity) : null;
            // When the rider does ragdoll, the camera pivots on the ragdoll and stops raycasting
            // to it.
            if (riderRagdollRoot && cameraTargetParams)
            {
                cameraTargetParams.cameraPivotTransform = riderRagdollRoot;
                cameraTargetParams.dontRaycastToPivot = true;
            }
        }
    }
}

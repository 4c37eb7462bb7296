/*
 * Tracks which enemy hurtbox the controlling player is aiming at and builds a lock on it over
 * time. On the instance with authority, Update counts down its timers, drops the lock when there
 * is no secondary stock or the owner is dead, and re-runs RefreshCandidate on a short timer. It
 * then checks the held target against wider limits than the search uses, raises LockProgress and
 * plays the two lock tones. CanFireMissileNow and RecordMissileFired share one timestamp, so a
 * caller should record each shot to space out the next.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace OppressorMk2.Components
{
    /// <summary>
    /// Awake assumes a CharacterBody is present; InputBankTest and SkillLocator are not required
    /// and may be null, which Update and HasMissileCharges check for.
    /// </summary>
    [RequireComponent(typeof(CharacterBody))]
    public sealed class OppressorLockOnTracker : MonoBehaviour
    {
        /// <summary>
        /// Used as the search range; Update keeps a held target out to 1.15 times this, 155.25
        /// units.
        /// </summary>
        public const float MaxLockDistance = 135f;
        /// <summary>
        /// The search cone is 22°, but a held target is kept out to 1.35 times this, 29.7°.
        /// </summary>
        public const float MaxLockAngleDeg = 22f;
        /// <summary>
        /// Time to go from 0 to full lock at attack speed 1; Update divides it by the clamped
        /// attack speed.
        /// </summary>
        public const float BaseLockDuration = 0.4f;

        public HurtBox CurrentTarget { get; private set; }
        public float LockProgress { get; private set; }
        public bool IsLocked => CurrentTarget && LockProgress >= 1f;

        /// <summary>Live check so extra charges / buffs apply immediately (not only at skill (re)equip).</summary>
        public bool HasMissileCharges
        {
            get
            {
                return _skills && _skills.secondary && _skills.secondary.stock > 0;
            }
        }

        /// <summary>
        /// _nextMissileFireTime starts at 0, so the first shot is allowed at once.
        /// </summary>
        public bool CanFireMissileNow => Time.time >= _nextMissileFireTime;

        /// <summary>
        /// The interval is floored at 0.05 s and then cut by 4%, so an interval of 0.5 s allows the
        /// next shot 0.48 s later.
        /// </summary>
        public void RecordMissileFired(float interval) =>
            _nextMissileFireTime = Time.time + Mathf.Max(0.05f, interval) * 0.96f;

        /// <summary>
        /// One search object is reused, and RefreshCandidate rewrites all of its filters before
        /// each query.
        /// </summary>
        private readonly BullseyeSearch _search = new BullseyeSearch();
        private CharacterBody _body;
        private InputBankTest _input;
        private SkillLocator _skills;
        /// <summary>
        /// Starts at 0, so the first authoritative Update runs a search right away.
        /// </summary>
        private float _searchTimer;
        private float _acquireSoundCooldown;
        /// <summary>
        /// Set to 0.08 s on each switch to a new target, and holds back the acquiring tone until it
        /// runs out.
        /// </summary>
        private float _targetSwitchAntiSpam;
        private float _nextMissileFireTime;
        private bool _playedAcquiringTone;
        private bool _playedSolidTone;

        private void Awake()
        {
            _body = GetComponent<CharacterBody>();
            _input = GetComponent<InputBankTest>();
            _skills = GetComponent<SkillLocator>();
        }

        private void Update()
        {
            // Only the instance with effective authority targets, so elsewhere CurrentTarget stays
            // unset.
            if (!_body || !_input || !_body.hasEffectiveAuthority)
                return;

            float dt = Time.deltaTime;
            if (dt <= 0.0001f)
                return;

            if (_acquireSoundCooldown > 0f)
                _acquireSoundCooldown -= dt;
            if (_targetSwitchAntiSpam > 0f)
                _targetSwitchAntiSpam -= dt;

            // With no stock or a dead owner, the lock is cleared on every frame and no search
            // runs.
            if (!HasMissileCharges || (_body.healthComponent && !_body.healthComponent.alive))
            {
                ClearLock();
                return;
            }
            _searchTimer -= dt;
            if (_searchTimer <= 0f)
            {
                // The search runs about 15 times a second instead of every frame.
                _searchTimer = 0.065f;
                RefreshCandidate();
            }

            if (CurrentTarget)
            {
                if (!CurrentTarget.healthComponent || !CurrentTarget.healthComponent.alive)
                {
                    ClearLock();
                    return;
                }

                Ray aim = _input.GetAimRay();
                Vector3 delta = CurrentTarget.transform.position - aim.origin;
                float dist = delta.magnitude;
                float ang = Vector3.Angle(aim.direction, delta);
                if (dist > MaxLockDistance * 1.15f || ang > MaxLockAngleDeg * 1.35f)
                {
                    ClearLock();
                    return;
                }

                // Attack speed 2 gives 0.2 s, and 10 is clamped to 4 for 0.1 s; at 60 fps a 0.2 s
                // lock adds about 0.083 per frame and fills in 12 frames.
                float lockDuration = BaseLockDuration / Mathf.Clamp(_body.attackSpeed, 0.5f, 4f);
                LockProgress = Mathf.Min(1f, LockProgress + dt / Mathf.Max(0.08f, lockDuration));
                if (LockProgress >= 1f)
                {
                    // Each flag lets its tone play once per target, and both are reset on a switch
                    // or clear.
                    if (!_playedSolidTone)
                    {
                        _playedSolidTone = true;
                        Util.PlaySound("Play_Oppressor_lock_solid", gameObject);
                    }
                }
                else if (!_playedAcquiringTone && _acquireSoundCooldown <= 0f && _targetSwitchAntiSpam <= 0f)
                {
                    _playedAcquiringTone = true;
                    _acquireSoundCooldown = 0.25f;
                    Util.PlaySound("Play_Oppressor_lock_acquiring", gameObject);
                }
            }
        }

        private void RefreshCandidate()
        {
            Ray aim = _input.GetAimRay();
            // Targets every team not protected from the owner's team, and only with a clear line
            // of sight.
            _search.teamMaskFilter = TeamMask.GetUnprotectedTeams(_body.teamComponent.teamIndex);
            _search.filterByLoS = true;
            _search.searchOrigin = aim.origin;
            _search.searchDirection = aim.direction;
            _search.sortMode = BullseyeSearch.SortMode.Angle;
            _search.maxDistanceFilter = MaxLockDistance;
            _search.maxAngleFilter = MaxLockAngleDeg;
            _search.RefreshCandidates();
            _search.FilterOutGameObject(gameObject);
            // Results are sorted by angle, so the first one is the candidate closest to the
            // crosshair.
            HurtBox next = _search.GetResults().FirstOrDefault();
            // A live lock that only left the acquisition cone is kept; Update drops it past the wider limits.
            if (next == null && CurrentTarget && CurrentTarget.healthComponent && CurrentTarget.healthComponent.alive)
                return;
            if (next != CurrentTarget)
            {
                if (next != null && CurrentTarget != null && CurrentTarget.healthComponent && CurrentTarget.healthComponent.alive)
                {
                    // If the current target is at 10° (under 19.8°), a contender at 7° is ignored
                    // and one at 5° takes over.
                    float curAng = Vector3.Angle(aim.direction, CurrentTarget.transform.position - aim.origin);
                    float nextAng = Vector3.Angle(aim.direction, next.transform.position - aim.origin);
                    // Only drop a good lock if the contender is clearly better centered.
                    if (curAng < MaxLockAngleDeg * 0.9f && nextAng > curAng - 4f)
                        return;
                }

                // A switch, including to null when the search finds nothing and no live lock is held,
                // restarts progress and both tones.
                CurrentTarget = next;
                LockProgress = 0f;
                _playedAcquiringTone = false;
                _playedSolidTone = false;
                if (next != null)
                    _targetSwitchAntiSpam = 0.08f;
            }
        }

        /// <summary>
        /// Resets the target, progress and tones, but leaves the sound and search timers running.
        /// </summary>
        public void ClearLock()
        {
            CurrentTarget = null;
            LockProgress = 0f;
            _playedAcquiringTone = false;
            _playedSolidTone = false;
        }
    }
}

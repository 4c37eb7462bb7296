/*
 * Turns the special skill input of a character into sticky brick throws and remote detonation,
 * while that skill is the sticky bomb skill. A tap throws a brick on release and spends one stock.
 * Holding for 0.2 s, or pressing with no stock left, detonates every brick this owner has out.
 * Each controller keeps its own oldest-first brick list under a cap, while the static
 * GlobalActiveBricks list is shared by all owners and scanned by the static helpers and the
 * orbital beacon.
 */
using UnityEngine;
using System.Collections.Generic;
using OppressorMk2.Assets;
using RoR2;
using UnityEngine.Networking;
using OppressorMk2.Content;

namespace OppressorMk2.Components
{
    [RequireComponent(typeof(CharacterBody))]
    public sealed class StickyBombController : MonoBehaviour
    {
        /// <summary>
        /// Shared across all owners; every scan here filters by Owner.
        /// </summary>
        public static readonly List<StickyBombBrick> GlobalActiveBricks = new List<StickyBombBrick>();

        public const int BaseMaxActiveBricks = 5;
        public const float HoldDetonateThreshold = 0.2f;
        public const float BrickDamageCoeff = 30f;
        public const float BrickProcCoeff = 1f;
        public const float BrickBlastRadius = 14.25f;

        private CharacterBody _body;
        private InputBankTest _input;
        private SkillLocator _skills;
        private CharacterMotor _motor;
        /// <summary>
        /// Ordered oldest first, which is what lets ThrowStickyBomb evict from index 0.
        /// </summary>
        private readonly List<StickyBombBrick> _myBricks = new List<StickyBombBrick>();

        /// <summary>
        /// Input state from the previous frame, used to detect the press, hold and release edges.
        /// </summary>
        private bool _rWasDown;
        private float _rHoldTime;
        private bool _detonatedThisHold;

        public int ActiveBrickCount
        {
            get
            {
                // Pruned first so the count leaves out bricks that are destroyed or already
                // detonated.
                PruneDeadBricks();
                return _myBricks.Count;
            }
        }

        public int MaxActiveBricks
        {
            get
            {
                // Each stack adds two bricks, so 2 stacks allow 9; with no body or inventory the
                // cap is 5.
                int stacks = (_body && _body.inventory) ? _body.inventory.GetItemCountEffective(DLC1Content.Items.EquipmentMagazineVoid) : 0;
                return BaseMaxActiveBricks + stacks * 2;
            }
        }

        public bool IsStickyBombEquipped => _skills && _skills.special && _skills.special.skillDef == OppressorSurvivor.StickyBombSkillDef;

        private void Awake()
        {
            _body = GetComponent<CharacterBody>();
            _input = GetComponent<InputBankTest>();
            _skills = GetComponent<SkillLocator>();
            _motor = GetComponent<CharacterMotor>();
        }

        private void OnDestroy()
        {
            // Destroys the bricks that are still out when the controller goes away.
            for (int i = _myBricks.Count - 1; i >= 0; i--)
            {
                if (_myBricks[i]) Destroy(_myBricks[i].gameObject);
            }

            _myBricks.Clear();
        }

        private void PruneDeadBricks()
        {
            // Runs backward so RemoveAt does not shift entries that have not been checked yet.
            for (int i = _myBricks.Count - 1; i >= 0; i--)
            {
                if (!_myBricks[i] || _myBricks[i].Detonated)
                {
                    _myBricks.RemoveAt(i);
                }
            }
        }

        private void Update()
        {
            // Only the side with authority over the body reads input, and only for a living body
            // with the skill equipped.
            if (!_body || !_input || !_skills || !_body.hasEffectiveAuthority) return;
            if (!IsStickyBombEquipped) return;
            if (_body.healthComponent && !_body.healthComponent.alive) return;

            PruneDeadBricks();

            bool rDown = _input.skill4.down;
            // Press edge: clears the hold state.
            if (rDown && !_rWasDown)
            {
                _rHoldTime = 0f;
                _detonatedThisHold = false;

                // Empty-stock emergency: detonate immediately while empty
                if (_skills.special.stock <= 0 && _myBricks.Count > 0)
                {
                    DetonateAll();
                    _detonatedThisHold = true;
                }
            }
            else if (rDown && _rWasDown)
            {
                // Holding: the timer counts up and detonates once per hold after 0.2 s, but only
                // if a brick exists.
                _rHoldTime += Time.deltaTime;
                if (!_detonatedThisHold && _rHoldTime >= HoldDetonateThreshold && _myBricks.Count > 0)
                {
                    DetonateAll();
                    _detonatedThisHold = true;
                }
            }
            else if (!rDown && _rWasDown)
            {
                // Release edge: no throw after a hold that detonated. A hold that found no bricks
                // to detonate still throws on release.
                if (!_detonatedThisHold && _skills.special.stock > 0)
                {
                    ThrowStickyBomb();
                }

                _rHoldTime = 0f;
                _detonatedThisHold = false;
            }

            _rWasDown = rDown;
        }

        private void ThrowStickyBomb()
        {
            // Stock is checked again here, then one is spent before the brick is built.
            if (!_skills.special || _skills.special.stock <= 0) return;
            _skills.special.DeductStock(1);

            PruneDeadBricks();
            int cap = MaxActiveBricks;
            // Evicts the oldest bricks until there is room; at cap 5 with 5 out, one is destroyed
            // without detonating.
            while (_myBricks.Count >= cap && _myBricks.Count > 0)
            {
                var old = _myBricks[0];
                _myBricks.RemoveAt(0);
                if (old) Destroy(old.gameObject);
            }

            Util.PlaySound("Play_Oppressor_c4_throw", gameObject);
            _body.AddSpreadBloom(0.28f);

            Ray aim = _input.GetAimRay();
            // Brick launches along the aim vector from the casing, inheriting player velocity + aim.
            Vector3 playerVelocity = _motor ? _motor.velocity : Vector3.zero;
            Vector3 origin = _body.corePosition + aim.direction * 0.9f + Vector3.up * 0.25f;
            // The throw keeps 85% of the player's velocity, plus 30 along the aim and 4.5 upward.
            Vector3 throwVel = playerVelocity * 0.85f + aim.direction * 30f + Vector3.up * 4.5f;

            var go = new GameObject("OppressorStickyBomb");
            go.transform.position = origin;
            var brick = go.AddComponent<StickyBombBrick>();
            brick.Owner = gameObject;
            brick.OwnerBody = _body;
            brick.Team = _body.teamComponent.teamIndex;
            brick.Damage = _body.damage * BrickDamageCoeff;
            brick.IsCrit = _body.RollCrit();
            brick.Launch(throwVel);
            _myBricks.Add(brick);
        }

        public void DetonateAll()
        {
            PruneDeadBricks();
            if (_myBricks.Count == 0) return;

            Util.PlaySound("Play_Oppressor_c4_detonate_click", gameObject);

            // The list is cleared before detonating, so no brick stays listed whatever Detonate
            // does.
            var snapshot = new List<StickyBombBrick>(_myBricks);
            _myBricks.Clear();
            foreach (var brick in snapshot)
            {
                if (brick && !brick.Detonated) brick.Detonate();
            }
        }

        /// <summary>Detonates owned bricks lying within radius of the ray (for primary hitscan trigger).</summary>
        public static bool TryDetonateBricksAlongRay(GameObject shooter, Vector3 origin, Vector3 dir, float maxDist, float hitRadius)
        {
            // Projects each owned brick onto the ray and skips any that lie behind the origin or
            // past maxDist. It detonates those within hitRadius of the ray and returns true if at
            // least one went off.
            if (!shooter || GlobalActiveBricks.Count == 0) return false;
            dir.Normalize();
            bool any = false;
            for (int i = GlobalActiveBricks.Count - 1; i >= 0; i--)
            {
                var brick = GlobalActiveBricks[i];
                if (!brick || brick.Detonated) continue;
                if (brick.Owner != shooter) continue;
                Vector3 pos = brick.transform.position;
                float along = Vector3.Dot(pos - origin, dir);
                if (along < 0f || along > maxDist) continue;
                Vector3 proj = origin + dir * along;
                if ((pos - proj).sqrMagnitude <= hitRadius * hitRadius)
                {
                    brick.Detonate();
                    any = true;
                }
            }
            return any;
        }

        public static void TryDetonateBricksInRadius(GameObject shooter, Vector3 center, float radius)
        {
            // Detonates the shooter's bricks within a full 3D distance of center, compared squared
            // to avoid a square root.
            if (!shooter || GlobalActiveBricks.Count == 0) return;
            float r2 = radius * radius;
            for (int i = GlobalActiveBricks.Count - 1; i >= 0; i--)
            {
                var brick = GlobalActiveBricks[i];
                if (!brick || brick.Detonated) continue;
                if (brick.Owner != shooter) continue;
                if ((brick.transform.position - center).sqrMagnitude <= r2)
                {
                    brick.Detonate();
                }
            }
        }
    }
}

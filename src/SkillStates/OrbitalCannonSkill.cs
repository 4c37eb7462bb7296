/*
 * Throws an orbital tracker beacon. On entry the authority creates a new object just ahead of the
 * body, fills in an OrbitalTrackerBeacon with owner, team, damage and crit, and launches it along
 * the aim. The state then ends after a fixed 0.30 s.
 */
using EntityStates;
using OppressorMk2.Components;
using RoR2;
using UnityEngine;

namespace OppressorMk2.SkillStates
{
    /// <summary>
    /// Launches an orbital tracker beacon along the aim direction.
    /// </summary>
    public sealed class OrbitalCannonSkill : BaseSkillState
    {
        public const float BaseDuration = 0.30f;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_Oppressor_c4_throw", gameObject);

            if (isAuthority)
            {
                Ray aimRay = GetAimRay();
                // The beacon spawns 1.35 units along the aim from the core position and 0.25 above
                // it, so it starts clear of the body.
                Vector3 spawnPos = characterBody.corePosition + aimRay.direction * 1.35f + Vector3.up * 0.25f;
                GameObject go = new GameObject("OppressorOrbitalTracker");
                go.transform.position = spawnPos;
                OrbitalTrackerBeacon beacon = go.AddComponent<OrbitalTrackerBeacon>();
                beacon.Owner = gameObject;
                beacon.OwnerBody = characterBody;
                beacon.Team = teamComponent.teamIndex;
                beacon.Damage = damageStat * OrbitalTrackerBeacon.DamageCoefficient;
                beacon.IsCrit = RollCrit();
                beacon.Launch(aimRay.direction, 105f);
            }
            // Crosshair bloom reuses the duration value of 0.30 and is applied on every instance;
            // unlike the machine gun, this duration is not scaled by attack speed.
            characterBody?.AddSpreadBloom(BaseDuration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= BaseDuration && isAuthority)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}

/*
 * Fires one salvo on entering the state: it reports the shot to the lock-on tracker, alternates
 * between two launch pods, aims from the pod toward the crosshair point and spawns one or three
 * OppressorMissileProjectile objects given the locked hurt box, if any. The state then waits for a
 * duration shortened by attack speed before returning to main.
 */
using EntityStates;
using OppressorMk2.Components;
using OppressorMk2.Content;
using RoR2;
using UnityEngine;

namespace OppressorMk2.SkillStates
{
    /// <summary>
    /// Fires homing missiles at the currently locked target.
    /// Holding the missile launcher item turns the shot into a three-missile spread; each extra
    /// stack beyond the first adds 50% damage to every missile.
    /// </summary>
    public sealed class FireHomingMissile : EntityStates.BaseSkillState
    {
        public const float BaseDuration = 0.6f;
        public const float DamageCoefficient = 6.0f;
        public const float ProcCoefficient = 1f;
        private float _duration;
        /// <summary>
        /// Static, so the left/right alternation is shared by every instance of this state in the
        /// process rather than starting fresh on each entry.
        /// </summary>
        private static bool _alternatePod;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.15: at attack speed 2 the state lasts 0.3 seconds, and
            // at 0.1 it lasts 0.6 / 0.15 = 4 seconds.
            _duration = BaseDuration / Mathf.Max(0.15f, attackSpeedStat);

            OppressorLockOnTracker tracker = GetComponent<OppressorLockOnTracker>();
            // The tracker hears of the shot, with this state's duration, before any missile is
            // spawned.
            if (tracker)
                tracker.RecordMissileFired(_duration);

            FireSalvo(tracker);
        }

        private void FireSalvo(OppressorLockOnTracker tracker)
        {
            _alternatePod = !_alternatePod;
            string muzzle = _alternatePod ? "Opp_MuzzleMissile_L" : "Opp_MuzzleMissile_R";
            Util.PlaySound(_alternatePod ? "Play_Oppressor_missile_launch" : "Play_Oppressor_missile_launch_2", gameObject);

            if (OppressorVFX.MgMuzzleFlashPrefab)
                EffectManager.SimpleMuzzleFlash(OppressorVFX.MgMuzzleFlashPrefab, gameObject, muzzle, false);

            // Without a confirmed lock the missiles get no target and launch at 70 instead of the
            // 62 used when a target is set.
            HurtBox target = tracker && tracker.IsLocked ? tracker.CurrentTarget : null;

            // Spawn from the alternating under-wing muzzle, but solve the shot using the
            // camera ray → crosshair aim point.
            Ray cameraAimRay = GetAimRay();
            Transform muzzleT = FindModelChild(muzzle);
            Vector3 spawnPos = muzzleT
                ? muzzleT.position
                : cameraAimRay.origin + cameraAimRay.direction * 1.2f;
            // The direction runs from the pod to a crosshair point resolved within 150 units, so
            // missiles converge on what the camera looks at although they leave from an offset
            // pod; the spawn is then nudged 0.28 along that line.
            Vector3 aimPoint = OppressorAimHelper.ResolveAimPoint(gameObject, cameraAimRay, 150f);
            Vector3 dir = (aimPoint - spawnPos).normalized;
            spawnPos += dir * 0.28f;

            int stacks = characterBody && characterBody.inventory
                ? characterBody.inventory.GetItemCountEffective(DLC1Content.Items.MoreMissile)
                : 0;
            // Any stack switches to three missiles; more stacks never add missiles, only damage.
            int salvoCount = stacks > 0 ? 3 : 1;

            // Each stack beyond the first adds +50% damage to every missile in the salvo.
            float moreMissilePowerScale = stacks > 1 ? 1f + 0.5f * (stacks - 1) : 1f;
            // With 3 stacks the scale is 1 + 0.5 × 2 = 2, so each missile deals damageStat × 12.
            float perMissileDamage = damageStat * DamageCoefficient * moreMissilePowerScale;
            // One crit roll covers the whole salvo, so all missiles crit or none do.
            bool sharedCrit = RollCrit();

            // A salvo launches three missiles in a shallow spread.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // The cross product with up vanishes when aiming straight up or down, so the body's
            // right is used instead.
            if (side.sqrMagnitude < 0.01f) side = transform.right;
            side.Normalize();
            float[] salvoYaws = (salvoCount == 3)
                ? new float[] { 0f, -11f, 11f }
                : new float[] { 0f };

            for (int i = 0; i < salvoCount; i++)
            {
                float yaw = salvoYaws[i];
                Vector3 missileDir = Quaternion.AngleAxis(yaw, Vector3.up) * dir;
                // Side missiles get a slight lift and start offset sideways by yaw × 0.025, so the
                // ±11° missiles spawn 0.275 units either side of the centre one.
                if (i > 0)
                    missileDir = (missileDir + Vector3.up * 0.08f).normalized;
                Vector3 salvoOrigin = spawnPos + side * (yaw * 0.025f);

                GameObject obj = new GameObject("OppressorMissile");
                obj.transform.position = salvoOrigin;
                OppressorMissileProjectile proj = obj.AddComponent<OppressorMissileProjectile>();
                proj.Owner = gameObject;
                proj.Team = teamComponent.teamIndex;
                proj.TargetHurtBox = target;
                proj.Speed = target ? 62f : 70f;
                proj.Damage = perMissileDamage;
                proj.ProcCoeff = ProcCoefficient;
                proj.IsCrit = sharedCrit;
                proj.Launch(missileDir);
            }

            AddRecoil(-0.6f, -0.9f, -0.25f, 0.25f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= _duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}

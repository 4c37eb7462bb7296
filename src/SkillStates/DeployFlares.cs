/*
 * Runs a short evasive state that, on entry, picks a flat facing and a burst direction, asks the
 * flight controller for a vector snap on the authority only, plays a sonic-boom effect and spawns
 * a FlareCountermeasureCluster handed the owner, team and an inherited velocity. All of the work
 * happens in OnEnter; FixedUpdate only ends the state once BaseDuration has passed.
 */
using EntityStates;
using OppressorMk2.Assets;
using OppressorMk2.Components;
using OppressorMk2.Content;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace OppressorMk2.SkillStates
{
    /// <summary>
    /// Evasive: a short vector snap burst that spawns a magnesium flare cluster.
    /// The burst follows the move input (or the aim direction); the cluster peels off ahead of the body
    /// and its visuals burn while the runtime component deletes/diverts nearby enemy ordnance/AI.
    /// No root — movement always remains live.
    /// </summary>
    public sealed class DeployFlares : BaseSkillState
    {
        public const float BaseDuration = 0.25f;

        public const float VectorSnapBurstSpeed = 44.5f;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_Oppressor_flare_pop", gameObject);
            Util.PlaySound("Play_Oppressor_dodge_boost", gameObject);

            Transform countermeasureMuzzle = FindModelChild("Opp_Countermeasure");

            // Facing falls back from the character direction to the flattened aim direction to the
            // transform forward, and finally to world forward, so the cluster never receives a
            // zero forward vector.
            Vector3 facing;
            if (characterDirection && characterDirection.forward.sqrMagnitude > 0.01f)
                facing = characterDirection.forward;
            else if (inputBank && inputBank.aimDirection.sqrMagnitude > 0.01f)
                facing = new Vector3(inputBank.aimDirection.x, 0f, inputBank.aimDirection.z).normalized;
            else
                facing = transform.forward;
            if (facing.sqrMagnitude < 0.01f)
                facing = Vector3.forward;
            facing.Normalize();

            Vector3 corePos = characterBody ? characterBody.corePosition : transform.position;
            // Without the countermeasure child, the boom sits just behind the core, 0.95 units
            // back along facing.
            Vector3 boomPos = countermeasureMuzzle ? countermeasureMuzzle.position : corePos - facing * 0.95f;

            Vector3 burstDir = facing;
            OppressorFlightController flight = GetComponent<OppressorFlightController>();
            Vector3 currentVel = flight ? flight.CurrentVelocity : Vector3.zero;
            // Move input wins once its squared length passes 0.04 (length 0.2) and is tilted
            // upward when jump is held; with no move input the burst follows the full 3D aim
            // direction, including its vertical part.
            if (inputBank)
            {
                if (inputBank.moveVector.sqrMagnitude > 0.04f)
                {
                    burstDir = inputBank.moveVector.normalized;
                    if (inputBank.jump.down)
                        burstDir = (burstDir + Vector3.up * 0.55f).normalized;
                }
                else
                {
                    burstDir = inputBank.aimDirection.sqrMagnitude > 0.01f
                        ? inputBank.aimDirection.normalized
                        : facing;
                }
            }

            if (isAuthority && flight)
            {
                // The compression multiplier is clamped to 1–1.55, so the snap speed runs from
                // 44.5 up to about 69 (44.5 × 1.55 ≈ 68.98).
                float snapSpeed = VectorSnapBurstSpeed * Mathf.Clamp(flight.SpeedCompressionMult, 1f, 1.55f);
                flight.TriggerVectorSnap(burstDir, snapSpeed);
            }

            OppressorVFX.SpawnDodgeSonicBoom(boomPos, burstDir, new Color(0.32f, 0.9f, 1f));

            Vector3 clusterOrigin = corePos + facing * 0.25f + Vector3.up * 0.1f;
            // Only the forward part of the current velocity is kept, and a backward part is
            // dropped: flying backward at 10 inherits zero.
            Vector3 forwardVel = Vector3.Project(currentVel, facing);
            if (Vector3.Dot(forwardVel, facing) < 0f)
                forwardVel = Vector3.zero;
            // Adds up to 12 along facing, scaled by how forward the burst points: a burst along
            // facing adds 12, a sideways or backward burst adds nothing. The cluster receives half
            // the forward velocity plus this.
            Vector3 burstCarry = Mathf.Max(0f, Vector3.Dot(burstDir, facing)) * facing * 12f;

            GameObject clusterObj = new GameObject("OppressorFlareCluster");
            clusterObj.transform.position = clusterOrigin;
            FlareCountermeasureCluster cluster = clusterObj.AddComponent<FlareCountermeasureCluster>();
            cluster.Owner = gameObject;
            cluster.OwnerBody = characterBody;
            cluster.OwnerTeam = teamComponent.teamIndex;
            cluster.Init(clusterOrigin, facing, forwardVel * 0.5f + burstCarry);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority moves to the main state, after a fixed time that attack speed
            // does not shorten.
            if (fixedAge >= BaseDuration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}

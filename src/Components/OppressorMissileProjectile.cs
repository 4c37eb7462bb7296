/*
 * A homing missile that moves itself in FixedUpdate and uses no rigidbody. The spawner fills in
 * the public fields and then calls Launch, which sets the velocity and builds the look from
 * primitives, materials, a light and two trails. On each fixed step it ages, turns toward a living
 * target at a capped rate and asks StickyBombController whether to go off along its path. It then
 * sphere-casts ahead, flying through the owner and same-team hurtboxes. Every ending goes through
 * Detonate, which runs the effects on all instances but fires damage only on the server, then
 * destroys the object.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace OppressorMk2.Components
{
    public sealed class OppressorMissileProjectile : MonoBehaviour
    {
        public GameObject Owner;
        public TeamIndex Team;
        public HurtBox TargetHurtBox;
        public float Damage;
        public bool IsCrit;
        /// <summary>
        /// Units per second; steering rescales the new direction to this, so the missile's speed
        /// stays constant.
        /// </summary>
        public float Speed = 64f;
        /// <summary>
        /// With a 0.02 s fixed step this allows 10.8° of turn per step, and 2.7° during the first
        /// 0.08 s.
        /// </summary>
        public float TurnRateDeg = 540f;
        public float ProcCoeff = 1f;
        public float BlastRadius = 6.2f;
        /// <summary>
        /// At the default speed the missile can fly about 288 units before it goes off on its own.
        /// </summary>
        public float MaxLifetime = 4.5f;

        private float _age;
        private Vector3 _velocity;
        /// <summary>
        /// Set by Detonate so the blast and the destroy happen once, even if several triggers fall
        /// in one step.
        /// </summary>
        private bool _detonated;
        private Material _bodyMat;
        private Material _noseMat;
        private Material _finMat;

        public void Launch(Vector3 direction)
        {
            // The direction is normalized, so its length does not matter; until Launch runs,
            // _velocity is zero and the missile does not move.
            _velocity = direction.normalized * Speed;
            transform.rotation = Quaternion.LookRotation(_velocity);
            AttachVisuals();
        }

        /// <summary>
        /// Runtime materials are not freed with the objects that use them, so each missile takes
        /// its own three along when it goes.
        /// </summary>
        private void OnDestroy()
        {
            if (_bodyMat) Destroy(_bodyMat);
            if (_noseMat) Destroy(_noseMat);
            if (_finMat) Destroy(_finMat);
        }

        private void AttachVisuals()
        {
            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            // Primitives come with colliders, and removing them keeps the visual parts out of
            // physics.
            Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(transform, false);
            // A capsule's long axis is local Y; rotating it 90° about X lays it along Z, the
            // forward axis set by LookRotation.
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The default capsule is 2 units tall and 1 unit wide, so this gives a body about 0.92
            // long and 0.14 thick.
            body.transform.localScale = new Vector3(0.14f, 0.46f, 0.14f);
            MeshRenderer bodyMr = body.GetComponent<MeshRenderer>();
            if (bodyMr)
            {
                // Each new material is kept in a field so that OnDestroy can free it.
                Material m = _bodyMat = new Material(OppressorMk2.Assets.OppressorAssetPack.HopooShader);
                m.color = new Color(0.24f, 0.26f, 0.3f);
                m.SetColor("_EmColor", new Color(1f, 0.48f, 0.14f));
                m.SetFloat("_EmPower", 2.8f);
                bodyMr.material = m;
            }

            GameObject nose = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(nose.GetComponent<Collider>());
            nose.transform.SetParent(transform, false);
            nose.transform.localPosition = new Vector3(0f, 0f, 0.38f);
            nose.transform.localScale = new Vector3(0.12f, 0.12f, 0.16f);
            MeshRenderer noseMr = nose.GetComponent<MeshRenderer>();
            if (noseMr)
            {
                Material m = _noseMat = new Material(OppressorMk2.Assets.OppressorAssetPack.HopooShader);
                m.color = new Color(1f, 0.32f, 0.12f);
                m.SetColor("_EmColor", new Color(1f, 0.4f, 0.1f));
                m.SetFloat("_EmPower", 4.5f);
                noseMr.material = m;
            }

            // Four fins in X pattern for visible flight direction.
            Material finMat = _finMat = new Material(OppressorMk2.Assets.OppressorAssetPack.HopooShader);
            finMat.color = new Color(0.75f, 0.16f, 0.16f);
            for (int i = 0; i < 4; i++)
            {
                GameObject fin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(fin.GetComponent<Collider>());
                fin.transform.SetParent(transform, false);
                fin.transform.localRotation = Quaternion.Euler(0f, 0f, 45f + i * 90f);
                // Angles 45, 135, 225 and 315 set each fin 0.11 units off the axis and 0.3 units
                // behind the centre, in an X shape, and turn each fin to match.
                fin.transform.localPosition = (Quaternion.Euler(0f, 0f, 45f + i * 90f) *
                    new Vector3(0.11f, 0f, -0.3f));
                fin.transform.localScale = new Vector3(0.14f, 0.025f, 0.18f);
                MeshRenderer finMr = fin.GetComponent<MeshRenderer>();
                if (finMr) finMr.material = finMat;
            }

            Light l = gameObject.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.56f, 0.18f);
            l.range = 5.5f;
            l.intensity = 2.8f;

            // Bright hot core tight behind the warhead.
            TrailRenderer engine = gameObject.AddComponent<TrailRenderer>();
            engine.time = 0.15f;
            engine.startWidth = 0.2f;
            engine.endWidth = 0.02f;
            engine.minVertexDistance = 0.08f;
            engine.material = OppressorMk2.Content.OppressorVFX.GetAeroStreakMaterial();
            Gradient engineGrad = new Gradient();
            engineGrad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.58f, 0.16f), 1f) },
                new[] { new GradientAlphaKey(0.98f, 0f), new GradientAlphaKey(0f, 1f) });
            engine.colorGradient = engineGrad;

            // Layered smoke stays closer: long enough for phases, short enough to read.
            GameObject smokeObj = new GameObject("MissileSmokeRibbon");
            smokeObj.transform.SetParent(transform, false);
            // Emitted 0.36 units behind the centre, near the tail.
            smokeObj.transform.localPosition = new Vector3(0f, 0f, -0.36f);
            TrailRenderer smoke = smokeObj.AddComponent<TrailRenderer>();
            smoke.time = 0.72f;
            smoke.startWidth = 0.24f;
            smoke.endWidth = 0.76f;
            smoke.minVertexDistance = 0.12f;
            smoke.material = OppressorMk2.Content.OppressorVFX.GetJetSmokeRibbonMaterial();
            Gradient smokeGrad = new Gradient();
            smokeGrad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.85f, 0.6f), 0f),
                    new GradientColorKey(new Color(0.8f, 0.82f, 0.86f), 0.25f),
                    new GradientColorKey(new Color(0.55f, 0.58f, 0.62f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0.85f, 0f),
                    new GradientAlphaKey(0.52f, 0.25f),
                    new GradientAlphaKey(0f, 1f),
                });
            smoke.colorGradient = smokeGrad;
        }

        private void FixedUpdate()
        {
            if (_detonated) return;
            float dt = Time.fixedDeltaTime;
            _age += dt;
            // When lifetime runs out, the missile bursts where it is, even with no hit.
            if (_age >= MaxLifetime)
            {
                Detonate(transform.position);
                return;
            }

            if (TargetHurtBox && TargetHurtBox.healthComponent && TargetHurtBox.healthComponent.alive)
            {
                Vector3 toTarget = TargetHurtBox.transform.position - transform.position;
                // 2.25 is 1.5 squared, so within 1.5 units it bursts at the target's position and
                // does not wait for a collider hit.
                if (toTarget.sqrMagnitude < 2.25f)
                {
                    Detonate(TargetHurtBox.transform.position);
                    return;
                }

                Vector3 wantDir = toTarget.normalized;
                Vector3 curDir = _velocity.normalized;
                float tightness = _age < 0.08f ? 0.25f : 1.0f; // loose initially then snappy
                Vector3 newDir = Vector3.RotateTowards(curDir, wantDir,
                    TurnRateDeg * tightness * Mathf.Deg2Rad * dt, 0f);
                _velocity = newDir * Speed;
                transform.rotation = Quaternion.LookRotation(_velocity);
            }

            float stepDist = _velocity.magnitude * dt;
            Vector3 fwd = _velocity.normalized;
            // The probe reaches 0.6 units past this step; at 64 u/s and 0.02 s that is 1.28 + 0.6
            // = 1.88 units.
            if (StickyBombController.TryDetonateBricksAlongRay(Owner, transform.position, fwd, stepDist + 0.6f, 0.9f))
            {
                Detonate(transform.position + fwd * stepDist);
                return;
            }

            // Hits on triggers are included, so hurtboxes set as triggers are found as well as
            // solid ground.
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            if (Physics.SphereCast(transform.position, 0.35f, fwd, out RaycastHit hit, stepDist,
                    mask, QueryTriggerInteraction.Collide))
            {
                // Ignore own body and friendlies.
                HurtBox hb = hit.collider.GetComponent<HurtBox>();
                // A hit with no hurtbox, such as ground or walls, falls through to the burst.
                if (hb && hb.healthComponent)
                {
                    if (hb.healthComponent.gameObject == Owner)
                    {
                        // The cast returns only the first hit, so anything behind the owner's or
                        // an ally's collider is not seen until a later step.
                        transform.position += _velocity * dt;
                        return;
                    }
                    if (hb.teamIndex == Team)
                    {
                        transform.position += _velocity * dt;
                        return;
                    }
                }

                // The burst goes off at the contact point and not at the missile's centre.
                Detonate(hit.point);
                return;
            }

            transform.position += _velocity * dt;
        }

        private void Detonate(Vector3 pos)
        {
            if (_detonated) return;
            _detonated = true;
            // Runs on every instance before the server check, as do the sound and explosion
            // effect.
            StickyBombController.TryDetonateBricksInRadius(Owner, pos, BlastRadius);
            Util.PlaySound("Play_Oppressor_missile_impact", gameObject);
            OppressorMk2.Content.OppressorVFX.SpawnMissileExplosion(pos, BlastRadius);
            // Damage is dealt only on the server, and only while Owner still exists; elsewhere the
            // burst is visual only.
            if (NetworkServer.active && Owner)
            {
                new BlastAttack
                {
                    attacker = Owner,
                    inflictor = Owner,
                    teamIndex = Team,
                    position = pos,
                    radius = BlastRadius,
                    baseDamage = Damage,
                    baseForce = 1600f,
                    bonusForce = Vector3.up * 320f,
                    crit = IsCrit,
                    procCoefficient = ProcCoeff,
                    falloffModel = BlastAttack.FalloffModel.SweetSpot,
                    damageType = DamageType.Generic
                }.Fire();
            }
            // Destroying the object triggers OnDestroy, which frees the three runtime materials.
            Destroy(gameObject);
        }
    }
}

/*
 * Sticky charge behaviour: Launch stores the start velocity, builds the mesh, LED, blink orb, halo
 * particles, trail and point light, and adds the brick to StickyBombController.GlobalActiveBricks.
 * FixedUpdate then applies gravity and sphere-casts each physics step until it hits something that
 * is neither the owner nor a teammate. After that it pins itself to the hit transform, blinks and
 * beeps. Detonate plays the blast sound and effects, fires a BlastAttack only on the server, and
 * destroys the object. OnDestroy unregisters the brick and frees the materials it created. Owner
 * and Team must be set before the first hit, since the flight filter reads them.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace OppressorMk2.Components
{
    /// <summary>
    /// Sticky C4 charge: flies under gravity, sticks to the first surface or
    /// enemy it hits, blinks and beeps while stuck, and explodes on demand.
    /// </summary>
    public sealed class StickyBombBrick : MonoBehaviour
    {
        /// <summary>
        /// Owner and Team decide which hurtboxes the brick flies through. Owner also gates the
        /// damage: with no Owner, Detonate shows its effects but fires no blast.
        /// </summary>
        public GameObject Owner;
        public CharacterBody OwnerBody;
        public TeamIndex Team;
        public float Damage;
        public bool IsCrit;

        /// <summary>
        /// World-space velocity in units per second; while the brick is flying, gravity adds 24
        /// downward per second each physics step.
        /// </summary>
        private Vector3 _velocity;
        private bool _stuck;
        /// <summary>
        /// Transform the brick is pinned to. The local position and rotation are stored relative to
        /// it, so a stuck brick follows a moving body.
        /// </summary>
        private Transform _stuckParent;
        private Vector3 _stuckLocalPos;
        private Quaternion _stuckLocalRot;
        private Material[] _materials;
        private Material _ledMaterial;
        private Light _ledLight;
        private Transform _blinkOrb;
        private Material _blinkOrbMat;
        private ParticleSystem _blinkHaloPs;
        private TrailRenderer _flightTrail;
        private float _blinkPhase;
        private float _age;
        /// <summary>
        /// Counts down only while stuck, so the first beep comes 0.65 s after sticking and later
        /// beeps every 1.15 s.
        /// </summary>
        private float _beepTimer = 0.65f;

        public bool Detonated { get; private set; }

        public void Launch(Vector3 vel)
        {
            _velocity = vel;
            BuildMeshVisual();
            // The registration is removed in Detonate and again in OnDestroy, so the brick leaves
            // the list whether it explodes or expires.
            StickyBombController.GlobalActiveBricks.Add(this);
        }

        private void OnDestroy()
        {
            StickyBombController.GlobalActiveBricks.Remove(this);
            // Runtime materials are not freed with the renderers that use them.
            if (_materials != null)
                foreach (var mat in _materials)
                    if (mat) Destroy(mat);
            if (_blinkOrbMat) Destroy(_blinkOrbMat);
        }

        private void BuildMeshVisual()
        {
            var filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = Assets.OppressorAssetPack.StickyBombMesh;
            var renderer = gameObject.AddComponent<MeshRenderer>();
            // The material instances are kept so OnDestroy can destroy them along with the blink
            // orb material.
            var mats = _materials = Assets.OppressorAssetPack.CreateStickyBombMaterials();
            renderer.sharedMaterials = mats;
            transform.localScale = Vector3.one * 3.6f;

            // The LED material is found by matching the submesh tag index to the material index.
            // If several tags match, the last one wins. If none match, _ledMaterial stays null and
            // the blink skips the emission pulse.
            for (var i = 0; i < Assets.OppressorAssetPack.StickyBombSubmeshTags.Count; i++)
            {
                if (Assets.OppressorAssetPack.StickyBombSubmeshTags[i] == "c4_led" && i < mats.Length)
                {
                    _ledMaterial = mats[i];
                }
            }

            var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed because the primitive's collider would otherwise be in the
            // physics scene next to the brick.
            Destroy(orb.GetComponent<Collider>());
            orb.name = "C4BlinkBeaconOrb";
            orb.transform.SetParent(transform, false);
            orb.transform.localPosition = new Vector3(0f, 0.03f, 0.035f);
            orb.transform.localScale = Vector3.one * 0.065f;

            _blinkOrbMat = new Material(Assets.OppressorAssetPack.ParticleUnlitShader)
            {
                name = "matOppressorC4BlinkOrb",
                color = new Color(1f, 0.14f, 0.10f, 1f),
            };
            // Blending SrcAlpha with One adds the orb's colour to what lies behind it. Without
            // depth writes and with queue 3220, it draws after opaque geometry as a glow.
            _blinkOrbMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _blinkOrbMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _blinkOrbMat.SetInt("_ZWrite", 0);
            _blinkOrbMat.renderQueue = 3220;

            var orbRend = orb.GetComponent<MeshRenderer>();
            if (orbRend)
            {
                orbRend.material = _blinkOrbMat;
                orbRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                orbRend.receiveShadows = false;
            }
            _blinkOrb = orb.transform;

            var halo = new GameObject("C4RedGlowHalo");
            halo.transform.SetParent(transform, false);
            halo.transform.localPosition = new Vector3(0f, 0.03f, 0.040f);
            _blinkHaloPs = halo.AddComponent<ParticleSystem>();
            var hm = _blinkHaloPs.main;
            hm.loop = true;
            hm.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.12f);
            hm.startSpeed = 0f;
            hm.startSize = new ParticleSystem.MinMaxCurve(0.95f, 1.30f);
            hm.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.2f, 0.14f, 0.95f), new Color(1f, 0.08f, 0.06f, 0.85f));
            hm.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Lifetimes of 0.08 to 0.12 s at 24 per second, capped at 4, keep a few overlapping
            // billboards on the LED. FixedUpdate switches the rate between 24 and 0 to make it
            // blink.
            hm.maxParticles = 4;
            var em = _blinkHaloPs.emission;
            em.rateOverTime = 24f;
            var shp = _blinkHaloPs.shape;
            shp.enabled = false;
            var haloRend = halo.GetComponent<ParticleSystemRenderer>();
            haloRend.material = Content.OppressorVFX.GetFlareGlareMaterial();
            haloRend.renderMode = ParticleSystemRenderMode.Billboard;

            _flightTrail = gameObject.AddComponent<TrailRenderer>();
            _flightTrail.time = 0.36f;
            _flightTrail.startWidth = 0.18f;
            _flightTrail.endWidth = 0.02f;
            _flightTrail.minVertexDistance = 0.08f;
            _flightTrail.material = Content.OppressorVFX.GetAeroStreakMaterial();
            _flightTrail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.32f, 0.2f), 0f),
                    new GradientColorKey(new Color(1f, 0.08f, 0.06f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0.9f, 0f),
                    new GradientAlphaKey(0f, 1f),
                });
            _flightTrail.colorGradient = grad;

            _ledLight = gameObject.AddComponent<Light>();
            _ledLight.type = LightType.Point;
            _ledLight.color = new Color(1f, 0.14f, 0.10f);
            _ledLight.range = 7.5f;
            _ledLight.intensity = 6f;
        }

        private void FixedUpdate()
        {
            if (Detonated) return;
            var dt = Time.fixedDeltaTime;
            _age += dt;

            // Bricks older than 90 s are removed without exploding and without dealing damage.
            if (_age > 90f)
            {
                Destroy(gameObject);
                return;
            }

            // In flight the LED stays lit and the trail shows; once stuck it blinks.
            _blinkPhase += dt * 4.8f;
            // The phase grows 4.8 per second and sin(phase·π) repeats every 2 phase units, so one
            // blink cycle lasts 2/4.8 ≈ 0.42 s. It is on for slightly under half of that. In
            // flight the LED is always on.
            var stickPulseOn = !_stuck || Mathf.Sin(_blinkPhase * Mathf.PI) > 0.05f;
            if (_ledLight) _ledLight.intensity = stickPulseOn ? 6.5f : 0.65f;
            if (_ledMaterial) _ledMaterial.SetFloat("_EmPower", stickPulseOn ? 12f : 1.2f);
            if (_blinkOrb)
            {
                var orbScale = stickPulseOn ? 0.072f : 0.032f;
                _blinkOrb.localScale = Vector3.one * orbScale;
            }
            if (_blinkOrbMat)
            {
                _blinkOrbMat.color = stickPulseOn
                    ? new Color(1f, 0.22f, 0.14f, 1.0f)
                    : new Color(0.55f, 0.05f, 0.04f, 0.45f);
            }
            if (_blinkHaloPs)
            {
                var em = _blinkHaloPs.emission;
                em.rateOverTime = stickPulseOn ? 24f : 0f;
            }
            if (_flightTrail) _flightTrail.emitting = !_stuck;

            if (_stuck)
            {
                _beepTimer -= dt;
                if (_beepTimer <= 0f)
                {
                    _beepTimer = 1.15f;
                    RoR2.Util.PlaySound("Play_Oppressor_c4_beep", gameObject);
                }
                // This is Unity's null check, so a parent that has been destroyed counts as false
                // here.
                if (_stuckParent)
                {
                    transform.position = _stuckParent.TransformPoint(_stuckLocalPos);
                    transform.rotation = _stuckParent.rotation * _stuckLocalRot;
                }
                else if (!ReferenceEquals(_stuckParent, null))
                {
                    // The parent was set but has since been destroyed, for example a dead enemy.
                    // The brick unsticks and resumes flight at 2 units/s downward instead of
                    // hanging in the air.
                    _stuck = false;
                    _velocity = Vector3.down * 2f;
                }
                return;
            }

            // Example: at the default 0.02 s step, gravity adds 0.48 units/s of downward speed
            // each tick.
            _velocity += Vector3.down * 24f * dt;
            var move = _velocity * dt;
            var step = move.magnitude;
            if (step > 0.0001f)
            {
                var dir = move / step;
                // A sphere of radius 0.22 is swept along exactly this tick's movement. Trigger
                // colliders count, so trigger hurtboxes can catch it.
                if (Physics.SphereCast(transform.position, 0.22f, dir, out var hit, step,
                    LayerIndex.world.mask | LayerIndex.defaultLayer.mask | LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Collide))
                {
                    var hb = hit.collider.GetComponent<HurtBox>();
                    // Hits on the owner's own body or any same-team hurtbox are ignored. The brick
                    // takes its full move with a tumble and skips any further test this tick, so
                    // it can pass whatever lies beyond within that step.
                    if (hb && hb.healthComponent &&
                        (hb.healthComponent.gameObject == Owner || hb.teamIndex == Team))
                    {
                        transform.position += move;
                        transform.Rotate(Vector3.right * (360f * dt), Space.Self);
                        return;
                    }
                    _stuck = true;
                    // The 0.06 offset along the surface normal keeps the mesh out of the surface,
                    // and LookRotation turns the brick's forward axis outward.
                    transform.position = hit.point + hit.normal * 0.06f;
                    transform.rotation = Quaternion.LookRotation(hit.normal);
                    if (hb)
                    {
                        // A hurtbox is preferred as the anchor so the brick rides that part of the
                        // character.
                        _stuckParent = hb.transform;
                        _stuckLocalPos = _stuckParent.InverseTransformPoint(transform.position);
                        _stuckLocalRot = Quaternion.Inverse(_stuckParent.rotation) * transform.rotation;
                    }
                    else if (hit.collider && hit.collider.transform)
                    {
                        // A plain surface becomes the anchor instead, so the brick follows moving
                        // world objects too.
                        _stuckParent = hit.collider.transform;
                        _stuckLocalPos = _stuckParent.InverseTransformPoint(transform.position);
                        _stuckLocalRot = Quaternion.Inverse(_stuckParent.rotation) * transform.rotation;
                    }
                    RoR2.Util.PlaySound("Play_Oppressor_c4_stick", gameObject);
                    return;
                }
            }
            transform.position += move;
            transform.Rotate(new Vector3(420f, 180f, 90f) * dt, Space.Self);
        }

        public void Detonate()
        {
            // The guard makes repeat calls harmless. Setting the flag also stops FixedUpdate from
            // moving or blinking the brick before it is destroyed.
            if (Detonated) return;
            Detonated = true;
            StickyBombController.GlobalActiveBricks.Remove(this);

            var pos = transform.position;
            // The sound plays on a separate object because the brick is destroyed at the end of
            // this method. The audio object lives 3.5 s.
            var audioGo = new GameObject("OppressorC4BlastAudio");
            audioGo.transform.position = pos;
            RoR2.Util.PlaySound("Play_Oppressor_c4_explode", audioGo);
            Destroy(audioGo, 3.5f);

            Content.OppressorVFX.SpawnC4Explosion(pos, StickyBombController.BrickBlastRadius);

            // Damage is applied only on the server. Clients only see the explosion effects and
            // hear the sound.
            if (NetworkServer.active && Owner)
            {
                new BlastAttack
                {
                    attacker = Owner,
                    inflictor = Owner,
                    teamIndex = Team,
                    position = pos,
                    radius = StickyBombController.BrickBlastRadius,
                    baseDamage = Damage,
                    baseForce = 2600f,
                    bonusForce = Vector3.up * 500f,
                    crit = IsCrit,
                    procCoefficient = StickyBombController.BrickProcCoeff,
                    falloffModel = BlastAttack.FalloffModel.SweetSpot,
                    damageType = DamageType.Generic,
                }.Fire();
            }

            Destroy(gameObject);
        }
    }
}

/*
 * A thrown beacon flies in a straight line at constant speed until a sphere cast hits something
 * that is not the owner or an ally, or until 1.35 s of flight pass; then it sticks. While stuck it
 * counts up a 10 s windup, moving the telegraph lines, light and sounds with progress t from 0 to
 * 1 on each physics tick. When the windup ends it fires a vertical column. The column detonates
 * the owner's sticky bricks inside its radius and, on the server, damages enemies in a tall
 * capsule, then destroys the beacon. The spawner must set Owner, Team, Damage and IsCrit and place
 * the object before calling Launch.
 */
using UnityEngine;
using System.Collections.Generic;
using OppressorMk2.Assets;
using RoR2;
using UnityEngine.Networking;
using OppressorMk2.Content;

namespace OppressorMk2.Components
{
    public sealed class OrbitalTrackerBeacon : MonoBehaviour
    {
        /// <summary>
        /// Registry shared by every beacon: entries are added in Launch and removed in OnDestroy.
        /// </summary>
        public static readonly List<OrbitalTrackerBeacon> ActiveBeacons = new List<OrbitalTrackerBeacon>();

        /// <summary>≈10s telegraph per design spec.</summary>
        public const float WindupDuration = 10f;
        /// <summary>Lethal vagrant-style orbital column radius.</summary>
        public const float ColumnRadius = 16f;
        public const float DamageCoefficient = 120f;
        public const float ProcCoefficient = 2.5f;

        /// <summary>
        /// Owner and Team decide who the flight passes through and who the blast skips; Damage is
        /// used as-is as the blast's final damage amount.
        /// </summary>
        public GameObject Owner;
        public CharacterBody OwnerBody;
        public TeamIndex Team;
        public float Damage;
        public bool IsCrit;

        /// <summary>
        /// Set once in Launch and never changed, since no gravity or drag is applied during flight.
        /// </summary>
        private Vector3 _velocity;
        private bool _stuck;
        /// <summary>
        /// Transform the beacon rides once stuck, with the hit point stored in its local space so
        /// the beacon follows a moving target or platform.
        /// </summary>
        private Transform _stuckParent;
        private Vector3 _stuckLocalPos;
        private float _flightAge; // Track max flight time to prevent permanent disable

        /// <summary>
        /// Seconds spent stuck; every windup timing, including pings, sparks and the final blast,
        /// is measured from this value.
        /// </summary>
        private float _chargeAge;
        /// <summary>
        /// Index of the next entry in the ping schedule that has not played yet.
        /// </summary>
        private int _pingStage;
        private bool _playedChargeSfx;
        private float _sparkTimer;
        private bool _fired;

        // Beacon visual elements
        private Transform _gyroA;
        private Transform _gyroB;
        private LineRenderer _beamLine;
        private LineRenderer _outerRing;
        private LineRenderer _innerRing;
        private LineRenderer[] _cardinalTicks;
        private LineRenderer[] _midCompassArcs;
        private Light _beaconLight;
        private Material _innerMat;
        /// <summary>
        /// Fallback position while stuck with no parent, or after the parent has been destroyed.
        /// </summary>
        private Vector3 _lastValidPos;

        public bool IsStuck => _stuck;
        /// <summary>
        /// With 2.5 s of charge this gives 0.25; it stays at 0 during flight.
        /// </summary>
        public float ChargeProgress => Mathf.Clamp01(_chargeAge / WindupDuration);
        public float RemainingSeconds => Mathf.Max(0f, WindupDuration - _chargeAge);

        public void Launch(Vector3 dir, float speed)
        {
            // Normalizing first means speed alone sets the magnitude; a zero dir gives zero
            // velocity.
            _velocity = dir.normalized * speed;
            // Captured before any movement, so the object must already be placed where it spawns.
            _lastValidPos = transform.position;
            ActiveBeacons.Add(this);
            BuildBeaconVisual();
        }

        private void OnDestroy()
        {
            // Remove is harmless if Launch never ran and the beacon was never registered.
            ActiveBeacons.Remove(this);
            // The runtime material is not freed with the sphere that uses it.
            if (_innerMat) Destroy(_innerMat);
        }

        /// <summary>
        /// Builds the flight look: a glowing core sphere, a trail, two child gyro rings and a point
        /// light, all parented so they die with the beacon.
        /// </summary>
        private void BuildBeaconVisual()
        {
            var inner = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's collider is removed so the visual has no physics presence.
            Destroy(inner.GetComponent<Collider>());
            inner.transform.SetParent(transform, false);
            inner.transform.localScale = Vector3.one * 0.46f;
            var mr = inner.GetComponent<MeshRenderer>();
            if (mr)
            {
                // A per-instance material, freed in OnDestroy.
                var m = _innerMat = new Material(OppressorAssetPack.HopooShader);
                m.color = new Color(0.28f, 0.92f, 1.0f);
                m.SetColor("_EmColor", new Color(0.35f, 0.95f, 1.0f));
                m.SetFloat("_EmPower", 9f);
                mr.material = m;
            }

            Material beamMat = OppressorVFX.GetAeroStreakMaterial();
            var trail = gameObject.AddComponent<TrailRenderer>();
            trail.time = 0.28f;
            trail.startWidth = 0.22f;
            trail.endWidth = 0.02f;
            trail.material = beamMat;
            trail.startColor = new Color(0.42f, 0.95f, 1f, 0.95f);
            trail.endColor = new Color(0.2f, 0.65f, 1f, 0f);

            // FixedUpdate spins these two rings about different axes and at different rates.
            _gyroA = CreateLocalRing("TrackerGyroA", beamMat, 28, 0.56f, 0.07f, new Color(0.38f, 0.95f, 1f, 0.92f));
            _gyroB = CreateLocalRing("TrackerGyroB", beamMat, 28, 0.72f, 0.06f, new Color(1f, 0.35f, 0.28f, 0.85f));

            _beaconLight = gameObject.AddComponent<Light>();
            _beaconLight.type = LightType.Point;
            _beaconLight.color = new Color(0.35f, 0.9f, 1f);
            _beaconLight.range = 12f;
            _beaconLight.intensity = 4.5f;
        }

        /// <summary>
        /// Places the points evenly on a circle in the child's local XY plane; with 28 segments
        /// they are about 12.9 degrees apart, and loop closes the last gap.
        /// </summary>
        private Transform CreateLocalRing(string name, Material mat, int segments, float radius, float width, Color col)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = segments;
            lr.material = mat;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.startColor = col;
            lr.endColor = col;
            for (int i = 0; i < segments; i++)
            {
                float a = (float)i / segments * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f));
            }
            return go.transform;
        }

        private void BeginOrbitalLockOn()
        {
            // The next FixedUpdate takes the stuck branch, so the flight code no longer runs.
            _stuck = true;
            // Cleared so the late-windup charge sounds play once for this lock-on.
            _playedChargeSfx = false;
            // Immediate single attach chime (distinct from looped charge)
            Util.PlaySound("Play_Oppressor_orbital_stick", gameObject);
            CreateTelegraphVisuals();
        }

        /// <summary>
        /// Creates the telegraph lines in world space, because FixedUpdate writes absolute
        /// positions into them on every tick; they are still children, so they are destroyed with
        /// the beacon.
        /// </summary>
        private void CreateTelegraphVisuals()
        {
            Material aeroMat = OppressorVFX.GetAeroStreakMaterial();

            // 1. Vertical guidance beam
            var beamGo = new GameObject("OrbitalTargetingBeam");
            beamGo.transform.SetParent(transform, false);
            _beamLine = beamGo.AddComponent<LineRenderer>();
            _beamLine.useWorldSpace = true;
            _beamLine.positionCount = 2;
            _beamLine.material = aeroMat;
            _beamLine.startWidth = 1.6f;
            _beamLine.endWidth = 1.6f;

            // 2. Rings (world space)
            _outerRing = CreateWorldLine("OrbitalOuterRing", aeroMat, true, 72, 0.65f, new Color(1f, 0.25f, 0.22f, 0.94f));
            _innerRing = CreateWorldLine("OrbitalInnerRing", aeroMat, true, 72, 0.45f, new Color(0.38f, 0.94f, 1f, 0.96f));

            // 3. Cardinal math ticks carousel (4 marks)
            _cardinalTicks = new LineRenderer[4];
            for (int i = 0; i < 4; i++)
            {
                _cardinalTicks[i] = CreateWorldLine($"OrbitalTick_{i}", aeroMat, false, 2, 0.45f, new Color(1f, 0.45f, 0.25f, 0.95f));
            }

            // 4. Two spinning mid-depth arcs
            _midCompassArcs = new LineRenderer[2];
            for (int i = 0; i < 2; i++)
            {
                _midCompassArcs[i] = CreateWorldLine($"OrbitalCompassArc_{i}", aeroMat, false, 20, 0.38f, new Color(0.38f, 0.95f, 1f, 0.88f));
            }
        }

        /// <summary>
        /// Only allocates the point count; the points stay unset until FixedUpdate writes them.
        /// </summary>
        private LineRenderer CreateWorldLine(string name, Material mat, bool loop, int segments, float width, Color col)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.loop = loop;
            lr.positionCount = segments;
            lr.material = mat;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.startColor = col;
            lr.endColor = col;
            return lr;
        }

        /// <summary>
        /// Writes a horizontal circle in the XZ plane 0.22 above center, using however many points
        /// the renderer already has; a missing renderer is skipped.
        /// </summary>
        private static void UpdateRingPositions(LineRenderer lr, Vector3 center, float radius)
        {
            if (!lr) return;
            const float ringY = 0.22f;
            int n = lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                float a = (float)i / n * Mathf.PI * 2f;
                lr.SetPosition(i, center + new Vector3(
                    Mathf.Cos(a) * radius,
                    ringY,
                    Mathf.Sin(a) * radius));
            }
        }

        private void UpdateCompassAndTicks(Vector3 center, float t)
        {
            // The shared rotation angle grows 55 degrees per second of charge time.
            float spin = _chargeAge * 55f * Mathf.Deg2Rad;

            // Cardinal tick carousel
            if (_cardinalTicks != null)
            {
                for (int i = 0; i < _cardinalTicks.Length; i++)
                {
                    var tick = _cardinalTicks[i];
                    if (!tick) continue;
                    // Four ticks 90 degrees apart turn at 0.35 of spin, about 19.25 degrees per
                    // second.
                    float angle = i * (Mathf.PI / 2f) + spin * 0.35f;
                    Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // Each tick runs from 17.8 in to 13.2, so it crosses the 16 radius ring that
                    // marks the column edge.
                    float inner = 17.8f;
                    float outer = 13.2f;
                    tick.SetPosition(0, center + dir * inner + Vector3.up * 0.22f);
                    tick.SetPosition(1, center + dir * outer + Vector3.up * 0.22f);
                    Color c = Color.Lerp(new Color(1f, 0.52f, 0.22f, 0.9f), new Color(1f, 0.16f, 0.16f, 1f), t);
                    tick.startColor = c;
                    tick.endColor = c;
                }
            }

            // Rotating mid arcs
            if (_midCompassArcs != null)
            {
                // The arcs close in as the windup advances, from radius 10.5 at t=0 to 6.0 at t=1,
                // or 8.25 at t=0.5.
                float r = Mathf.Lerp(10.5f, 6.0f, t);
                for (int arc = 0; arc < _midCompassArcs.Length; arc++)
                {
                    var lr = _midCompassArcs[arc];
                    if (!lr) continue;
                    int n = lr.positionCount;
                    // The two arcs sit opposite each other, half a turn apart, and each covers
                    // 0.58 pi, about 104 degrees.
                    float offset = arc * Mathf.PI;
                    float span = Mathf.PI * 0.58f;
                    for (int i = 0; i < n; i++)
                    {
                        // Dividing by n-1 makes frac reach exactly 1 on the last point, so the arc
                        // covers its whole span.
                        float frac = (float)i / (n - 1);
                        // Subtracting spin makes the arcs turn against the tick carousel at 1.4
                        // times the base rate.
                        float a = offset - spin * 1.4f + frac * span;
                        lr.SetPosition(i, center + new Vector3(Mathf.Cos(a) * r, 0.26f, Mathf.Sin(a) * r));
                    }
                    Color ac = Color.Lerp(new Color(0.35f, 0.94f, 1f, 0.9f), new Color(1f, 0.45f, 0.25f, 0.95f), t);
                    lr.startColor = ac;
                    lr.endColor = ac;
                }
            }
        }

        private void FixedUpdate()
        {
            // Stops all work once the blast has fired, because Destroy only takes effect at the
            // end of the frame.
            if (_fired) return;
            float dt = Time.fixedDeltaTime;

            if (_gyroA) _gyroA.Rotate(new Vector3(180f, 320f, 60f) * dt, Space.Self);
            if (_gyroB) _gyroB.Rotate(new Vector3(-240f, 140f, -290f) * dt, Space.Self);

            if (!_stuck)
            {
                // Check for max flight duration failsafe (1.35s)
                _flightAge += dt;
                // Flight step: the cast covers exactly this tick's travel, so a fast beacon cannot
                // tunnel through thin geometry between ticks.
                Vector3 delta = _velocity * dt;
                float moveDistance = delta.magnitude;
                // entityPrecise is included so hurtboxes are hit as well as terrain.
                int orbitalGroundMask = LayerIndex.world.mask | LayerIndex.defaultLayer.mask | LayerIndex.entityPrecise.mask;

                // Collide lets trigger colliders such as hurtboxes stop the beacon.
                if (Physics.SphereCast(transform.position, 0.35f, _velocity.normalized, out RaycastHit hit, moveDistance, orbitalGroundMask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
                    if (hurtBox != null && hurtBox.healthComponent != null)
                    {
                        // The owner and allies do not stop the beacon; it moves the full step, and
                        // this tick skips the _lastValidPos update and the flight timeout check.
                        if (hurtBox.healthComponent.gameObject == Owner || hurtBox.teamIndex == Team)
                        {
                            // Pass through self or allies
                            transform.position += delta;
                            return;
                        }
                    }

                    // Lock on - attach beacon to initial hit point
                    transform.position = hit.point;
                    // A hurtbox is preferred as the parent so the beacon follows the body;
                    // otherwise it uses whatever collider it hit.
                    if (hurtBox != null)
                    {
                        _stuckParent = hurtBox.transform;
                        _stuckLocalPos = _stuckParent.InverseTransformPoint(hit.point);
                    }
                    else if (hit.collider != null && hit.collider.transform != null)
                    {
                        _stuckParent = hit.collider.transform;
                        _stuckLocalPos = _stuckParent.InverseTransformPoint(hit.point);
                    }
                    _lastValidPos = transform.position;

                    BeginOrbitalLockOn();
                    return;
                }

                // No hit, so the beacon takes the full step.
                transform.position += delta;
                _lastValidPos = transform.position;

                // Auto trigger orbital defense after 1.35s of flight regardless
                if (_flightAge >= 1.35f)
                {
                    // On timeout the beacon locks in midair with no parent, so from then on it
                    // holds _lastValidPos.
                    BeginOrbitalLockOn();
                }
                return;
            }

            if (_stuckParent)
            {
                // Recomputed on every tick so the beacon follows its parent; a destroyed parent
                // tests false and the beacon freezes where it last was.
                transform.position = _stuckParent.TransformPoint(_stuckLocalPos);
                _lastValidPos = transform.position;
            }
            else
            {
                transform.position = _lastValidPos;
            }

            _chargeAge += dt;
            float t = Mathf.Clamp01(_chargeAge / WindupDuration);

            float remaining = Mathf.Max(0f, WindupDuration - _chargeAge);
            // The 3.05 threshold starts the charge sounds just before the last 3 s, and the flag
            // keeps them to one play.
            if (!_playedChargeSfx && remaining <= 3.05f)
            {
                _playedChargeSfx = true;
                // 3s charge SFX aligned to the last 3 seconds of the deploy
                Util.PlaySound("Play_Oppressor_orbital_charge", gameObject);
                Util.PlaySound("Play_vagrant_R_charge", gameObject);
                if (Owner)
                {
                    Util.PlaySound("Play_item_proc_vagrantNova_charge", Owner);
                }
            }

            // Expanding proximity-ping crescendo FX cadence, squeezed toward the end of the windup
            float[] pingTimes = { 1.5f, 3.0f, 4.5f, 6.0f, 7.2f, 8.1f, 8.8f, 9.35f, 9.75f };
            // At most one ping per tick: the gaps shrink from 1.5 s to 0.4 s, giving nine pings
            // that speed up toward the blast.
            if (_pingStage < pingTimes.Length && _chargeAge >= pingTimes[_pingStage])
            {
                _pingStage++;
                Util.PlaySound("Play_Oppressor_orbital_ping", gameObject);
            }

            Vector3 beaconPos = transform.position;
            // Resolved on every tick, because the beam, sparks and blast all anchor to the ground
            // below the beacon.
            float groundY = ResolveGroundY(beaconPos);
            Vector3 beamTop = new Vector3(beaconPos.x, beaconPos.y + 340f, beaconPos.z);
            Vector3 beamGround = new Vector3(beaconPos.x, groundY, beaconPos.z);

            if (_beamLine)
            {
                // The beam tip drops from 340 above the beacon to the ground over the first 1.4 s
                // of charge.
                Vector3 tip = Vector3.Lerp(beamTop, beamGround, Mathf.Clamp01(_chargeAge / 1.4f));
                _beamLine.SetPosition(0, beamTop);
                _beamLine.SetPosition(1, tip);
                // Width grows with t squared, so at t=0.5 it is 0.55 + 3.65 * 0.25, about 1.46.
                float w = Mathf.Lerp(0.55f, 4.2f, t * t);
                _beamLine.startWidth = w;
                _beamLine.endWidth = w * 1.15f;
                Color bc = Color.Lerp(new Color(0.32f, 0.9f, 1f, 0.88f), new Color(1f, 0.32f, 0.25f, 1f), t);
                _beamLine.startColor = bc;
                _beamLine.endColor = bc;
            }

            // The outer ring stays at the lethal radius while the inner ring shrinks from 16
            // toward 0.45, about 8.2 at t=0.5.
            UpdateRingPositions(_outerRing, beaconPos, ColumnRadius);
            UpdateRingPositions(_innerRing, beaconPos, Mathf.Lerp(ColumnRadius, 0.45f, t));
            if (_innerRing)
            {
                Color ic = Color.Lerp(new Color(0.38f, 0.94f, 1f, 0.96f), new Color(1f, 0.18f, 0.18f, 1f), t);
                _innerRing.startColor = ic;
                _innerRing.endColor = ic;
            }

            UpdateCompassAndTicks(beaconPos, t);

            // Sparks run in the last 3.5 s; with 1.75 s left, ferocity is 0.5 and the next spark
            // comes after 0.13 s, down to 0.06 s at the end.
            if (remaining <= 3.5f)
            {
                _sparkTimer -= dt;
                if (_sparkTimer <= 0f)
                {
                    float ferocity = Mathf.Clamp01(1f - (remaining / 3.5f));
                    _sparkTimer = Mathf.Lerp(0.2f, 0.06f, ferocity);
                    // Sparks land inside 0.78 of the radius, about 12.5, so they stay within the
                    // outer ring.
                    Vector2 jitter = Random.insideUnitCircle * (ColumnRadius * 0.78f);
                    Vector3 groundPoint = new Vector3(beaconPos.x + jitter.x, groundY + 0.35f, beaconPos.z + jitter.y);
                    if (OppressorVFX.SparkImpactPrefab)
                    {
                        EffectManager.SpawnEffect(OppressorVFX.SparkImpactPrefab,
                            new EffectData { origin = groundPoint, scale = 1.6f }, false);
                    }
                }
            }

            if (_beaconLight)
            {
                _beaconLight.intensity = Mathf.Lerp(4.5f, 22f, t);
                _beaconLight.range = Mathf.Lerp(12f, 38f, t);
                _beaconLight.color = Color.Lerp(new Color(0.35f, 0.9f, 1f), new Color(1f, 0.32f, 0.2f), t);
            }

            // Fires on the tick the charge reaches 10 s, using this tick's position and ground
            // height.
            if (_chargeAge >= WindupDuration)
            {
                FireOrbitalObliterationColumn(beaconPos, groundY);
            }
        }

        /// <summary>
        /// Casts down from 2 above the beacon for up to 350 against world geometry only. If nothing
        /// is hit, it returns 60 below the beacon.
        /// </summary>
        private static float ResolveGroundY(Vector3 pos)
        {
            Vector3 origin = pos + Vector3.up * 2f;
            Vector3 down = Vector3.down;
            float maxD = 350f;
            if (Physics.Raycast(origin, down, out RaycastHit hit, maxD, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            return pos.y - 60f;
        }

        private void FireOrbitalObliterationColumn(Vector3 beaconPos, float groundY)
        {
            // Set first so no later FixedUpdate runs the windup again before the deferred Destroy.
            _fired = true;
            Vector3 center = new Vector3(beaconPos.x, groundY, beaconPos.z);

            // Detached one-shot audio so we never lose the stack when Destroy(beacon) runs.
            var oneShot = new GameObject("OppressorOrbitalBlastAudio");
            // The sounds play on a separate object that lives 5.5 s, so they outlast the beacon,
            // which is destroyed at the end of this method.
            oneShot.transform.position = center;
            Util.PlaySound("Play_vagrant_R_explode", oneShot);
            Util.PlaySound("Play_item_proc_vagrantNova_explode", oneShot);
            Util.PlaySound("Play_Oppressor_orbital_blast", oneShot);
            if (Owner)
            {
                Util.PlaySound("Play_vagrant_R_explode", Owner);
            }
            Destroy(oneShot, 5.5f);

            OppressorVFX.SpawnOrbitalColumnBlast(beaconPos, groundY, ColumnRadius);

            // Only the owner's live bricks are checked, on horizontal distance alone, so any
            // height inside the column counts.
            for (int i = StickyBombController.GlobalActiveBricks.Count - 1; i >= 0; i--)
            {
                var brick = StickyBombController.GlobalActiveBricks[i];
                if (!brick || brick.Detonated) continue;
                if (brick.Owner != Owner) continue;
                Vector2 flat = new Vector2(
                    brick.transform.position.x - beaconPos.x,
                    brick.transform.position.z - beaconPos.z);
                if (flat.sqrMagnitude <= ColumnRadius * ColumnRadius)
                {
                    brick.Detonate();
                }
            }

            // Damage is applied only on the server, and only while the owner object still exists.
            if (NetworkServer.active && Owner)
            {
                // The capsule reaches 350 above the beacon and down to whichever is lower: 40
                // below the ground or 250 below the beacon. With the beacon at y=10 and the ground
                // at 0, that gives -240.
                Vector3 top = new Vector3(beaconPos.x, beaconPos.y + 350f, beaconPos.z);
                Vector3 bottom = new Vector3(
                    beaconPos.x,
                    Mathf.Min(groundY - 40f, beaconPos.y - 250f),
                    beaconPos.z);

                int mask = LayerIndex.entityPrecise.mask;
                var hitColliders = Physics.OverlapCapsule(bottom, top, ColumnRadius, mask, QueryTriggerInteraction.Collide);
                // Tracks health components already hit, so a body with several hurtboxes takes the
                // blast once.
                var seenVictims = new HashSet<HealthComponent>();

                foreach (var col in hitColliders)
                {
                    if (!col) continue;
                    var hurtBox = col.GetComponent<HurtBox>();
                    if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                    if (hurtBox.healthComponent.gameObject == Owner) continue;
                    if (hurtBox.teamIndex == Team) continue;
                    if (!seenVictims.Add(hurtBox.healthComponent)) continue;

                    Vector3 victimPos = hurtBox.transform.position;
                    Vector3 flat = new Vector3(victimPos.x - beaconPos.x, 0f, victimPos.z - beaconPos.z);
                    // A victim right at the center would give a zero vector, so forward is used as
                    // the push direction.
                    if (flat.sqrMagnitude < 0.01f)
                    {
                        flat = Vector3.forward;
                    }
                    flat.Normalize();

                    // Force pushes each victim outward at 4200 plus 1600 upward.
                    var dmg = new DamageInfo
                    {
                        attacker = Owner,
                        inflictor = Owner,
                        damage = Damage,
                        crit = IsCrit,
                        position = victimPos,
                        force = flat * 4200f + Vector3.up * 1600f,
                        procCoefficient = ProcCoefficient,
                        damageType = DamageType.Generic,
                        damageColorIndex = DamageColorIndex.Default
                    };

                    hurtBox.healthComponent.TakeDamage(dmg);
                    // The on-hit events are raised by hand after TakeDamage so that on-hit item
                    // effects trigger for the column.
                    GlobalEventManager.instance.OnHitEnemy(dmg, hurtBox.healthComponent.gameObject);
                    GlobalEventManager.instance.OnHitAll(dmg, hurtBox.healthComponent.gameObject);
                }
            }

            Destroy(gameObject);
        }
    }
}

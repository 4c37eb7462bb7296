/*
 * Drives the visual side of a rideable bike model. It poses skeleton bones, builds its own
 * particle, cone-mesh, trail, light and audio children at runtime, and retunes them every frame
 * from an OppressorFlightController's state. Initialize must run before Start, because Start
 * caches the rest poses of whatever bones Initialize found and then builds the effects under them.
 * Each frame Update samples flight flags, fires one-shot cues on rising edges, and smooths roll,
 * pitch, steering, wing and nozzle values with frame-rate-independent exponential blends. It then
 * hands off to ApplyReactiveThrusterVfx and UpdateTurbineAudio. Lobby displays skip the flight
 * lookup, play a fixed showcase animation and get no audio, and OnBikeExploded stops every effect
 * and disables the component.
 */
using System;
using UnityEngine;
using RoR2;
using OppressorMk2.Assets;

namespace OppressorMk2.Components
{
    /// <summary>
    /// Dynamic skeletal visuals, hover-jet nozzle gimbal, and event-driven thruster burst VFX for the Oppressor legendary bike.
    /// Enhanced with hover-speed VFX flaring and Afterlife-style directional smoke bursts.
    /// </summary>
    public sealed class OppressorBikeVisuals : MonoBehaviour
    {
        /// <summary>
        /// Parent of the visible bike; Update writes its localPosition and localRotation every
        /// frame and returns immediately while it is unassigned.
        /// </summary>
        public Transform BikeVisualPivot;

        // Exposed skeleton bones
        public Transform ChassisBone;
        /// <summary>
        /// Turned about its local Y by the smoothed steer angle, on top of the rest rotation cached
        /// in Start.
        /// </summary>
        public Transform HandlebarsBone;
        /// <summary>
        /// The four wing bones are offset and rotated from rest poses cached in Start; any bone
        /// that was not found is skipped each frame.
        /// </summary>
        public Transform WingLF;
        public Transform WingRF;
        public Transform WingLR;
        public Transform WingRR;
        /// <summary>
        /// Both nozzle bones share one smoothed pitch sweep, applied over their own rest rotations.
        /// </summary>
        public Transform NozzlesF;
        public Transform NozzlesR;
        /// <summary>
        /// Parent for the main flame, afterburner cones, smoke ribbon and thruster light; with no
        /// anchor none of these are built, and their per-frame updates fall through null checks.
        /// </summary>
        public Transform JetExhaustAnchor;
        /// <summary>
        /// After Initialize this always has four entries in the order exhaust_3, exhaust_4,
        /// exhaust_5, exhaust_6, any of which can be null; index i lines up with _hoverIsRightSide
        /// and every per-nacelle effect array.
        /// </summary>
        public Transform[] HoverExhaustBones;
        public SkinnedMeshRenderer BikeRenderer;

        /// <summary>
        /// Receives the smoothed bank angle and an aim direction each frame, supplies a fallback
        /// owner body, and holds the tagged part renderers whose emissive thruster colour is driven
        /// here.
        /// </summary>
        public OppressorRiderRig RiderRig;
        /// <summary>
        /// When true, Update runs the showcase animation instead of reading flight state, and Start
        /// builds no turbine audio.
        /// </summary>
        public bool IsLobbyDisplay = false;

        /// <summary>
        /// Owner links filled lazily by ResolveOwnerLinks; Update retries resolution on any frame
        /// where the flight controller or body is still missing.
        /// </summary>
        private CharacterModel _charModel;
        private OppressorFlightController _flight;
        private CharacterBody _body;

        // Transient pivot smoothing
        private Vector3 _pivotBaseLocalPos;
        /// <summary>
        /// Rest poses captured once in Start; all bone animation is applied relative to them, so
        /// repeated frames do not accumulate offsets.
        /// </summary>
        private Quaternion _hbRestRot;
        private Vector3 _wLFRestPos, _wRFRestPos, _wLRRestPos, _wRRRestPos;
        private Quaternion _wLFRestRot, _wRFRestRot, _wLRRestRot, _wRRRestRot;
        private Quaternion _nozFRestRot, _nozRRestRot;

        /// <summary>
        /// State carried across frames; each value is pulled toward a per-frame target with factor
        /// 1 - exp(-k * dt), so the response time is the same at any frame rate.
        /// </summary>
        private Vector3 _smoothGroundNormal = Vector3.up;
        private float _smoothRollDeg;
        private float _smoothPitchDeg;
        private float _smoothSteerDeg;
        private float _smoothWingExtend;
        private float _smoothAirbrakeFlare;
        private float _smoothNozzleSweep;
        private float _smoothHoverClimb;
        private float _smoothHoverMove;
        /// <summary>0 = idle orange, 1 = purple jet forced air thrust.</summary>
        private float _smoothJetThrottle;
        /// <summary>
        /// Current hover exhaust direction in the bike pivot's local space; it starts straight down
        /// and is slerped toward a target every frame.
        /// </summary>
        private Vector3 _smoothHoverGimbalLocal = Vector3.down;
        /// <summary>
        /// Vent direction chosen when the latest dodge began, reused unchanged for the follow-up
        /// burst.
        /// </summary>
        private Vector3 _lastDodgeExhaustLocal = Vector3.down;

        // Cockpit / jet visual mode tracking for transient SFX cues
        private bool _prevVisualJetMode;
        /// <summary>
        /// Previous-frame flags used to detect rising edges, so each cue fires once per transition
        /// rather than every frame.
        /// </summary>
        private bool _wasVectorSnapping;
        private bool _wasClimbing;
        /// <summary>
        /// Countdowns in seconds, decremented in Update; a cue may only fire once its cooldown is
        /// at or below zero.
        /// </summary>
        private float _liftSfxCooldown;
        /// <summary>
        /// Seconds spent in jet mode without driving input; resuming input after 0.4 s or more
        /// triggers the surge cue.
        /// </summary>
        private float _jetIdleTimer;
        private float _jetSurgeCooldown;
        /// <summary>Short-lived follow-up jet exhaust burst after arming a directional dash.</summary>
        private float _dodgeFollowupSmokeTimer;
        /// <summary>Cooldown between ground-contact dust puffs while climbing in hover mode.</summary>
        private float _hoverGroundDustTimer;

        /// <summary>Livery / loadout accent applied to the wing-tip trails.</summary>
        private Color _liveryThrusterTint = new Color(0.28f, 0.85f, 1f);

        // Warm idle (amber → deep orange — emits on grounded idle)
        private static readonly Color IdleOrangeOuter = new Color(1.0f, 0.44f, 0.08f, 1f);
        /// <summary>
        /// Colours are used in (core, outer) pairs as particle start-colour ranges and are lerped
        /// by the smoothed throttle, move and climb weights.
        /// </summary>
        private static readonly Color IdleOrangeCore = new Color(1.0f, 0.9f, 0.56f, 1f);
        // Hover move (electric blue)
        private static readonly Color HoverMoveBlue = new Color(0.28f, 0.62f, 1f, 1f);
        // Hover climb / rotor vertical (signature violet inside hover cylinders)
        private static readonly Color HoverClimbPurple = new Color(0.56f, 0.28f, 1f, 1f);
        private static readonly Color HoverClimbCore = new Color(0.84f, 0.9f, 1f, 1f);
        // Forced-air jet (purple – forward flight)
        private static readonly Color JetPurpleOuter = new Color(0.7f, 0.20f, 1f, 1f);
        private static readonly Color JetPurpleCore = new Color(0.95f, 0.78f, 1f, 1f);

        // Main chassis jet exhaust: plume, afterburner cones, smoke ribbon and light.
        private Transform _mainJetPivot;
        /// <summary>
        /// Handles to runtime-built effect objects; they stay null when their anchor bone is
        /// missing, and every use tests them first.
        /// </summary>
        private ParticleSystem _mainFlamePs;
        private Transform _afterburnerCone;
        /// <summary>
        /// Per-instance copies of the flame material, so their colours can be rewritten each frame
        /// without touching the shared particle material.
        /// </summary>
        private Material _afterburnerConeMat;
        private Transform _afterburnerInnerCone;
        private Material _afterburnerInnerMat;
        private TrailRenderer _jetSmokeRibbon;
        /// <summary>
        /// Two entries, built under the chassis bone or else the pivot; entries stay null if
        /// neither exists.
        /// </summary>
        private TrailRenderer[] _wingTipTrails;
        private Light _thrusterLight;

        // Merged exhaust (exhaust_3–6 → ground): short burst pivots at each nacelle opening; never flipped.
        private Transform[] _hoverPlumePivots;
        /// <summary>
        /// Per-nacelle arrays sized to HoverExhaustBones; slots for missing bones stay null.
        /// </summary>
        private ParticleSystem[] _hoverFlamePs;
        /// <summary>Thin bright forward cone at each hover exit (like the main chassis core).</summary>
        private Transform[] _hoverCones;
        private Material[] _hoverConeMats;
        private TrailRenderer[] _hoverSmokeRibbons;
        /// <summary>True for exhaust_4 / exhaust_6 (right chassis rail); indices 0–3 → 3,4,5,6.</summary>
        private bool[] _hoverIsRightSide;
        /// <summary>
        /// Under-chassis light coloured and dimmed with the hover nozzle state; built only when the
        /// chassis bone exists.
        /// </summary>
        private Light _hoverUnderLight;

        /// <summary>
        /// Looping turbine sources created only when their clip is found; they start playing at
        /// zero volume and UpdateTurbineAudio only fades volume and pitch.
        /// </summary>
        private AudioSource _hoverAudio;
        private AudioSource _jetAudio;
        /// <summary>
        /// Unscaled time of the last volume read, and the master-times-SFX product it returned;
        /// refreshed at most every 0.5 s.
        /// </summary>
        private float _volumeCacheTimer;
        private float _cachedMasterSfxVol = 0.5f;

        /// <summary>
        /// Initializes bike visuals bound to bone anchors and riders rig layout.
        /// </summary>
        public void Initialize(Transform pivot, Transform[] bones, SkinnedMeshRenderer smr, OppressorRiderRig riderRig, Transform jetExhaustAnchor, bool isLobby)
        {
            // Stores references only; Start later caches rest poses and builds effects from these
            // fields, so this must run before Start.
            BikeVisualPivot = pivot;
            BikeRenderer = smr;
            RiderRig = riderRig;
            IsLobbyDisplay = isLobby;

            // Dynamically locate bones by name
            Transform FindB(string n)
            {
                // FindB returns the first bone whose name matches exactly, skipping destroyed
                // entries, and null when nothing matches or the array is null.
                if (bones == null) return null;
                foreach (var b in bones)
                {
                    if (b && b.name == n) return b;
                }
                return null;
            }

            ChassisBone = FindB("chassis");
            HandlebarsBone = FindB("handlebars");
            WingLF = FindB("extendable_lf");
            WingRF = FindB("extendable_rf");
            WingLR = FindB("extendable_lr");
            WingRR = FindB("extendable_rr");
            NozzlesF = FindB("nozzles_f");
            NozzlesR = FindB("nozzles_r");
            // A supplied anchor wins; otherwise the bone named thrust, then the one named exhaust,
            // else null.
            JetExhaustAnchor = jetExhaustAnchor ? jetExhaustAnchor : (FindB("thrust") ?? FindB("exhaust"));

            // Hover nacelles (exhaust_4 / exhaust_6 right rail, exhaust_3 / exhaust_5 left)
            HoverExhaustBones = new Transform[] { FindB("exhaust_3"), FindB("exhaust_4"), FindB("exhaust_5"), FindB("exhaust_6") };
            // Parallel to HoverExhaustBones: indexes 1 and 3 (exhaust_4 and exhaust_6) count as
            // the right side for differential power and dodge bursts.
            _hoverIsRightSide = new bool[] { false, true, false, true };
        }

        /// <summary>Applies skin/loadout accent to the wing-tip trails.</summary>
        public void SetThrusterTint(Color c)
        {
            // The tint is stored even before the trails exist; Start calls this again after
            // BuildThrusterVfx, so a colour set early still reaches the new trails.
            _liveryThrusterTint = c;
            if (_wingTipTrails != null)
            {
                foreach (var wt in _wingTipTrails)
                {
                    if (!wt) continue;
                    // Each trail gets its own gradient: white at the head and the tint from 45%
                    // onward, with alpha fading from 0.62 through 0.24 to 0 along the trail.
                    var g = new Gradient();
                    g.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(c, 0.45f), new GradientColorKey(c, 1f) },
                        new[] { new GradientAlphaKey(0.62f, 0f), new GradientAlphaKey(0.24f, 0.5f), new GradientAlphaKey(0f, 1f) });
                    wt.colorGradient = g;
                }
            }
        }

        /// <summary>
        /// Silences both loops, turns off both lights, hides the cones and trails, and clears live
        /// particles at once instead of letting them finish.
        /// </summary>
        public void OnBikeExploded()
        {
            if (_hoverAudio) { _hoverAudio.volume = 0f; _hoverAudio.Stop(); }
            if (_jetAudio) { _jetAudio.volume = 0f; _jetAudio.Stop(); }
            if (_thrusterLight) _thrusterLight.enabled = false;
            if (_hoverUnderLight) _hoverUnderLight.enabled = false;

            if (_afterburnerCone) _afterburnerCone.gameObject.SetActive(false);
            if (_afterburnerInnerCone) _afterburnerInnerCone.gameObject.SetActive(false);

            if (_mainFlamePs) _mainFlamePs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_jetSmokeRibbon) _jetSmokeRibbon.emitting = false;
            if (_wingTipTrails != null)
            {
                foreach (var t in _wingTipTrails) if (t) t.emitting = false;
            }

            if (_hoverCones != null)
            {
                foreach (var c in _hoverCones) if (c) c.gameObject.SetActive(false);
            }
            if (_hoverFlamePs != null)
            {
                foreach (var p in _hoverFlamePs) if (p) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            if (_hoverSmokeRibbons != null)
            {
                foreach (var r in _hoverSmokeRibbons) if (r) r.emitting = false;
            }

            // Disabling the component stops Update, so nothing here turns the effects back on
            // afterwards.
            enabled = false;
        }

        /// <summary>
        /// Fills only missing links. The body comes from this object's CharacterModel, then the
        /// rider rig's owner, then the nearest CharacterBody among the parents; the flight
        /// controller comes from the body, then from the parents.
        /// </summary>
        private void ResolveOwnerLinks()
        {
            if (!_charModel) _charModel = GetComponent<CharacterModel>();
            if (!_body)
            {
                if (_charModel && _charModel.body) _body = _charModel.body;
                else if (RiderRig && RiderRig.OwnerBody) _body = RiderRig.OwnerBody;
                else _body = GetComponentInParent<CharacterBody>();
            }
            if (!_flight && _body) _flight = _body.GetComponent<OppressorFlightController>();
            if (!_flight) _flight = GetComponentInParent<OppressorFlightController>();
        }

        /// <summary>
        /// Order matters: owner links, then rest poses, then effect creation, then the tint, then
        /// one reactive pass at dt 0.016 so lights, cones and emission rates hold an idle state
        /// before the first Update.
        /// </summary>
        private void Start()
        {
            ResolveOwnerLinks();

            if (BikeVisualPivot) _pivotBaseLocalPos = BikeVisualPivot.localPosition;
            if (HandlebarsBone) _hbRestRot = HandlebarsBone.localRotation;

            if (WingLF) { _wLFRestPos = WingLF.localPosition; _wLFRestRot = WingLF.localRotation; }
            if (WingRF) { _wRFRestPos = WingRF.localPosition; _wRFRestRot = WingRF.localRotation; }
            if (WingLR) { _wLRRestPos = WingLR.localPosition; _wLRRestRot = WingLR.localRotation; }
            if (WingRR) { _wRRRestPos = WingRR.localPosition; _wRRRestRot = WingRR.localRotation; }

            if (NozzlesF) _nozFRestRot = NozzlesF.localRotation;
            if (NozzlesR) _nozRRestRot = NozzlesR.localRotation;

            BuildThrusterVfx();
            SetThrusterTint(_liveryThrusterTint);
            ApplyReactiveThrusterVfx(0.016f, false, false, IsLobbyDisplay, false, false, false, false, 0f, 0f, 0f, Vector3.zero);

            // Lobby displays get no turbine sources.
            if (!IsLobbyDisplay)
            {
                BuildTurbineAudio();
            }
        }

        // ----- VFX construction -----

        private void BuildThrusterVfx()
        {
            // Shared additive material for the chassis jet and hover flames.
            var mat = new Material(OppressorAssetPack.ParticleUnlitShader) { name = "matOppressor_ThrusterFlame" };
            // Every flame renderer either shares this material or copies it, so changes to its
            // blend setup reach the main plume, the hover plumes and both cone styles.
            mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 1f);
            // SrcAlpha/One blending is additive, so overlapping particles brighten; ZWrite off
            // keeps them from hiding each other, and queue 3120 sits in the transparent range
            // after opaque geometry.
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_ZWrite", 0);
            mat.renderQueue = 3120;
            // Builds a soft round sprite: alpha is the square of one minus the distance from the
            // centre in half-widths, so the centre is 1, a pixel halfway to the edge is 0.25, and
            // the corners are 0.
            var flameTex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x - 31.5f) / 31.5f, dy = (y - 31.5f) / 31.5f;
                    float radial = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    flameTex.SetPixel(x, y, new Color(1f, 1f, 1f, radial * radial));
                }
            }
            // SetPixel edits reach rendering only after Apply uploads them.
            flameTex.Apply();
            mat.mainTexture = flameTex;

            // ----- Forced-air jet at the aft exhaust -----
            if (JetExhaustAnchor)
            {
                var jp = new GameObject("MainThrusterFlame");
                jp.transform.SetParent(JetExhaustAnchor, false);
                jp.transform.localPosition = Vector3.zero;
                // The pivot faces backwards relative to the anchor, so its +Z axis, along which
                // the emitter, cones and particles point, runs opposite the anchor's forward.
                jp.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                _mainJetPivot = jp.transform;

                var plumeEmitter = new GameObject("MainFlameEmitter");
                plumeEmitter.transform.SetParent(jp.transform, false);
                plumeEmitter.transform.localPosition = new Vector3(0f, 0f, 0.14f);
                plumeEmitter.transform.localRotation = Quaternion.identity;

                _mainFlamePs = plumeEmitter.AddComponent<ParticleSystem>();
                var mm = _mainFlamePs.main;
                mm.loop = true;
                // Short lifetimes and high speeds give a tight streak; the emission rate starts at
                // zero, ApplyReactiveThrusterVfx sets it each frame, and Emit calls add bursts on
                // cues.
                mm.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
                mm.startSpeed = new ParticleSystem.MinMaxCurve(9f, 16f);
                mm.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
                mm.startColor = new ParticleSystem.MinMaxGradient(IdleOrangeCore, IdleOrangeOuter);
                // Local simulation keeps the plume attached to the nozzle as the bike moves,
                // instead of leaving particles behind in world space.
                mm.simulationSpace = ParticleSystemSimulationSpace.Local;
                mm.maxParticles = 160;
                var mmEm = _mainFlamePs.emission; mmEm.rateOverTime = 0f;
                var mmSh = _mainFlamePs.shape;
                mmSh.shapeType = ParticleSystemShapeType.Cone;
                mmSh.angle = 5f;
                mmSh.radius = 0.055f;
                var mmSize = _mainFlamePs.sizeOverLifetime;
                // Particles shrink linearly to 6% of their start size over their lifetime.
                mmSize.enabled = true; mmSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.06f));
                var mmCol = _mainFlamePs.colorOverLifetime;
                mmCol.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 0.55f), new GradientColorKey(new Color(0.8f, 0.8f, 0.8f), 1f) },
                    new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.55f, 0.55f), new GradientAlphaKey(0f, 1f) });
                mmCol.color = grad;
                var psr = plumeEmitter.GetComponent<ParticleSystemRenderer>();
                // Stretch mode lengthens each particle by its velocity, turning the round sprite
                // into a flame streak.
                psr.material = mat; psr.renderMode = ParticleSystemRenderMode.Stretch; psr.velocityScale = 0.038f; psr.lengthScale = 1.35f;

                // Afterburner bloom (additive) — forced-air aft nozzle only; orient cones forward along bike +forward (parent flipped 180° on Y).
                var abGo = new GameObject("AfterburnerMachCone");
                abGo.transform.SetParent(jp.transform, false);
                // Both cones start hidden and are shown only while the jet is active and not
                // stalled.
                abGo.transform.localPosition = new Vector3(0f, 0f, 0.03f);
                abGo.transform.localRotation = Quaternion.identity;
                var abMf = abGo.AddComponent<MeshFilter>();
                abMf.sharedMesh = BuildAfterburnerConeMesh(0.088f, 0.96f, 16);
                var abMr = abGo.AddComponent<MeshRenderer>();
                // The cone materials drop the sprite texture, so the cone mesh alone shapes the
                // glow.
                _afterburnerConeMat = new Material(mat) { name = "matOppressor_AfterburnerCone" };
                _afterburnerConeMat.mainTexture = null;
                _afterburnerConeMat.color = new Color(1f, 0.48f, 0.12f, 0.72f);
                abMr.sharedMaterial = _afterburnerConeMat;
                abMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                abMr.receiveShadows = false;
                _afterburnerCone = abGo.transform;
                _afterburnerCone.gameObject.SetActive(false);

                var abInnerGo = new GameObject("AfterburnerInnerCore");
                abInnerGo.transform.SetParent(jp.transform, false);
                abInnerGo.transform.localPosition = new Vector3(0f, 0f, 0.03f);
                abInnerGo.transform.localRotation = Quaternion.identity;
                var abInnerMf = abInnerGo.AddComponent<MeshFilter>();
                abInnerMf.sharedMesh = BuildAfterburnerConeMesh(0.048f, 0.62f, 14);
                var abInnerMr = abInnerGo.AddComponent<MeshRenderer>();
                _afterburnerInnerMat = new Material(mat) { name = "matOppressor_AfterburnerInner" };
                _afterburnerInnerMat.mainTexture = null;
                _afterburnerInnerMat.color = new Color(1f, 0.92f, 0.68f, 0.88f);
                abInnerMr.sharedMaterial = _afterburnerInnerMat;
                abInnerMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                abInnerMr.receiveShadows = false;
                _afterburnerInnerCone = abInnerGo.transform;
                _afterburnerInnerCone.gameObject.SetActive(false);

                var sw = new GameObject("JetSmokeRibbon");
                sw.transform.SetParent(JetExhaustAnchor, false);
                // The smoke ribbon hangs directly off the anchor, not the flipped pivot, and
                // widens from 0.22 to 0.72 over its 0.56 s lifetime.
                sw.transform.localPosition = new Vector3(0f, 0f, -0.08f);
                _jetSmokeRibbon = sw.AddComponent<TrailRenderer>();
                _jetSmokeRibbon.time = 0.56f;
                _jetSmokeRibbon.startWidth = 0.22f;
                _jetSmokeRibbon.endWidth = 0.72f;
                _jetSmokeRibbon.minVertexDistance = 0.12f;
                _jetSmokeRibbon.material = OppressorMk2.Content.OppressorVFX.GetJetSmokeRibbonMaterial();
                _jetSmokeRibbon.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _jetSmokeRibbon.emitting = false;
                // Seeds the ribbon with the idle tint; the gradient is rebuilt from the live jet
                // colour on every frame the jet is active.
                UpdateJetSmokeRibbonGradient(IdleOrangeOuter);

                _thrusterLight = jp.AddComponent<Light>();
                _thrusterLight.type = LightType.Point;
                _thrusterLight.color = IdleOrangeOuter;
                _thrusterLight.range = 6.8f;
                // The thruster light starts dark and is lit only by the reactive update.
                _thrusterLight.intensity = 0f;
            }

            // ----- Wing tip contrails -----
            var wingAnchor = ChassisBone ? ChassisBone : BikeVisualPivot;
            // The array is always allocated, even without an anchor, so later checks only need to
            // test individual entries.
            _wingTipTrails = new TrailRenderer[2];
            if (wingAnchor)
            {
                for (int i = 0; i < 2; i++)
                {
                    var wt = new GameObject("WingTipContrail_" + i);
                    wt.transform.SetParent(wingAnchor, false);
                    // Contrail emitters sit symmetrically at x = ±0.635 under the anchor; index 0
                    // takes the negative side.
                    wt.transform.localPosition = new Vector3((i == 0 ? -0.635f : 0.635f), -0.452f, 0.68f);
                    var tr = wt.AddComponent<TrailRenderer>();
                    tr.time = 0.36f;
                    tr.startWidth = 0.085f;
                    tr.endWidth = 0.01f;
                    tr.minVertexDistance = 0.1f;
                    tr.material = OppressorMk2.Content.OppressorVFX.GetAeroStreakMaterial();
                    tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    tr.emitting = false;
                    _wingTipTrails[i] = tr;
                }
            }

            // ----- Merged hover exhaust: exhaust_4/6 right (mirrored +X in rig), 3/5 left; composite CGO-style plume + muted smoke -----
            if (HoverExhaustBones != null)
            {
                // Every per-nacelle array uses HoverExhaustBones.Length, so index i refers to the
                // same nacelle in all of them.
                int n = HoverExhaustBones.Length;
                _hoverPlumePivots = new Transform[n];
                _hoverFlamePs = new ParticleSystem[n];
                _hoverCones = new Transform[n];
                _hoverConeMats = new Material[n];
                _hoverSmokeRibbons = new TrailRenderer[n];

                var smokeMat = OppressorMk2.Content.OppressorVFX.GetJetSmokeRibbonMaterial();
                // One cone mesh and one smoke gradient are shared by all nacelles; only the cone
                // materials are per nacelle, because their colours are set separately.
                var coneMesh = BuildAfterburnerConeMesh(0.032f, 0.44f, 14);
                var smokeGrad = new Gradient();
                smokeGrad.SetKeys(
                    new[] { new GradientColorKey(new Color(0.86f, 0.9f, 0.96f), 0f), new GradientColorKey(new Color(0.68f, 0.72f, 0.78f), 1f) },
                    new[] { new GradientAlphaKey(0.46f, 0f), new GradientAlphaKey(0.2f, 0.45f), new GradientAlphaKey(0f, 1f) });

                for (int i = 0; i < n; i++)
                {
                    var bone = HoverExhaustBones[i];
                    // A missing bone leaves every slot at index i null, and the per-frame loops
                    // skip those slots.
                    if (!bone) continue;

                    var plume = new GameObject("HoverNozzlePlume_" + i);
                    // The plume pivot's rotation is left at identity here;
                    // ApplyReactiveThrusterVfx overwrites its world rotation every frame to aim
                    // the exhaust.
                    plume.transform.SetParent(bone, false);
                    plume.transform.localPosition = Vector3.zero;
                    _hoverPlumePivots[i] = plume.transform;

                    var fx = new GameObject("HoverFlameEmitter_" + i);
                    fx.transform.SetParent(plume.transform, false);
                    fx.transform.localPosition = new Vector3(0f, 0f, 0.095f);
                    fx.transform.localRotation = Quaternion.identity;
                    var ps = fx.AddComponent<ParticleSystem>();
                    var mm = ps.main;
                    mm.loop = true;
                    mm.startLifetime = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
                    mm.startSpeed = new ParticleSystem.MinMaxCurve(3.6f, 5.8f);
                    mm.startSize = new ParticleSystem.MinMaxCurve(0.065f, 0.115f);
                    mm.startColor = new ParticleSystem.MinMaxGradient(IdleOrangeCore, IdleOrangeOuter);
                    mm.simulationSpace = ParticleSystemSimulationSpace.Local;
                    mm.maxParticles = 72;
                    // Unlike the main jet, hover flames emit from creation at 42 particles per
                    // second, capped at 72 live particles.
                    var hEm = ps.emission; hEm.rateOverTime = 42f;
                    var hSh = ps.shape;
                    hSh.shapeType = ParticleSystemShapeType.Cone;
                    hSh.angle = 6f;
                    hSh.radius = 0.016f;
                    var hSize = ps.sizeOverLifetime;
                    hSize.enabled = true; hSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.1f));
                    var hCol = ps.colorOverLifetime;
                    hCol.enabled = true;
                    var grad = new Gradient();
                    grad.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.9f, 0.9f, 0.9f), 0.65f) },
                        new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
                    hCol.color = grad;
                    var hpsr = fx.GetComponent<ParticleSystemRenderer>();
                    hpsr.material = mat; hpsr.renderMode = ParticleSystemRenderMode.Stretch; hpsr.velocityScale = 0.024f; hpsr.lengthScale = 1.12f;
                    _hoverFlamePs[i] = ps;

                    // Thin bright core cone per nacelle (matches main jet cores + idle orange / enhanced purple)
                    var hoverCoreGo = new GameObject("HoverCone_" + i);
                    hoverCoreGo.transform.SetParent(plume.transform, false);
                    hoverCoreGo.transform.localPosition = new Vector3(0f, 0f, 0.025f);
                    hoverCoreGo.transform.localRotation = Quaternion.identity;
                    var hoverConeMf = hoverCoreGo.AddComponent<MeshFilter>();
                    hoverConeMf.sharedMesh = coneMesh;
                    var hoverConeMr = hoverCoreGo.AddComponent<MeshRenderer>();
                    var hoverConeMat = new Material(mat) { name = "matOppressor_HoverCone_" + i };
                    hoverConeMat.mainTexture = null;
                    // Cones start in idle orange at alpha 0.72 and are recoloured every frame from
                    // the nozzle blend.
                    hoverConeMat.color = new Color(IdleOrangeOuter.r, IdleOrangeOuter.g, IdleOrangeOuter.b, 0.72f);
                    hoverConeMr.sharedMaterial = hoverConeMat;
                    hoverConeMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    hoverConeMr.receiveShadows = false;
                    _hoverCones[i] = hoverCoreGo.transform;
                    _hoverConeMats[i] = hoverConeMat;

                    // Smoke wisp per nacelle
                    var ribGo = new GameObject("HoverSmokeRibbon_" + i);
                    ribGo.transform.SetParent(plume.transform, false);
                    // Along the plume axis the cone sits at 0.025, the flame emitter at 0.095 and
                    // the ribbon furthest out at 0.16.
                    ribGo.transform.localPosition = new Vector3(0f, 0f, 0.16f);
                    var tr = ribGo.AddComponent<TrailRenderer>();
                    tr.time = 0.34f;
                    tr.startWidth = 0.1f;
                    tr.endWidth = 0.32f;
                    tr.minVertexDistance = 0.08f;
                    tr.material = smokeMat;
                    tr.colorGradient = smokeGrad;
                    tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    tr.emitting = false;
                    _hoverSmokeRibbons[i] = tr;
                }
            }

            // Idle / hover ground wash under chassis
            if (ChassisBone)
            {
                var lg = new GameObject("HoverUnderGlowLight");
                lg.transform.SetParent(ChassisBone, false);
                // Placed below and behind the chassis origin and lit at 1.6 from the start, unlike
                // the jet light, which starts dark.
                lg.transform.localPosition = new Vector3(0f, -0.26f, -0.18f);
                _hoverUnderLight = lg.AddComponent<Light>();
                _hoverUnderLight.type = LightType.Point;
                _hoverUnderLight.color = IdleOrangeOuter;
                _hoverUnderLight.range = 4.6f;
                _hoverUnderLight.intensity = 1.6f;
            }
        }

        /// <summary>
        /// Builds a new gradient on each call: the head is a light grey pulled 38% toward the
        /// nozzle tint, then neutral greys follow while alpha drops from 0.46 to 0.
        /// </summary>
        private void UpdateJetSmokeRibbonGradient(Color nozzleTint)
        {
            if (!_jetSmokeRibbon) return;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.Lerp(new Color(0.88f, 0.88f, 0.9f), nozzleTint, 0.38f), 0f),
                    new GradientColorKey(new Color(0.76f, 0.78f, 0.82f), 0.3f),
                    new GradientColorKey(new Color(0.6f, 0.62f, 0.66f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.46f, 0f),
                    new GradientAlphaKey(0.22f, 0.38f),
                    new GradientAlphaKey(0f, 1f)
                });
            _jetSmokeRibbon.colorGradient = grad;
        }

        /// <summary>
        /// Builds a tapered cone along +Z: a ring of baseRadius at z 0.05, a second ring of 0.42
        /// times that radius at 56% of the length, and a tip at z = length, with vertex alpha 0.82,
        /// 0.34 and 0. For segs 16 that is 34 vertices and 48 triangles.
        /// </summary>
        private static Mesh BuildAfterburnerConeMesh(float baseRadius, float length, int segs)
        {
            var m = new Mesh { name = "OppressorAfterburnerCone" };
            int ringVerts = segs * 2;
            int count = 1 + ringVerts + 1;
            var verts = new Vector3[count];
            var cols = new Color[count];
            verts[0] = new Vector3(0f, 0f, 0f);
            cols[0] = new Color(1f, 1f, 1f, 0.95f);
            for (int i = 0; i < segs; i++)
            {
                // Angles step evenly around the full circle, so vertex 1 + i and vertex 1 + segs +
                // i lie on the same spoke.
                float ang = (float)i / segs * Mathf.PI * 2f;
                verts[1 + i] = new Vector3(Mathf.Cos(ang) * baseRadius, Mathf.Sin(ang) * baseRadius, 0.05f);
                cols[1 + i] = new Color(1f, 1f, 1f, 0.82f);
                verts[1 + segs + i] = new Vector3(Mathf.Cos(ang) * baseRadius * 0.42f, Mathf.Sin(ang) * baseRadius * 0.42f, length * 0.56f);
                cols[1 + segs + i] = new Color(1f, 1f, 1f, 0.34f);
            }
            int tip = 1 + ringVerts;
            verts[tip] = new Vector3(0f, 0f, length);
            cols[tip] = new Color(1f, 1f, 1f, 0f);
            var tris = new int[segs * 9];
            int t = 0;
            for (int i = 0; i < segs; i++)
            {
                // The modulo closes the loop, so the last segment joins back to the first spoke.
                int next = (i + 1) % segs;
                int ct0 = 1 + i, ct1 = 1 + next;
                int ot0 = 1 + i + segs, ot1 = 1 + next + segs;
                // Each segment adds two triangles bridging the base ring to the middle ring, then
                // one triangle from the middle ring to the tip.
                tris[t++] = ct0; tris[t++] = ot0; tris[t++] = ct1;
                tris[t++] = ct1; tris[t++] = ot0; tris[t++] = ot1;
                tris[t++] = ot0; tris[t++] = tip; tris[t++] = ot1;
            }
            m.vertices = verts;
            m.colors = cols;
            m.triangles = tris;
            m.RecalculateNormals();
            return m;
        }

        /// <summary>
        /// Each loop is optional: if no clip is stored under its key, the matching source stays
        /// null. Sources start playing at volume 0 so later code only fades them and never starts
        /// or stops playback.
        /// </summary>
        private void BuildTurbineAudio()
        {
            if (OppressorAssetPack.AudioLoops.TryGetValue("loop_turbine_hover", out var hoverClip))
            {
                _hoverAudio = gameObject.AddComponent<AudioSource>();
                _hoverAudio.clip = hoverClip;
                _hoverAudio.loop = true;
                _hoverAudio.playOnAwake = false;
                // A spatial blend of 0.25 keeps the sound mostly 2D, with some falloff between the
                // min and max distances.
                _hoverAudio.spatialBlend = 0.25f;
                _hoverAudio.minDistance = 8f;
                _hoverAudio.maxDistance = 65f;
                _hoverAudio.volume = 0f;
                _hoverAudio.Play();
            }

            if (OppressorAssetPack.AudioLoops.TryGetValue("loop_turbine_jet", out var jetClip))
            {
                _jetAudio = gameObject.AddComponent<AudioSource>();
                _jetAudio.clip = jetClip;
                _jetAudio.loop = true;
                _jetAudio.playOnAwake = false;
                _jetAudio.spatialBlend = 0.25f;
                _jetAudio.minDistance = 10f;
                _jetAudio.maxDistance = 85f;
                _jetAudio.volume = 0f;
                _jetAudio.Play();
            }
        }

        /// <summary>
        /// The sources were added to this GameObject, so they are stopped here when the component
        /// goes away.
        /// </summary>
        private void OnDestroy()
        {
            if (_hoverAudio) _hoverAudio.Stop();
            if (_jetAudio) _jetAudio.Stop();
        }

        /// <summary>
        /// Sounds play on the rider body once it is resolved, otherwise on this object.
        /// </summary>
        private GameObject SoundTargetObj => _body ? _body.gameObject : gameObject;

        // ----- Per-frame ticking -----

        private void Update()
        {
            // Nothing runs, not even audio muting, until a pivot exists.
            if (!BikeVisualPivot) return;

            float dt = Time.deltaTime;
            // Skips paused or zero-length frames, where the exponential smoothing would change
            // nothing anyway. The turbine loops still take the pause mute there.
            if (dt <= 0.0001f)
            {
                UpdateTurbineAudio(0f, false, false, false, false, false, 0f);
                return;
            }

            // The lobby path never reaches the flight lookup or the audio update.
            if (IsLobbyDisplay)
            {
                UpdateLobbyShowcase(dt);
                return;
            }

            // Re-resolving while links are missing lets links that appear later be picked up;
            // without a flight controller the frame ends here.
            if (!_flight || !_body) ResolveOwnerLinks();
            if (!_flight) return;

            // Cooldowns only count down on frames that get past the early returns.
            if (_liftSfxCooldown > 0f) _liftSfxCooldown -= dt;
            if (_jetSurgeCooldown > 0f) _jetSurgeCooldown -= dt;
            if (_hoverGroundDustTimer > 0f) _hoverGroundDustTimer -= dt;

            // All flight state is sampled once here, so every later step in the frame sees the
            // same values.
            bool currentJet = _flight.IsJetMode;
            bool grounded = _flight.IsGroundedOrGraced;
            bool airbrake = _flight.IsAirbraking;
            bool stalled = _flight.IsFuelStalled;
            bool vectorSnap = _flight.IsVectorSnapping;
            bool climbing = _flight.IsClimbing;
            bool moving = _flight.IsMovingInput;
            float speed = _flight.CurrentSpeed;
            float fwdIn = _flight.ForwardInput;
            float strafeIn = _flight.StrafeInput;
            Vector3 dodgeLocal = _flight.VectorSnapLocalDir;

            // Mode cue bursts
            if (currentJet != _prevVisualJetMode)
            {
                // The first frame can also fire a cue: _prevVisualJetMode starts false, so a bike
                // already in jet mode plays the ignition burst once.
                if (currentJet)
                {
                    OppressorMk2.Content.OppressorVFX.SpawnJetIgnitionShockwave(JetExhaustAnchor, JetPurpleOuter);
                    if (_mainFlamePs) _mainFlamePs.Emit(36);
                    _jetIdleTimer = 0f;
                }
                else
                {
                    // Returning to hover plays the engage sound and adds 18 particles to every
                    // hover flame.
                    Util.PlaySound("Play_Oppressor_hover_engage", SoundTargetObj);
                    if (_hoverFlamePs != null) foreach (var ps in _hoverFlamePs) if (ps) ps.Emit(18);
                }
                _prevVisualJetMode = currentJet;
            }

            // Climb lift ignition
            if (!currentJet && climbing && !_wasClimbing && _liftSfxCooldown <= 0f)
            {
                // A new climb in hover mode triggers the lift sound and a 16-particle burst at
                // most once per 0.42 s.
                _liftSfxCooldown = 0.42f;
                Util.PlaySound("Play_Oppressor_lift_boost", SoundTargetObj);
                if (_hoverFlamePs != null) foreach (var ps in _hoverFlamePs) if (ps) ps.Emit(16);
            }
            // Updated on every frame in either mode, so the edge test above always compares
            // against the previous frame.
            _wasClimbing = climbing;

            // Jet surge resume
            if (currentJet && !stalled)
            {
                // Idle means no movement input, or airbraking; idle time accumulates until driving
                // resumes.
                if (!(moving && !airbrake))
                {
                    _jetIdleTimer += dt;
                }
                else
                {
                    // Example: after 0.5 s idle with the cooldown expired, resuming input plays
                    // the surge, emits 24 flame particles and starts a 0.65 s cooldown. Any resume
                    // resets the idle timer, whether or not the cue fired.
                    if (_jetIdleTimer >= 0.4f && _jetSurgeCooldown <= 0f)
                    {
                        _jetSurgeCooldown = 0.65f;
                        Util.PlaySound("Play_Oppressor_jet_surge", SoundTargetObj);
                        if (_mainFlamePs) _mainFlamePs.Emit(24);
                    }
                    _jetIdleTimer = 0f;
                }
            }
            else
            {
                // Leaving jet mode or stalling clears idle time, so a later resume does not count
                // it.
                _jetIdleTimer = 0f;
            }

            // Vector snap dodge – Afterlife-style directional smoke burst
            if (vectorSnap && !_wasVectorSnapping)
            {
                // The vent direction is frozen when the dodge starts, and the first burst runs at
                // intensity 1.15.
                _lastDodgeExhaustLocal = ComputeDodgeExhaustLocal(dodgeLocal);
                TriggerDirectionalHoverDodgeSmoke(_lastDodgeExhaustLocal, dodgeLocal, 1.15f);
                // Schedules a weaker 0.8 burst 0.1 s later in the same frozen vent direction, with
                // the current dodge vector choosing nacelles; it is skipped if the dodge has
                // already ended.
                _dodgeFollowupSmokeTimer = 0.1f;
            }
            if (_dodgeFollowupSmokeTimer > 0f)
            {
                _dodgeFollowupSmokeTimer -= dt;
                if (_dodgeFollowupSmokeTimer <= 0f && vectorSnap)
                {
                    TriggerDirectionalHoverDodgeSmoke(_lastDodgeExhaustLocal, dodgeLocal, 0.80f);
                }
            }
            _wasVectorSnapping = vectorSnap;

            // Ground dust puffs while climbing in hover mode
            if (!currentJet && climbing && _hoverGroundDustTimer <= 0f && ChassisBone)
            {
                // While climbing in hover, a ray up to 4.8 units straight down from the chassis,
                // against world geometry and ignoring triggers, places a puff 0.15 above the hit,
                // rising along the surface normal with random spread.
                Vector3 chassis = ChassisBone.position;
                Vector3 down = Vector3.down;
                float maxDist = 4.8f;
                if (Physics.Raycast(chassis, down, out var hit, maxDist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    // The 0.22 s cooldown is only set on a hit, so a miss retries on the next
                    // frame.
                    _hoverGroundDustTimer = 0.22f;
                    Vector3 origin = hit.point + hit.normal * 0.15f;
                    Vector3 liftDir = hit.normal + UnityEngine.Random.insideUnitSphere * 0.45f;
                    OppressorMk2.Content.OppressorVFX.SpawnSideJetSmokeBurst(origin, liftDir, 0.58f);
                }
            }

            // Sine hover idle
            float idleBob = Mathf.Sin(Time.time * (currentJet ? 5.2f : 3.1f)) * (grounded ? 0.025f : 0.015f);
            // Idle bob is a sine at 5.2 rad/s in jet mode or 3.1 in hover, with amplitude 0.025
            // grounded or 0.015 airborne, plus a 0.04 lift when grounded; it is added to the
            // cached base position, so it never drifts.
            float altGain = grounded ? 0.04f : 0f;
            BikeVisualPivot.localPosition = _pivotBaseLocalPos + new Vector3(0f, idleBob + altGain, 0f);

            // Terrain-following chassis alignment to ground slopes while grounded
            Vector3 targetNormal = grounded ? _flight.GroundSlopeNormal : Vector3.up;
            // Slerping the normal instead of snapping it hides jitter from slope changes; the
            // result is renormalised, and at 60 fps about 15% of the gap closes each frame.
            _smoothGroundNormal = Vector3.Slerp(_smoothGroundNormal, targetNormal, 1f - Mathf.Exp(-10f * dt)).normalized;

            float rollTargetDeg = _flight.VisualBankAngleDeg;
            float pitchTargetDeg = _flight.VisualPitchAngleDeg;

            // Grounded slope cap applies to idle pitch only — never zero out flight‑track/jet nose-up tilt.
            if (grounded && !currentJet)
            {
                // Example: a grounded hover bike whose visual pitch is 25° shows 10°, while jet
                // mode keeps the full angle.
                pitchTargetDeg = Mathf.Clamp(pitchTargetDeg, -10f, 10f);
            }

            // Roll and pitch use separate rates (11 and 9), so bank settles a little faster than
            // pitch.
            _smoothRollDeg = Mathf.Lerp(_smoothRollDeg, rollTargetDeg, 1f - Mathf.Exp(-11f * dt));
            _smoothPitchDeg = Mathf.Lerp(_smoothPitchDeg, pitchTargetDeg, 1f - Mathf.Exp(-9f * dt));

            Transform parentXf = BikeVisualPivot.parent;
            // The terrain tilt is found in world space, from the parent's up to the smoothed
            // normal, then conjugated by the parent rotation to express the same tilt in the
            // parent's frame, because the result is assigned to localRotation.
            Quaternion terrainRot = Quaternion.FromToRotation(parentXf ? parentXf.up : Vector3.up, _smoothGroundNormal);
            Quaternion terrainLocal = parentXf ? (Quaternion.Inverse(parentXf.rotation) * terrainRot * parentXf.rotation) : terrainRot;

            // Pitch and roll are multiplied after the terrain tilt, so they act about the already
            // tilted axes.
            BikeVisualPivot.localRotation =
                terrainLocal *
                Quaternion.Euler(_smoothPitchDeg, 0f, _smoothRollDeg);

            // Handlebars counter-steering
            float steerTargetDeg = Mathf.Clamp(-_smoothRollDeg * 0.72f, -24f, 24f);
            // Handlebars turn against the bank at 72% of roll, clamped to ±24°: a roll of 30°
            // gives -21.6° and a roll of 40° gives -24°.
            _smoothSteerDeg = Mathf.Lerp(_smoothSteerDeg, steerTargetDeg, 1f - Mathf.Exp(-14f * dt));

            if (HandlebarsBone)
            {
                HandlebarsBone.localRotation = _hbRestRot * Quaternion.Euler(0f, _smoothSteerDeg, 0f);
            }

            // Wing extension / airbrake cues
            float wingTargetExtend = currentJet ? 1f : (airbrake ? 0.85f : 0f);
            // Wings extend fully in jet mode, to 85% while airbraking in hover, and fold
            // otherwise; the airbrake flare is separate and reaches 34°.
            float flareTarget = airbrake ? 1f : 0f;

            _smoothWingExtend = Mathf.Lerp(_smoothWingExtend, wingTargetExtend, 1f - Mathf.Exp(-8.5f * dt));
            _smoothAirbrakeFlare = Mathf.Lerp(_smoothAirbrakeFlare, flareTarget, 1f - Mathf.Exp(-12f * dt));

            // restFold is 1 when fully folded, so wing offsets peak in plain hover and vanish in
            // jet mode; left and right wings move in opposite X directions, front wings by 0.24
            // and rear wings by 0.15.
            float restFold = 1f - _smoothWingExtend;
            float flareAngle = _smoothAirbrakeFlare * 34f;

            if (WingLF)
            {
                WingLF.localPosition = _wLFRestPos + new Vector3(0.24f * restFold, 0f, 0f);
                // Flare mirrors the roll component between left (negative) and right (positive)
                // wings, and rear wings flare 85% as far as front wings.
                WingLF.localRotation = _wLFRestRot * Quaternion.Euler(flareAngle, 0f, -flareAngle * 0.4f);
            }
            if (WingRF)
            {
                WingRF.localPosition = _wRFRestPos + new Vector3(-0.24f * restFold, 0f, 0f);
                WingRF.localRotation = _wRFRestRot * Quaternion.Euler(flareAngle, 0f, flareAngle * 0.4f);
            }
            if (WingLR)
            {
                WingLR.localPosition = _wLRRestPos + new Vector3(0.15f * restFold, 0f, 0f);
                WingLR.localRotation = _wLRRestRot * Quaternion.Euler(flareAngle * 0.85f, 0f, -flareAngle * 0.35f);
            }
            if (WingRR)
            {
                WingRR.localPosition = _wRRRestPos + new Vector3(-0.15f * restFold, 0f, 0f);
                WingRR.localRotation = _wRRRestRot * Quaternion.Euler(flareAngle * 0.85f, 0f, flareAngle * 0.35f);
            }

            // Nozzle gimbal sweep
            float nozTargetDeg = 0f;
            // Jet mode sweeps the nozzles to 54° and airbraking to -18°; otherwise forward input
            // sets 22° per unit, clamped to -20..24, so full reverse gives -20°.
            if (currentJet) nozTargetDeg = 54f;
            else if (airbrake) nozTargetDeg = -18f;
            else nozTargetDeg = Mathf.Clamp(fwdIn * 22f, -20f, 24f);

            _smoothNozzleSweep = Mathf.Lerp(_smoothNozzleSweep, nozTargetDeg, 1f - Mathf.Exp(-10f * dt));

            if (NozzlesF)
            {
                NozzlesF.localRotation = _nozFRestRot * Quaternion.Euler(_smoothNozzleSweep, 0f, 0f);
            }
            if (NozzlesR)
            {
                NozzlesR.localRotation = _nozRRestRot * Quaternion.Euler(_smoothNozzleSweep, 0f, 0f);
            }

            // The effects read the roll and pitch just smoothed, so they must run after the pivot
            // pose is set.
            ApplyReactiveThrusterVfx(dt, currentJet, stalled, IsLobbyDisplay, airbrake, climbing, moving, vectorSnap, speed, fwdIn, strafeIn, dodgeLocal);

            if (RiderRig)
            {
                // The rider leans with the smoothed bike roll and aims along the body's input aim
                // whenever an input bank exists.
                RiderRig.BankLeanDeg = _smoothRollDeg;
                if (_body && _body.inputBank) RiderRig.AimWorldDir = _body.inputBank.aimDirection;
            }

            // Audio runs last, after the reactive pass has updated the smoothed jet throttle that
            // it reads.
            UpdateTurbineAudio(dt, currentJet, airbrake, stalled, climbing, vectorSnap, speed);
        }

        /// <summary>
        /// Computes the local-space exhaust thrust direction for a given local dodge vector.
        /// Strafe dodges exhaust laterally; fwd/back dodges exhaust opposite the dodge with a downward bleed.
        /// </summary>
        private static Vector3 ComputeDodgeExhaustLocal(Vector3 dodgeLocalDir)
        {
            // A sideways component above 0.22 counts as a strafe. Example: a dodge of (1,0,0)
            // gives (-1.45,-0.32,0), about (-0.98,-0.22,0) once normalised.
            if (Mathf.Abs(dodgeLocalDir.x) > 0.22f)
            {
                // Lateral strafe dodge: exhaust vents to the side opposite the dodge direction
                return new Vector3(-Mathf.Sign(dodgeLocalDir.x) * 1.45f, -0.32f, -dodgeLocalDir.z * 0.45f).normalized;
            }
            else if (dodgeLocalDir.sqrMagnitude > 0.04f)
            {
                // Fwd/back/diagonal: exhaust vents opposite to dodge with downward bleed
                return new Vector3(-dodgeLocalDir.x * 0.8f, -0.45f, -dodgeLocalDir.z * 1.25f).normalized;
            }
            // Reached only when the dodge vector is shorter than 0.2, giving an aft-and-down vent
            // of about (0,-0.41,-0.91); a forward dodge (0,0,1) instead takes the branch above and
            // yields about (0,-0.34,-0.94).
            return new Vector3(0f, -0.45f, -1f).normalized;
        }

        /// <summary>
        /// Spawns one smoke burst per chosen nacelle, all aimed along a single world-space
        /// direction transformed from the bike pivot, and adds flame particles to every nacelle
        /// that has a flame, chosen or not.
        /// </summary>
        private void TriggerDirectionalHoverDodgeSmoke(Vector3 exhaustLocal, Vector3 dodgeLocalDir, float intensity)
        {
            if (_hoverPlumePivots == null || !BikeVisualPivot) return;

            Vector3 exhaustWorldDir = BikeVisualPivot.TransformDirection(exhaustLocal).normalized;
            // Uses the same 0.22 strafe threshold as ComputeDodgeExhaustLocal, so the side
            // selection agrees with the vent direction.
            bool isLateralDodge = Mathf.Abs(dodgeLocalDir.x) > 0.22f;
            bool isMovingRight = dodgeLocalDir.x > 0f;

            for (int i = 0; i < _hoverPlumePivots.Length; i++)
            {
                var plumePivot = _hoverPlumePivots[i];
                if (!plumePivot) continue;

                // If the side array is missing or shorter than the pivot array, the nacelle is
                // treated as left.
                bool isRightSide = _hoverIsRightSide != null && i < _hoverIsRightSide.Length && _hoverIsRightSide[i];

                bool includeBurst;
                if (isLateralDodge)
                {
                    // Fire from the nacelles on the side opposite the dodge direction
                    includeBurst = isMovingRight ? !isRightSide : isRightSide;
                }
                else
                {
                    // Forward, backward and very short dodges fire from every nacelle.
                    includeBurst = true;
                }

                if (includeBurst)
                {
                    // Strafe bursts are scaled by 1.15 and others by 0.8, so the initial 1.15
                    // intensity becomes about 1.32 versus 0.92.
                    OppressorMk2.Content.OppressorVFX.SpawnSideJetSmokeBurst(plumePivot.position, exhaustWorldDir, isLateralDodge ? intensity * 1.15f : intensity * 0.80f);
                }
                if (_hoverFlamePs != null && i < _hoverFlamePs.Length && _hoverFlamePs[i])
                {
                    // Nacelles firing a strafe burst get 24 particles; every other case gets 12.
                    _hoverFlamePs[i].Emit((isLateralDodge && includeBurst) ? 24 : 12);
                }
            }
        }

        /// <summary>
        /// Turns the sampled flight state into targets, smooths them into the hover climb, hover
        /// move and jet throttle weights, and sets every effect from those weights. Start and the
        /// lobby showcase also call it with fixed inputs; lobby mode keeps hover flames lit and the
        /// main jet dark.
        /// </summary>
        private void ApplyReactiveThrusterVfx(float dt, bool isJet, bool isStalled, bool isLobby, bool isAirbraking, bool isClimbing, bool isMovingInput, bool isDodging, float speed, float fwdInput, float strafeInput, Vector3 dodgeLocalDir)
        {
            // At 60 fps (dt about 0.016) this blend factor is about 0.175 per frame.
            float blend = 1f - Mathf.Exp(-12f * dt);

            // Vertical rotor thrust and directional drive magnitudes
            float climbTarget = (!isJet && isClimbing && !isStalled) ? 1f : 0f;
            // Stick magnitude is clamped to 1, so a diagonal (1,1) counts as 1, not 1.41.
            float driveMagnitude = Mathf.Clamp01(Mathf.Sqrt(fwdInput * fwdInput + strafeInput * strafeInput));
            // Hover drive is the larger of stick input and a speed term: coasting at speed 5.7
            // with no input gives (5.7 - 1.2) / 9 * 0.75 = 0.375, and speeds of 1.2 or less add
            // nothing.
            float driveTarget = (!isJet && !isStalled) ? Mathf.Max(driveMagnitude, Mathf.Clamp01((speed - 1.2f) / 9f) * 0.75f) : 0f;
            // The throttle targets 1 in unstalled jet mode while driving without airbraking, or
            // during a dodge.
            float jetTarget = (isJet && !isStalled && ((isMovingInput && !isAirbraking) || isDodging)) ? 1f : 0f;

            _smoothHoverClimb = Mathf.Lerp(_smoothHoverClimb, climbTarget, blend);
            _smoothHoverMove = Mathf.Lerp(_smoothHoverMove, driveTarget, blend);
            _smoothJetThrottle = Mathf.Lerp(_smoothJetThrottle, jetTarget, 1f - Mathf.Exp(-9f * dt));

            // -- Main chassis jet (long round plume + afterburner grade) --
            bool activeJet = isJet && !isLobby;
            // Hover nacelle flames run outside jet mode, in the lobby, and during dodges
            bool enableHoverFlames = (!isJet) || isLobby || isDodging;
            // Throttle 0 keeps the idle orange pair, 1 gives the full purple pair, and values in
            // between mix linearly.
            Color mainJetOuter = Color.Lerp(IdleOrangeOuter, JetPurpleOuter, _smoothJetThrottle);
            Color mainJetCore = Color.Lerp(IdleOrangeCore, JetPurpleCore, _smoothJetThrottle);

            // Lock thruster flame exhaust to fuselage alignment (subtle body-roll tilt only, no control-stick lag)
            if (_mainJetPivot && BikeVisualPivot)
            {
                // The exhaust follows a quarter of the smoothed bank within ±9°, and pitches 8°
                // while climbing minus a fifth of the bike pitch within ±10°, on top of the 180°
                // flip set in BuildThrusterVfx.
                float exhaustBank = Mathf.Clamp(_smoothRollDeg * 0.25f, -9f, 9f);
                float exhaustPitch = Mathf.Clamp((isClimbing ? 8f : 0f) - _smoothPitchDeg * 0.20f, -10f, 10f);
                _mainJetPivot.localRotation = Quaternion.Euler(exhaustPitch, 180f + exhaustBank, 0f);
            }

            if (_mainFlamePs)
            {
                var em = _mainFlamePs.emission;
                // The rate is 0 outside an active jet, 12 while stalled, and otherwise 52 to 150
                // by throttle (101 at throttle 0.5); speed and size ranges still follow throttle
                // when the rate is zero.
                em.rateOverTime = activeJet ? (isStalled ? 12f : Mathf.Lerp(52f, 150f, _smoothJetThrottle)) : 0f;
                var main = _mainFlamePs.main;
                main.startSpeed = new ParticleSystem.MinMaxCurve(Mathf.Lerp(7f, 14.5f, _smoothJetThrottle), Mathf.Lerp(11.5f, 23f, _smoothJetThrottle));
                main.startSize = new ParticleSystem.MinMaxCurve(Mathf.Lerp(0.13f, 0.21f, _smoothJetThrottle), Mathf.Lerp(0.22f, 0.34f, _smoothJetThrottle));
                main.startColor = new ParticleSystem.MinMaxGradient(mainJetCore, mainJetOuter);
            }

            bool acVisible = activeJet && !isStalled;
            // Flicker scales the outer cone length by 0.74 to 1.06 at 42 rad/s; the inner cone
            // uses a 55 rad/s cosine for 0.94 to 1.18, so the two pulse at different rates.
            float coneFlicker = 0.9f + 0.16f * Mathf.Sin(Time.time * 42f);
            if (_afterburnerCone)
            {
                // SetActive is called only when the state actually changes, not every frame.
                if (_afterburnerCone.gameObject.activeSelf != acVisible) _afterburnerCone.gameObject.SetActive(acVisible);
                if (acVisible)
                {
                    // At throttle 0 the outer cone is 0.76 wide and 0.66 long before flicker; at
                    // throttle 1 it is 1.06 wide and 1.72 long.
                    float w = Mathf.Lerp(0.76f, 1.06f, _smoothJetThrottle);
                    float len = Mathf.Lerp(0.66f, 1.72f, _smoothJetThrottle) * coneFlicker;
                    _afterburnerCone.localScale = new Vector3(w, w, len);
                    if (_afterburnerConeMat)
                        _afterburnerConeMat.color = new Color(mainJetOuter.r, mainJetOuter.g, mainJetOuter.b, Mathf.Lerp(0.62f, 0.8f, _smoothJetThrottle));
                }
            }
            if (_afterburnerInnerCone)
            {
                if (_afterburnerInnerCone.gameObject.activeSelf != acVisible) _afterburnerInnerCone.gameObject.SetActive(acVisible);
                if (acVisible)
                {
                    float w2 = Mathf.Lerp(0.74f, 1.04f, _smoothJetThrottle);
                    float len2 = Mathf.Lerp(0.6f, 1.5f, _smoothJetThrottle) * (1.06f - 0.12f * Mathf.Cos(Time.time * 55f));
                    _afterburnerInnerCone.localScale = new Vector3(w2, w2, len2);
                    if (_afterburnerInnerMat)
                        _afterburnerInnerMat.color = new Color(mainJetCore.r, mainJetCore.g, mainJetCore.b, 0.9f);
                }
            }

            if (_thrusterLight)
            {
                _thrusterLight.color = mainJetOuter;
                // Intensity is 0 when the jet is inactive or in the lobby, 0.5 while stalled, and
                // otherwise 2.2 to 5.4 by throttle.
                _thrusterLight.intensity = activeJet ? (isStalled ? 0.5f : Mathf.Lerp(2.2f, 5.4f, _smoothJetThrottle)) : 0f;
            }

            if (_jetSmokeRibbon)
            {
                // The ribbon also emits during hover dodges, but its colour is only refreshed
                // while the jet is active, so a hover dodge keeps the last gradient it had.
                _jetSmokeRibbon.emitting = (activeJet && !isStalled) || isDodging;
                if (activeJet) UpdateJetSmokeRibbonGradient(mainJetOuter);
            }

            if (_wingTipTrails != null)
            {
                // Contrails need an unstalled active jet above speed 11 or past half throttle, or
                // any dodge outside the lobby.
                bool wtOn = (activeJet && !isStalled && (speed > 11f || _smoothJetThrottle > 0.5f)) || (isDodging && !isLobby);
                foreach (var t in _wingTipTrails)
                {
                    if (t) t.emitting = wtOn;
                }
            }

            // -- Merged hover exhaust: directional thruster focus --
            Vector3 uprightTarget;
            // Dodges aim the nacelles along the dodge vent, the lobby points them straight down,
            // and normal flight leans them against the stick input.
            if (isDodging)
                uprightTarget = ComputeDodgeExhaustLocal(dodgeLocalDir);
            else if (isLobby)
                uprightTarget = Vector3.down;
            else
            {
                // Climbing deepens the downward component from 1 to 1.55 while shrinking the lean.
                // Example: full forward with no climb gives (0,-1,-0.72), about (0,-0.81,-0.58);
                // at full climb it becomes (0,-1.55,-0.42), about (0,-0.97,-0.26).
                float climbWeight = Mathf.Lerp(1f, 1.55f, _smoothHoverClimb);
                float vx = -strafeInput * Mathf.Lerp(0.82f, 0.48f, _smoothHoverClimb);
                float vz = -fwdInput * Mathf.Lerp(0.72f, 0.42f, _smoothHoverClimb);
                uprightTarget = new Vector3(vx, -climbWeight, vz).normalized;
            }

            // Slerp the nozzle gimbal toward the target; dodges snap faster
            _smoothHoverGimbalLocal = Vector3.Slerp(_smoothHoverGimbalLocal.sqrMagnitude > 0.01f ? _smoothHoverGimbalLocal : Vector3.down, uprightTarget, isDodging ? (1f - Mathf.Exp(-26f * dt)) : blend).normalized;

            // Hover movement tints the outer flame at most 55% of the way to blue; climbing then
            // blends toward a blue-violet mix, which a dodge forces fully.
            Color hoverMoveOuter = Color.Lerp(IdleOrangeOuter, HoverMoveBlue, _smoothHoverMove * 0.55f);
            Color climbMix = Color.Lerp(HoverMoveBlue, HoverClimbPurple, 0.55f);
            float climbBlend = isDodging ? 1f : _smoothHoverClimb;
            Color nozzleOuter = Color.Lerp(hoverMoveOuter, climbMix, climbBlend);
            // The core whitens with climb plus a quarter of movement, clamped to 1.
            Color nozzleCore = Color.Lerp(IdleOrangeCore, HoverClimbCore, Mathf.Clamp01(climbBlend + _smoothHoverMove * 0.25f));

            // Plume power: fixed burst while dodging, otherwise driven by hover movement and climb
            float powerMul = isDodging ? 1.55f : (Mathf.Lerp(0.72f, 1.12f, _smoothHoverMove) + _smoothHoverClimb * 0.72f);

            // Same 0.22 strafe threshold as the dodge helpers, so plume power and burst side
            // agree.
            bool lateralDodge = isDodging && Mathf.Abs(dodgeLocalDir.x) > 0.22f;
            bool movingRight = dodgeLocalDir.x > 0f;

            if (_hoverPlumePivots != null && BikeVisualPivot)
            {
                Vector3 worldExh = BikeVisualPivot.TransformDirection(_smoothHoverGimbalLocal).normalized;
                // LookRotation needs an up hint that is not parallel to the look direction, so the
                // pivot's up replaces forward when the exhaust lies within about 23° of the
                // forward or backward axis.
                Vector3 nozUp = Mathf.Abs(Vector3.Dot(worldExh, BikeVisualPivot.forward)) > 0.92f ? BikeVisualPivot.up : BikeVisualPivot.forward;
                // All nacelle pivots share this one world rotation, so every plume points the same
                // way regardless of how its bone is oriented.
                Quaternion plumeWr = Quaternion.LookRotation(worldExh, nozUp);

                for (int i = 0; i < _hoverPlumePivots.Length; i++)
                {
                    var p = _hoverPlumePivots[i];
                    if (p) p.rotation = plumeWr;

                    bool isRightSide = _hoverIsRightSide != null && i < _hoverIsRightSide.Length && _hoverIsRightSide[i];

                    // Differential side power: lateral dodges push the side opposite the dodge, strafing boosts the trailing side
                    float sideMul = 1f;
                    if (lateralDodge)
                    {
                        // On a strafe dodge, nacelles opposite the dodge get 1.35 and the dodge
                        // side gets 0.7; in hover, strafe input above 0.15 boosts the left pair
                        // and below -0.15 boosts the right pair to 1.15.
                        sideMul = (movingRight ? !isRightSide : isRightSide) ? 1.35f : 0.7f;
                    }
                    else if (!isLobby && !isJet)
                    {
                        if (strafeInput > 0.15f && !isRightSide) sideMul = 1.15f;
                        else if (strafeInput < -0.15f && isRightSide) sideMul = 1.15f;
                    }
                    float plumePower = powerMul * sideMul;

                    if (_hoverFlamePs != null && i < _hoverFlamePs.Length && _hoverFlamePs[i])
                    {
                        var ps = _hoverFlamePs[i];
                        var em = ps.emission;
                        // Example: idle hover with no side boost has plumePower 0.72, giving 36 +
                        // 69 * (0.12 / 1.1), about 43.5 per second; the far side of a strafe dodge
                        // reaches 1.55 * 1.35, about 2.09, and clamps to 105.
                        em.rateOverTime = enableHoverFlames ? (isStalled ? 8f : Mathf.Lerp(36f, 105f, Mathf.Clamp01((plumePower - 0.6f) / 1.1f))) : 0f;
                        var main = ps.main;
                        main.startSpeed = new ParticleSystem.MinMaxCurve(3.4f * plumePower, 5.8f * plumePower);
                        // Start speed scales with plume power without a cap, while start size is
                        // clamped to 0.8..1.3 times its base at the low end and 0.8..1.35 at the
                        // high end.
                        main.startSize = new ParticleSystem.MinMaxCurve(0.06f * Mathf.Clamp(plumePower, 0.8f, 1.3f), 0.11f * Mathf.Clamp(plumePower, 0.8f, 1.35f));
                        main.startColor = new ParticleSystem.MinMaxGradient(nozzleCore, nozzleOuter);
                    }

                    if (_hoverCones != null && i < _hoverCones.Length && _hoverCones[i])
                    {
                        // A stall hides the cones even while the flames keep a trickle of 8
                        // particles per second.
                        bool coneOn = enableHoverFlames && !isStalled;
                        if (_hoverCones[i].gameObject.activeSelf != coneOn) _hoverCones[i].gameObject.SetActive(coneOn);
                        if (coneOn)
                        {
                            float hFlicker = 0.88f + 0.16f * Mathf.Sin(Time.time * 46f + i * 1.4f);
                            // Width follows plume power within 0.72..1.06; length is 0.56 times
                            // power times flicker within 0.36..1.45, with each nacelle's flicker
                            // phase offset by 1.4 rad per index.
                            float hWidth = Mathf.Clamp(0.74f + (plumePower - 0.7f) * 0.28f, 0.72f, 1.06f);
                            float hLen = Mathf.Clamp(0.56f * plumePower * hFlicker, 0.36f, 1.45f);
                            _hoverCones[i].localScale = new Vector3(hWidth, hWidth, hLen);
                            if (_hoverConeMats != null && i < _hoverConeMats.Length && _hoverConeMats[i])
                                _hoverConeMats[i].color = new Color(nozzleOuter.r, nozzleOuter.g, nozzleOuter.b, Mathf.Lerp(0.64f, 0.84f, climbBlend));
                        }
                    }

                    if (_hoverSmokeRibbons != null && i < _hoverSmokeRibbons.Length && _hoverSmokeRibbons[i])
                    {
                        // Hover smoke emits outside the lobby and stalls when dodging, or in hover
                        // mode while climbing or above speed 3.5; dodges double the ribbon widths.
                        bool ribOn = !isLobby && !isStalled && (isDodging || (!isJet && (isClimbing || speed > 3.5f)));
                        _hoverSmokeRibbons[i].emitting = ribOn;
                        _hoverSmokeRibbons[i].startWidth = isDodging ? 0.22f : 0.11f;
                        _hoverSmokeRibbons[i].endWidth = isDodging ? 0.54f : 0.24f;
                    }
                }
            }

            if (_hoverUnderLight)
            {
                _hoverUnderLight.color = nozzleOuter;
                // Intensity is 0 when hover flames are off, 0.35 while stalled, and otherwise 1.6
                // to 4 by climb plus 30% of movement.
                _hoverUnderLight.intensity = enableHoverFlames ? (isStalled ? 0.35f : Mathf.Lerp(1.6f, 4f, Mathf.Clamp01(climbBlend + _smoothHoverMove * 0.3f))) : 0f;
            }

            // -- Rider bike part visual updates (Bike parts only) --
            if (!isLobby && RiderRig && RiderRig.BikePartRenderers != null && RiderRig.BikePartTags != null)
            {
                // Only the first part tagged emissive_thruster that has a renderer is updated,
                // because the loop breaks on that match.
                Color thrusterGlow = isJet ? mainJetOuter : nozzleOuter;
                for (int i = 0; i < RiderRig.BikePartTags.Length; i++)
                {
                    if (RiderRig.BikePartTags[i] == "emissive_thruster" && i < RiderRig.BikePartRenderers.Length && RiderRig.BikePartRenderers[i])
                    {
                        var mat = RiderRig.BikePartRenderers[i].sharedMaterial;
                        if (mat)
                        {
                            mat.SetColor("_EmColor", thrusterGlow);
                            // Emission power follows the throttle in jet mode, and the climb blend
                            // in hover, where dodges force it to 1.
                            mat.SetFloat("_EmPower", isJet ? Mathf.Lerp(2.4f, 4.8f, _smoothJetThrottle) : Mathf.Lerp(2.0f, 4.4f, climbBlend));
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The pose depends only on unscaled time, with no smoothed state: a 0.04 bob around a 0.05
        /// lift, a fixed -2.5° pitch, and a ±3.5° roll sway that the rider copies.
        /// </summary>
        private void UpdateLobbyShowcase(float dt)
        {
            float bob = Mathf.Sin(Time.unscaledTime * 2.2f) * 0.04f;
            float tiltRoll = Mathf.Sin(Time.unscaledTime * 1.1f) * 3.5f;
            BikeVisualPivot.localPosition = _pivotBaseLocalPos + new Vector3(0f, bob + 0.05f, 0f);
            BikeVisualPivot.localRotation = Quaternion.Euler(-2.5f, 0f, tiltRoll);

            // Runs the reactive pass as an idle, unstalled lobby bike, which keeps the hover
            // flames and cones lit with the exhaust pointing straight down.
            ApplyReactiveThrusterVfx(dt, false, false, true, false, false, false, false, 0f, 0f, 0f, Vector3.zero);

            if (RiderRig)
            {
                RiderRig.BankLeanDeg = tiltRoll;
                RiderRig.AimWorldDir = BikeVisualPivot.forward;
            }
        }

        /// <summary>
        /// Volume and pitch approach their targets exponentially; a paused game or a dead or
        /// missing owner snaps both loops silent instead.
        /// </summary>
        private void UpdateTurbineAudio(float dt, bool isJet, bool isAirbraking, bool isStalled, bool isClimbing, bool isDodging, float speed)
        {
            // A dead or missing body, or a time scale at or below 0.01, mutes at once and leaves
            // pitch unchanged.
            if (!(_body && _body.healthComponent && _body.healthComponent.alive) || Time.timeScale <= 0.01f)
            {
                if (_hoverAudio) _hoverAudio.volume = 0f;
                if (_jetAudio) _jetAudio.volume = 0f;
                return;
            }

            // The console settings are read at most every 0.5 s of unscaled time, not every frame.
            if (Time.unscaledTime - _volumeCacheTimer > 0.5f)
            {
                _volumeCacheTimer = Time.unscaledTime;
                _cachedMasterSfxVol = ReadRoR2SfxVolume();
            }

            // Speed is normalised so that 22 or more counts as full.
            float spd = Mathf.Clamp01(speed / 22f);
            // A stall makes both volumes flutter between 42% and 100% at 26 rad/s.
            float stallFlutter = isStalled ? 0.42f + 0.58f * Mathf.Abs(Mathf.Sin(Time.time * 26f)) : 1f;
            float brakeCut = isAirbraking ? -0.18f : 0f;
            // Rotor mode: clear vertical lift cue; drive: gentle throttle modulation
            float liftBoost = (!isJet && isClimbing) ? 1f : 0f;

            // The hover loop plays at 8% in jet mode, or 30% during jet dodges; in hover it plays
            // at 20% to 36% by speed and lift. Example: hovering at speed 22 without climbing
            // gives 0.2 + 0.16 * 0.55 = 0.288, times the cached volume.
            float hoverTargetVol = _cachedMasterSfxVol * (isJet ? (isDodging ? 0.30f : 0.08f) : Mathf.Lerp(0.2f, 0.36f, Mathf.Clamp01(spd * 0.55f + liftBoost * 0.65f))) * stallFlutter;
            // The jet loop plays at 22% to 44% by throttle and speed in jet mode, at 16% while
            // airbraking in hover, and is silent otherwise.
            float jetTargetVol = _cachedMasterSfxVol * (isJet ? Mathf.Lerp(0.22f, 0.44f, Mathf.Clamp01(_smoothJetThrottle * 0.72f + spd * 0.28f)) : (isAirbraking ? 0.16f : 0f)) * stallFlutter;

            if (_hoverAudio)
            {
                _hoverAudio.volume = Mathf.Lerp(_hoverAudio.volume, hoverTargetVol, 1f - Mathf.Exp(-9f * dt));
                // Pitch rises with speed, lift and dodges and drops 0.18 under airbrake, clamped
                // to 0.55..1.55; with dt 0 the blend factor is 0, so pitch holds.
                float targetHoverPitch = Mathf.Clamp(0.84f + spd * 0.24f + liftBoost * 0.28f + (isDodging ? 0.22f : 0f) + brakeCut, 0.55f, 1.55f);
                _hoverAudio.pitch = Mathf.Lerp(_hoverAudio.pitch, targetHoverPitch, 1f - Mathf.Exp(-8f * dt));
            }

            if (_jetAudio)
            {
                _jetAudio.volume = Mathf.Lerp(_jetAudio.volume, jetTargetVol, 1f - Mathf.Exp(-8f * dt));
                // Jet pitch rises with throttle and speed and takes the same airbrake drop,
                // clamped to 0.58..1.62.
                float targetJetPitch = Mathf.Clamp(0.82f + _smoothJetThrottle * 0.32f + spd * 0.26f + brakeCut, 0.58f, 1.62f);
                _jetAudio.pitch = Mathf.Lerp(_jetAudio.pitch, targetJetPitch, 1f - Mathf.Exp(-7.5f * dt));
            }
        }

        /// <summary>
        /// Returns the product of the master and SFX volume settings, read on a 0..100 scale and
        /// mapped to 0..1. Example: 75 and 80 give 0.75 * 0.8 = 0.6. A missing console or variable,
        /// an unparsable value, or any exception leaves that factor at 1.
        /// </summary>
        private static float ReadRoR2SfxVolume()
        {
            float master = 1f;
            float sfx = 1f;
            try
            {
                var console = RoR2.Console.instance;
                if (console != null)
                {
                    var cvarMaster = console.FindConVar("volume_master");
                    var cvarSfx = console.FindConVar("volume_sfx");

                    if (cvarMaster != null && float.TryParse(cvarMaster.GetString(), out float m))
                    {
                        master = Mathf.Clamp01(m / 100f);
                    }
                    if (cvarSfx != null && float.TryParse(cvarSfx.GetString(), out float s))
                    {
                        sfx = Mathf.Clamp01(s / 100f);
                    }
                }
            }
            catch
            {
            }
            return Mathf.Clamp01(master * sfx);
        }
    }
}

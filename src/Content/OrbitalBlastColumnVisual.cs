/*
 * Builds a short-lived orbital beam at a ground point. It is made of three nested additive
 * cylinders, three flat shock rings, two counter-phased helix lines, an optional scorch decal and
 * a point light. Init must run once; it creates every child under this transform and then moves
 * the root to groundPos. Update then runs over a fixed 1.65 s. It narrows the columns, widens and
 * flattens the rings, tightens and spins the helixes, and fades both the material alphas and the
 * light. At the end it destroys the object, and OnDestroy frees the three materials it created.
 */
using OppressorMk2.Assets;
using RoR2;
using ThreeEyedGames;
using UnityEngine;

namespace OppressorMk2.Content
{
    /// <summary>Heavy vertical beam for orbital blast markers.</summary>
    public sealed class OrbitalBlastColumnVisual : MonoBehaviour
    {
        /// <summary>
        /// Total lifetime in seconds; Update divides age by this value to get normalized time t.
        /// </summary>
        private const float Duration = 1.65f;
        private float _age;
        private float _baseRadius;
        private Transform _coreCyl;
        private Transform _midCyl;
        private Transform _outerCyl;
        private Transform[] _shockRings;
        private LineRenderer[] _helixes;
        private Material _coreMat;
        private Material _midMat;
        private Material _outerMat;
        private Light _blastLight;

        public void Init(Vector3 groundPos, float radius, Material scorchDecalMat)
        {
            _baseRadius = radius;
            var sh = OppressorAssetPack.ParticleUnlitShader;
            _coreMat = new Material(sh);
            _coreMat.color = new Color(1f, 0.99f, 1f, 1f);
            ConfigureAdditive(_coreMat);
            _midMat = new Material(sh);
            _midMat.color = new Color(0.28f, 0.9f, 1f, 0.92f);
            ConfigureAdditive(_midMat);
            _outerMat = new Material(sh);
            _outerMat.color = new Color(0.95f, 0.25f, 0.42f, 0.62f);
            ConfigureAdditive(_outerMat);

            // All three columns are 480 units tall and differ only in radius and material, giving
            // a bright core inside progressively wider sheaths.
            _coreCyl = CreateColumn("CoreBeam", _coreMat, radius * 0.45f, 480f);
            _midCyl = CreateColumn("MidPlasma", _midMat, radius * 0.88f, 480f);
            _outerCyl = CreateColumn("OuterSheath", _outerMat, radius * 1.25f, 480f);

            // The rings are flat cylinders stacked at heights 0.35, 0.6 and 0.85; only the middle
            // one uses the outer material.
            _shockRings = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The primitive's collider is removed so the visual never blocks physics or hits.
                Object.Destroy(ring.GetComponent<Collider>());
                ring.transform.SetParent(transform, false);
                ring.transform.localPosition = new Vector3(0f, 0.35f + i * 0.25f, 0f);
                ring.transform.localScale = new Vector3(radius * 2f, 0.35f, radius * 2f);
                var mr = ring.GetComponent<MeshRenderer>();
                mr.material = i == 1 ? _outerMat : _midMat;
                _shockRings[i] = ring.transform;
            }

            // The helixes share this material without copying it, so it is not destroyed in
            // OnDestroy; their tint comes from the line colors instead.
            var helixMat = OppressorVFX.GetAeroStreakMaterial();
            _helixes = new LineRenderer[2];
            for (int h = 0; h < 2; h++)
            {
                var go = new GameObject($"Helix_{h}");
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = 72;
                lr.material = helixMat;
                lr.startWidth = 1.6f;
                lr.endWidth = 1.1f;
                var tint = h == 0 ? new Color(0.35f, 0.95f, 1f, 0.95f) : new Color(1f, 0.42f, 0.32f, 0.92f);
                lr.startColor = tint;
                lr.endColor = tint;
                _helixes[h] = lr;
            }

            // The scorch is optional. The cube's own mesh renderer is hidden, so only the Decal
            // component draws.
            if (scorchDecalMat)
            {
                var scorch = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(scorch.GetComponent<Collider>());
                scorch.transform.SetParent(transform, false);
                scorch.transform.localPosition = new Vector3(0f, 0.2f, 0f);
                scorch.transform.localScale = new Vector3(radius * 2.2f, 3f, radius * 2.2f);
                var d = scorch.AddComponent<Decal>();
                d.Material = scorchDecalMat;
                d.Fade = 1f;
                var sr = scorch.GetComponent<MeshRenderer>();
                if (sr) sr.enabled = false;
            }

            _blastLight = gameObject.AddComponent<Light>();
            _blastLight.type = LightType.Point;
            _blastLight.color = new Color(0.55f, 0.92f, 1f);
            _blastLight.range = radius * 7f;
            _blastLight.intensity = 36f;

            // Children use local coordinates, so moving the root here carries the whole assembly
            // to the ground point.
            transform.position = groundPos;
            UpdateHelixes(0f, 1f);
        }

        private Transform CreateColumn(string name, Material mat, float rad, float height)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(transform, false);
            // Unity's cylinder primitive is 2 units tall, so a y-scale of height/2 gives the full
            // height. For 480, the column spans -40 to 440, starting 40 units below the ground
            // point.
            go.transform.localPosition = new Vector3(0f, height * 0.5f - 40f, 0f);
            go.transform.localScale = new Vector3(rad * 2f, height * 0.5f, rad * 2f);
            go.GetComponent<MeshRenderer>().material = mat;
            return go.transform;
        }

        private static void ConfigureAdditive(Material m)
        {
            // These settings give additive blending (source times alpha plus destination) with no
            // depth writes. The queue of 3250 draws the layers after ordinary transparent objects.
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_ZWrite", 0);
            m.renderQueue = 3250;
        }

        private void UpdateHelixes(float t, float fade)
        {
            if (_helixes == null) return;
            // The helixes spin by up to 14 radians over the lifetime while their radius shrinks
            // from 1.22 to 0.35 times the base radius.
            float angOffset = t * 14f;
            float rad = _baseRadius * Mathf.Lerp(1.22f, 0.35f, t);
            for (int h = 0; h < _helixes.Length; h++)
            {
                var lr = _helixes[h];
                if (!lr) continue;
                // A phase of π puts the second helix directly opposite the first.
                float phase = h * Mathf.PI;
                int n = lr.positionCount;
                for (int i = 0; i < n; i++)
                {
                    // u runs from 0 to 1 inclusive, so n must exceed 1 (it is 72). Each line
                    // climbs from -8 to 240 and makes 5 full turns (10π).
                    float u = i / (float)(n - 1);
                    float y = Mathf.Lerp(-8f, 240f, u);
                    float a = u * Mathf.PI * 10f - angOffset + phase;
                    lr.SetPosition(i, new Vector3(Mathf.Cos(a) * rad, y, Mathf.Sin(a) * rad));
                }
                lr.startWidth = 1.8f * fade;
                lr.endWidth = 1.0f * fade;
            }
        }

        /// <summary>The runtime materials are not freed with the layers that use them.</summary>
        private void OnDestroy()
        {
            if (_coreMat) Destroy(_coreMat);
            if (_midMat) Destroy(_midMat);
            if (_outerMat) Destroy(_outerMat);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = Mathf.Clamp01(_age / Duration);
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            // Fading by 1 - t² keeps the beam bright early: at t = 0.5, fade is 0.75, and it drops
            // to 0 only at the end.
            float fade = 1f - t * t;
            float squeeze = Mathf.Lerp(1.18f, 0.04f, t);
            // A y-scale of 240 keeps the 480-unit height from CreateColumn; only the width shrinks
            // as squeeze falls from 1.18 to 0.04.
            if (_coreCyl) _coreCyl.localScale = new Vector3(_baseRadius * 0.9f * squeeze, 240f, _baseRadius * 0.9f * squeeze);
            // The mid and outer sheaths keep a floor of width (0.35 and 0.45 plus part of
            // squeeze), so they stay visible after the core has nearly vanished.
            if (_midCyl) _midCyl.localScale = new Vector3(_baseRadius * 1.76f * (0.35f + 0.85f * squeeze), 240f, _baseRadius * 1.76f * (0.35f + 0.85f * squeeze));
            if (_outerCyl) _outerCyl.localScale = new Vector3(_baseRadius * 2.5f * (0.45f + 0.75f * squeeze), 240f, _baseRadius * 2.5f * (0.45f + 0.75f * squeeze));

            if (_shockRings != null)
            {
                for (int i = 0; i < _shockRings.Length; i++)
                {
                    if (!_shockRings[i]) continue;
                    // Each ring starts 0.08 later than the one before it. For ring 1 at t = 0.5,
                    // shockT = 0.42/0.85 ≈ 0.49, so er ≈ 0.7r + 4.0r × 0.49 ≈ 2.7r. Its thickness
                    // also shrinks toward zero as shockT rises.
                    float shockT = Mathf.Clamp01((t - i * 0.08f) / 0.85f);
                    float er = Mathf.Lerp(_baseRadius * 0.7f, _baseRadius * (3.8f + i * 0.9f), shockT);
                    _shockRings[i].localScale = new Vector3(er * 2f, 0.35f * (1f - shockT), er * 2f);
                }
            }

            UpdateHelixes(t, fade);
            // Only alpha changes here; the RGB values repeat the ones set in Init.
            if (_coreMat) _coreMat.color = new Color(1f, 0.99f, 1f, fade);
            if (_midMat) _midMat.color = new Color(0.28f, 0.9f, 1f, fade * 0.92f);
            if (_outerMat) _outerMat.color = new Color(0.95f, 0.25f, 0.42f, fade * 0.62f);
            if (_blastLight) _blastLight.intensity = 36f * fade;
        }
    }
}

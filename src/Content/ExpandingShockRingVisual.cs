/*
 * Draws a closed ring with a LineRenderer in the object's local XY plane. Over a set time the ring
 * grows from a start radius to an end radius while it thins and fades, and then its GameObject
 * destroys itself. Init must run once after the component is added. It copies the streak material,
 * adds the LineRenderer and draws the first frame. After that, Update advances the age and redraws
 * the ring until normalized time reaches 1.
 */
using RoR2;
using UnityEngine;

namespace OppressorMk2.Content
{
    /// <summary>Expanding plasma ring that fades out and destroys itself.</summary>
    public sealed class ExpandingShockRingVisual : MonoBehaviour
    {
        private float _startRadius;
        private float _endRadius;
        private float _duration;
        private float _age;
        private Color _color;
        private LineRenderer _lr;
        private Material _mat;

        public void Init(float startRadius, float endRadius, float duration, Color color)
        {
            _startRadius = startRadius;
            _endRadius = endRadius;
            // Duration is floored at 0.05 s so the division in Update stays finite and the ring
            // lasts at least briefly.
            _duration = Mathf.Max(0.05f, duration);
            _color = color;
            // The material is copied so tinting it leaves the shared streak material unchanged;
            // OnDestroy frees this copy.
            _mat = new Material(OppressorVFX.GetAeroStreakMaterial());
            _mat.color = color;
            _lr = gameObject.AddComponent<LineRenderer>();
            _lr.useWorldSpace = false;
            _lr.loop = true;
            _lr.positionCount = 40;
            _lr.material = _mat;
            _lr.startWidth = 0.28f;
            _lr.endWidth = 0.28f;
            UpdateRing(0f);
        }

        private void UpdateRing(float t)
        {
            // This ease-out makes most of the growth happen early: at t = 0.5, pow = 1 - 0.5^2.2 ≈
            // 0.78, so the radius has covered about 78% of its range.
            float pow = 1f - Mathf.Pow(1f - t, 2.2f);
            float r = Mathf.Lerp(_startRadius, _endRadius, pow);
            float alphaMul = (1f - t) * _color.a;
            var frame = new Color(_color.r, _color.g, _color.b, alphaMul);
            _lr.startColor = frame;
            _lr.endColor = frame;
            float w = Mathf.Lerp(0.32f, 0.04f, t);
            _lr.startWidth = w;
            _lr.endWidth = w;
            int n = _lr.positionCount;
            for (int i = 0; i < n; i++)
            {
                // The step uses i/n rather than i/(n-1) because loop is on, so the renderer closes
                // the ring itself; this avoids a duplicate point.
                float a = (i / (float)n) * Mathf.PI * 2f;
                _lr.SetPosition(i, new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f));
            }
        }

        /// <summary>The copied material is not freed with the ring that uses it.</summary>
        private void OnDestroy()
        {
            if (_mat) Destroy(_mat);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = Mathf.Clamp01(_age / _duration);
            // The object is destroyed on the final frame instead of drawing a fully transparent
            // ring.
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            UpdateRing(t);
        }
    }
}

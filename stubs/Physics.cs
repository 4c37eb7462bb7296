// Stand-in for the engine's physics (UnityEngine): colliders, rigid bodies, joints and scene queries,
// written from the plugin's calls; not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum CollisionDetectionMode
    {
        Discrete = 0,
        ContinuousDynamic = 2
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    /// <summary>
    /// A collider's shape in world space, taken once per query: a capsule (segment A-B, radius R; a sphere
    /// when A == B) or an oriented box (centre A, rotation Rot, half extents H).
    /// </summary>
    internal struct WorldShape
    {
        public bool IsBox;
        public Vector3 A, B, H;
        public float R;
        public Quaternion Rot;

        /// <summary>The point of the shape nearest p (p itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox)
            {
                Vector3 l = Quaternion.Inverse(Rot) * (p - A);
                if (Mathf.Abs(l.x) <= H.x && Mathf.Abs(l.y) <= H.y && Mathf.Abs(l.z) <= H.z) return p;
                l = new Vector3(Mathf.Clamp(l.x, -H.x, H.x), Mathf.Clamp(l.y, -H.y, H.y), Mathf.Clamp(l.z, -H.z, H.z));
                return A + Rot * l;
            }
            Vector3 s = Physics.ClosestOnSegment(A, B, p);
            Vector3 d = p - s;
            float m = d.magnitude;
            return m <= R ? p : s + d * (R / m);
        }

        /// <summary>Outward normal at a surface point.</summary>
        public Vector3 SurfaceNormal(Vector3 q)
        {
            if (IsBox)
            {
                Vector3 l = Quaternion.Inverse(Rot) * (q - A);
                float dx = Mathf.Abs(l.x) - H.x, dy = Mathf.Abs(l.y) - H.y, dz = Mathf.Abs(l.z) - H.z;
                if (dx >= dy && dx >= dz) return Rot * new Vector3(Mathf.Sign(l.x), 0f, 0f);
                if (dy >= dz) return Rot * new Vector3(0f, Mathf.Sign(l.y), 0f);
                return Rot * new Vector3(0f, 0f, Mathf.Sign(l.z));
            }
            Vector3 d = q - Physics.ClosestOnSegment(A, B, q);
            return d.sqrMagnitude > 1e-12f ? d.normalized : Vector3.up;
        }

        public float Distance(Vector3 p) => (p - ClosestPoint(p)).magnitude;

        /// <summary>Radius of a sphere about Centre enclosing the shape, for quick rejection.</summary>
        public Vector3 Centre => IsBox ? A : (A + B) * 0.5f;
        public float BoundingRadius => IsBox ? H.magnitude : (B - A).magnitude * 0.5f + R;

        /// <summary>Half the shape's thinnest size, so a resting body sits on its surface.</summary>
        public float InnerRadius => IsBox ? Mathf.Min(H.x, Mathf.Min(H.y, H.z)) : R;
    }

    /// <summary>Base of the convex shapes the queries test.</summary>
    public abstract class Collider : Component
    {
        private static readonly List<Collider> _all = new List<Collider>();

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        internal static List<Collider> All => _all;

        internal override void OnAttached()
        {
            base.OnAttached();
            _all.Add(this);
        }

        internal override void OnDetached()
        {
            _all.Remove(this);
            base.OnDetached();
        }

        internal abstract WorldShape Shape();

        protected static float MaxAbs(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        }
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;

        internal override WorldShape Shape()
        {
            Vector3 c = transform.TransformPoint(center);
            return new WorldShape { A = c, B = c, R = radius * MaxAbs(transform.lossyScale) };
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
        public Vector3 center;
        /// <summary>0, 1, 2 = local X, Y, Z axis.</summary>
        public int direction = 1;

        /// <summary>The radius scales with the larger cross-axis scale, the height with the axis scale.</summary>
        internal override WorldShape Shape()
        {
            Vector3 s = transform.lossyScale;
            float ax = Mathf.Abs(s.x), ay = Mathf.Abs(s.y), az = Mathf.Abs(s.z);
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float axisScale = direction == 0 ? ax : direction == 2 ? az : ay;
            float radScale = direction == 0 ? Mathf.Max(ay, az) : direction == 2 ? Mathf.Max(ax, ay) : Mathf.Max(ax, az);
            float r = radius * radScale;
            float half = Mathf.Max(0f, height * axisScale * 0.5f - r);
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.rotation * axis;
            return new WorldShape { A = c - w * half, B = c + w * half, R = r };
        }
    }

    /// <summary>An oriented box: the transform's rotation, its size scaled by lossyScale.</summary>
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override WorldShape Shape()
        {
            Vector3 s = transform.lossyScale;
            var h = new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), Mathf.Abs(size.z * s.z)) * 0.5f;
            return new WorldShape { IsBox = true, A = transform.TransformPoint(center), H = h, Rot = transform.rotation };
        }
    }

    /// <summary>
    /// Data holder; a free body (not kinematic, no joint) also falls under gravity with drag and
    /// stops on world colliders, so debris and wreckage move.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        private const int WorldLayer = 11;
        private const float Skin = 0.01f;
        private static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        public float mass = 1f;
        public float drag;
        public float angularDrag = 0.05f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        /// <summary>
        /// collisionDetectionMode and interpolation are only stored in this stub: Step always moves
        /// by whole fixed steps and never interpolates, while Unity uses both settings.
        /// </summary>
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;

        internal override void OnAttached()
        {
            base.OnAttached();
            RigidbodyStepper.Register(this);
        }

        internal override void OnDetached()
        {
            RigidbodyStepper.Unregister(this);
            base.OnDetached();
        }

        internal void Step(float dt)
        {
            // Bodies held by a joint ride on their parent body's transform.
            if (isKinematic || GetComponent<Joint>() != null) return;
            if (useGravity) velocity += Gravity * dt;
            velocity *= 1f / (1f + drag * dt);
            angularVelocity *= 1f / (1f + angularDrag * dt);

            Transform t = transform;
            Vector3 move = velocity * dt;
            float dist = move.magnitude;
            if (dist > 1e-6f)
            {
                Vector3 dir = move / dist;
                var own = GetComponent<Collider>();
                // Unity resolves contacts against every collider the layer matrix allows, other
                // bodies included. Here a body sweeps a sphere of its collider's thinnest
                // half-size against layer 11 only. On contact it drops the velocity part into the
                // surface and then keeps 70% of the rest, with no friction or bounce model.
                float r = own ? own.Shape().InnerRadius : 0f;
                // Contact only when heading into the surface, so a body that starts embedded can leave it.
                if (Physics.FirstHit(t.position, dir, r, dist, 1 << WorldLayer, QueryTriggerInteraction.Ignore, true, out RaycastHit hit)
                    && Vector3.Dot(dir, hit.normal) < 0f)
                {
                    t.position += dir * Mathf.Max(0f, hit.distance - Skin);
                    float vn = Vector3.Dot(velocity, hit.normal);
                    if (vn < 0f) velocity -= hit.normal * vn;
                    velocity *= 0.7f;
                    angularVelocity *= 0.7f;
                }
                else
                {
                    t.position += move;
                }
            }

            float w = angularVelocity.magnitude;
            if (w > 1e-4f)
                t.rotation = Quaternion.AngleAxis(w * dt * Mathf.Rad2Deg, angularVelocity / w) * t.rotation;
        }
    }

    /// <summary>Hidden scene object whose FixedUpdate steps every registered rigid body.</summary>
    internal sealed class RigidbodyStepper : MonoBehaviour
    {
        private static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        private static RigidbodyStepper _instance;

        internal static void Register(Rigidbody body)
        {
            _bodies.Add(body);
            if (!_instance)
                _instance = new GameObject("PhysicsStepper").AddComponent<RigidbodyStepper>();
        }

        internal static void Unregister(Rigidbody body)
        {
            _bodies.Remove(body);
        }

        private void FixedUpdate()
        {
            _bodies.RemoveAll(b => !b);
            foreach (var body in _bodies.ToArray())
            {
                if (body && body.gameObject.activeInHierarchy && body.gameObject.IsInScene)
                    body.Step(Time.fixedDeltaTime);
            }
        }
    }

    /// <summary>
    /// In this stub a joint only stores its settings, and Rigidbody.Step skips any body that has
    /// one, while a Unity joint keeps simulating the body and constrains it to its connectedBody.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 axis = Vector3.right;
        public bool enablePreprocessing = true;
        public bool enableCollision;
    }

    public sealed class CharacterJoint : Joint
    {
        public Vector3 swingAxis = Vector3.up;
        public SoftJointLimit lowTwistLimit;
        public SoftJointLimit highTwistLimit;
        public SoftJointLimit swing1Limit;
        public SoftJointLimit swing2Limit;
        public bool enableProjection;
        public float projectionDistance = 0.1f;
        public float projectionAngle = 180f;
    }

    /// <summary>
    /// Scene queries against enabled colliders of scene objects, by layer mask and trigger mode.
    /// Like the engine, casts skip colliders they start inside.
    /// </summary>
    public static class Physics
    {
        private const float Eps = 1e-4f;
        private const float MaxCast = 100000f;
        private static readonly HashSet<(int, int)> _ignoredPairs = new HashSet<(int, int)>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return FirstHit(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false, out hitInfo);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return FirstHit(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false, out _);
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (Cast(c, ray.origin, ray.direction, 0f, maxDistance, false, out RaycastHit hit))
                    hits.Add(hit);
            }
            return hits.ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return FirstHit(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction, false, out hitInfo);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var result = new List<Collider>();
            Vector3 axis = point1 - point0;
            float len = axis.magnitude;
            Vector3 dir = len > 1e-6f ? axis / len : Vector3.up;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
            {
                WorldShape shape = c.Shape();
                if (!NearSegment(shape, point0, dir, len, radius)) continue;
                float lo = 0f, hi = len;
                for (int i = 0; i < 60 && hi - lo > 1e-6f; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (shape.Distance(point0 + dir * m1) < shape.Distance(point0 + dir * m2)) hi = m2;
                    else lo = m1;
                }
                if (shape.Distance(point0 + dir * ((lo + hi) * 0.5f)) <= radius + Eps) result.Add(c);
            }
            return result.ToArray();
        }

        /// <summary>Kept as data: the stand-in's bodies do not collide with each other.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (!collider1 || !collider2) return;
            int a = collider1.GetInstanceID(), b = collider2.GetInstanceID();
            var key = a < b ? (a, b) : (b, a);
            if (ignore) _ignoredPairs.Add(key);
            else _ignoredPairs.Remove(key);
        }

        /// <summary>Nearest hit of a ray (radius 0) or swept sphere over all candidate colliders.</summary>
        internal static bool FirstHit(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction qti, bool reportInitial, out RaycastHit best)
        {
            best = default;
            bool found = false;
            foreach (var c in Candidates(layerMask, qti))
            {
                if (Cast(c, origin, direction, radius, maxDistance, reportInitial, out RaycastHit hit)
                    && (!found || hit.distance < best.distance))
                {
                    best = hit;
                    found = true;
                }
            }
            return found;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l2 = Vector3.Dot(ab, ab);
            if (l2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction qti)
        {
            var list = new List<Collider>();
            Collider.All.RemoveAll(c => !c);
            foreach (var c in Collider.All)
            {
                if (!c.enabled) continue;
                // Only Ignore skips triggers here, so UseGlobal acts like Collide. Unity resolves
                // UseGlobal from Physics.queriesHitTriggers, whose default is also to hit
                // triggers.
                if (c.isTrigger && qti == QueryTriggerInteraction.Ignore) continue;
                var go = c.gameObject;
                if (!go.activeInHierarchy || !go.IsInScene) continue;
                if ((layerMask & (1 << go.layer)) == 0) continue;
                list.Add(c);
            }
            return list;
        }

        private static bool NearSegment(WorldShape shape, Vector3 origin, Vector3 dir, float len, float radius)
        {
            Vector3 s = ClosestOnSegment(origin, origin + dir * len, shape.Centre);
            return (s - shape.Centre).magnitude <= shape.BoundingRadius + radius + 1e-3f;
        }

        /// <summary>
        /// Sweeps a sphere (radius 0 = ray) along dir. The distance to a convex shape is convex
        /// along the path, so its minimum is found by ternary search and the first contact by
        /// bisection before it.
        /// </summary>
        private static bool Cast(Collider c, Vector3 origin, Vector3 direction, float radius, float maxDistance,
            bool reportInitial, out RaycastHit hit)
        {
            hit = default;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Vector3 dir = direction.normalized;
            // Lengths above 100000, and infinity, are cut to 100000 in this stub, so nothing
            // farther is ever hit. Unity treats Mathf.Infinity as an unbounded cast. Negative
            // lengths become 0.
            float len = float.IsInfinity(maxDistance) || maxDistance > MaxCast ? MaxCast : Mathf.Max(0f, maxDistance);
            WorldShape shape = c.Shape();
            if (!NearSegment(shape, origin, dir, len, radius)) return false;

            float t;
            if (shape.Distance(origin) <= radius + Eps)
            {
                if (!reportInitial) return false;
                t = 0f;
            }
            else
            {
                float lo = 0f, hi = len;
                for (int i = 0; i < 80 && hi - lo > 1e-6f; i++)
                {
                    float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                    if (shape.Distance(origin + dir * m1) < shape.Distance(origin + dir * m2)) hi = m2;
                    else lo = m1;
                }
                float tMin = (lo + hi) * 0.5f;
                if (shape.Distance(origin + dir * tMin) > radius + Eps) return false;
                float a = 0f, b = tMin;
                for (int i = 0; i < 50; i++)
                {
                    float m = (a + b) * 0.5f;
                    if (shape.Distance(origin + dir * m) <= radius + Eps * 0.1f) b = m;
                    else a = m;
                }
                t = b;
            }

            Vector3 p = origin + dir * t;
            Vector3 q = shape.ClosestPoint(p);
            Vector3 n = p - q;
            n = n.sqrMagnitude > 1e-10f ? n.normalized : shape.SurfaceNormal(q);
            hit = new RaycastHit { collider = c, point = q, normal = n, distance = t };
            return true;
        }
    }
}

// Stand-in for the engine's object model, hierarchy and player loop (UnityEngine), written from the plugin's calls;
// not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
    }

    public enum Space
    {
        World = 0,
        Self = 1,
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
    }

    /// <summary>AddComponent adds the required component first when the object lacks it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type Required;

        public RequireComponent(Type requiredComponent)
        {
            Required = requiredComponent;
        }
    }

    public class Object
    {
        private static int _nextId;
        private static readonly List<(Object obj, float due)> _pending = new List<(Object, float)>();
        private int _id = ++_nextId;
        private string _name = "";
        internal bool IsDestroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>False for null and for destroyed objects.</summary>
        public static implicit operator bool(Object o) => !(o is null) && !o.IsDestroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroyed at the end of the frame in which the delay has run out.</summary>
        public static void Destroy(Object obj, float delay)
        {
            if (obj)
            {
                _pending.Add((obj, Time.time + Math.Max(0f, delay)));
            }
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        /// <summary>Host-facing: the GameObjects or components of type T on active scene objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.All)
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T t)
                {
                    found.Add(t);
                }
                found.AddRange(go.Components.OfType<T>());
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>GameObjects and components copy their hierarchy under parent (local pose kept);
        /// other objects are copied field by field.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            switch ((Object)original)
            {
                case GameObject go:
                    return (T)(Object)GameObject.Clone(go, parent, false);
                case Component c:
                    GameObject copy = GameObject.Clone(c.gameObject, parent, false);
                    return (T)(Object)copy.Components[c.gameObject.Components.IndexOf(c)];
                default:
                    // Other objects, such as ScriptableObjects, get a shallow MemberwiseClone
                    // here, so arrays, lists and other reference fields are shared with the
                    // original. Unity's Instantiate copies the serialized data, so the clone gets
                    // its own arrays.
                    var clone = (Object)original.MemberwiseClone();
                    clone._id = ++_nextId;
                    clone.IsDestroyed = false;
                    clone._name = original.name + "(Clone)";
                    return (T)clone;
            }
        }

        /// <summary>Runs the destroys that are due, including those requested while destroying.</summary>
        internal static void ProcessDestroys()
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                if (_pending[i].due <= Time.time + 1e-4f)
                {
                    Object obj = _pending[i].obj;
                    _pending.RemoveAt(i);
                    DestroyNow(obj);
                    i = -1;
                }
            }
        }

        private static void DestroyNow(Object obj)
        {
            // Destroying a Transform is silently ignored in this stub. Unity also refuses it, but
            // it logs an error telling the caller to destroy the GameObject instead.
            if (!obj || obj is Transform)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component c)
            {
                c.gameObject.DestroyComponent(c);
            }
            else
            {
                obj.IsDestroyed = true;
            }
        }
    }

    public sealed class GameObject : Object
    {
        private static readonly Dictionary<Type, FieldInfo[]> _fieldCache = new Dictionary<Type, FieldInfo[]>();
        private static readonly Type[] _engineBases =
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };
        /// <summary>Every GameObject made, pruned of destroyed ones each frame.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        private bool _isPrefab;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components) : this()
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? typeof(RectTransform) : typeof(Transform)).OnAttached();
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        private GameObject()
        {
            All.Add(this);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy =>
            !IsDestroyed && _activeSelf && (_transform.Parent is null ? !_isPrefab : _transform.Parent.gameObject.activeInHierarchy);

        /// <summary>Set on a prefab root: it and everything under it are out of the scene.</summary>
        internal bool IsPrefab
        {
            get => _isPrefab;
            set => ChangeActivity(() => _isPrefab = value);
        }

        internal bool IsInScene => !IsDestroyed && (_transform.Parent is null ? !_isPrefab : _transform.Parent.gameObject.IsInScene);

        public void SetActive(bool value) => ChangeActivity(() => _activeSelf = value);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!req.Required.IsAbstract && !Components.Any(c => req.Required.IsInstanceOfType(c)))
                {
                    AddComponent(req.Required);
                }
            }
            Component added = Attach(type);
            added.OnAttached();
            (added as MonoBehaviour)?.Refresh();
            return added;
        }

        /// <summary>Real null when absent.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(1);
            Collect(this, includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found, false);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Activity is not checked here, so inactive objects are searched as well. Unity's
            // GetComponentInParent without includeInactive skips components on inactive
            // GameObjects.
            for (Transform t = _transform; !(t is null); t = t.Parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null)
                {
                    return c;
                }
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            // The MeshRenderer is left without a material here, whereas Unity's CreatePrimitive
            // gives it the default material.
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>().radius = 0.5f;
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>().size = Vector3.one;
                    break;
                default:
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.radius = 0.5f;
                    capsule.height = 2f;
                    break;
            }
            return go;
        }

        /// <summary>Deep copy of the hierarchy: fresh components with their fields copied and references inside the
        /// copied hierarchy pointed at the copies; named "(Clone)"; wakes only when in the scene and active.</summary>
        internal static GameObject Clone(GameObject original, Transform parent, bool asPrefab)
        {
            var map = new Dictionary<object, object>();
            var pairs = new List<(Component src, Component dst)>();
            GameObject root = CopyTree(original, null, map, pairs);
            root.name = original.name + "(Clone)";
            foreach ((Component src, Component dst) in pairs)
            {
                foreach (FieldInfo f in FieldsOf(src.GetType()))
                {
                    // Every instance field is copied here, including private, readonly and
                    // non-serialized ones. Unity's Instantiate copies only serialized fields and
                    // leaves the rest as a newly constructed component has them.
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
                if (src is Behaviour b)
                {
                    ((Behaviour)dst).EnabledRaw = b.EnabledRaw;
                }
            }
            root._isPrefab = asPrefab;
            if (parent)
            {
                root._transform.Parent = parent;
                parent.Children.Add(root._transform);
            }
            foreach ((Component _, Component dst) in pairs)
            {
                dst.OnAttached();
            }
            if (root.activeInHierarchy)
            {
                Propagate(root);
            }
            return root;
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map,
            List<(Component, Component)> pairs)
        {
            var go = new GameObject { name = src.name, layer = src.layer, _activeSelf = src._activeSelf };
            map[src] = go;
            foreach (Component c in src.Components)
            {
                Component copy = go.Attach(c.GetType());
                map[c] = copy;
                pairs.Add((c, copy));
            }
            Transform t = go._transform, st = src._transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            if (!(parent is null))
            {
                t.Parent = parent;
                parent.Children.Add(t);
            }
            foreach (Transform child in st.Children)
            {
                CopyTree(child.gameObject, t, map, pairs);
            }
            return go;
        }

        /// <summary>Instance fields below the engine's own base classes (their bookkeeping is not copied).</summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            if (!_fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && Array.IndexOf(_engineBases, t) < 0; t = t.BaseType)
                {
                    list.AddRange(t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public |
                                              BindingFlags.NonPublic));
                }
                _fieldCache[type] = fields = list.ToArray();
            }
            return fields;
        }

        /// <summary>Copies arrays, lists and structs, pointing engine objects of the copied hierarchy at their copies.</summary>
        private static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                case string _:
                    return value;
                case Object obj:
                    return map.TryGetValue(obj, out object copy) ? copy : obj;
                case Array array when array.Rank == 1:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        newArray.SetValue(Remap(array.GetValue(i), map), i);
                    }
                    return newArray;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(value.GetType(), list.Count);
                    foreach (object item in list)
                    {
                        newList.Add(Remap(item, map));
                    }
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum)
                    {
                        f.SetValue(value, Remap(f.GetValue(value), map));
                    }
                }
            }
            return value;
        }

        private Component Attach(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Owner = this;
            Components.Add(c);
            if (c is Transform t)
            {
                _transform = t;
            }
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.All.Add(mb);
            }
            return c;
        }

        /// <summary>Applies a change and sends Awake/OnEnable/OnDisable below this object if its activity flipped.</summary>
        internal void ChangeActivity(Action change)
        {
            bool before = activeInHierarchy;
            change();
            if (activeInHierarchy != before)
            {
                Propagate(this);
            }
        }

        private static void Propagate(GameObject go)
        {
            foreach (Component c in go.Components.ToArray())
            {
                (c as MonoBehaviour)?.Refresh();
            }
            foreach (Transform child in go._transform.Children.ToArray())
            {
                Propagate(child.gameObject);
            }
        }

        private static bool Collect<T>(GameObject go, bool includeInactive, List<T> found, bool firstOnly)
        {
            // Only this object's own activeSelf is checked. A search that starts on an active
            // object under an inactive parent therefore still finds components, while Unity's
            // search without inactive objects requires the object to be active in the hierarchy.
            if (!includeInactive && !go._activeSelf)
            {
                return false;
            }
            foreach (Component c in go.Components)
            {
                if (c is T t)
                {
                    found.Add(t);
                    if (firstOnly)
                    {
                        return true;
                    }
                }
            }
            foreach (Transform child in go._transform.Children)
            {
                if (Collect(child.gameObject, includeInactive, found, firstOnly))
                {
                    return true;
                }
            }
            return false;
        }

        internal void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.Retire();
            }
            c.IsDestroyed = true;
            Components.Remove(c);
            c.OnDetached();
        }

        /// <summary>OnDisable for the whole tree, then OnDestroy, then everything is marked destroyed and detached.</summary>
        internal void DestroyTree()
        {
            var tree = new List<GameObject>();
            CollectTree(this, tree);
            foreach (GameObject go in tree)
            {
                foreach (MonoBehaviour mb in go.Components.OfType<MonoBehaviour>().ToArray())
                {
                    mb.Retire();
                }
            }
            foreach (GameObject go in tree)
            {
                go.IsDestroyed = true;
                foreach (Component c in go.Components.ToArray())
                {
                    c.IsDestroyed = true;
                    c.OnDetached();
                }
            }
            _transform.Parent?.Children.Remove(_transform);
        }

        private static void CollectTree(GameObject go, List<GameObject> tree)
        {
            tree.Add(go);
            foreach (Transform child in go._transform.Children)
            {
                CollectTree(child.gameObject, tree);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;

        /// <summary>The GameObject's name.</summary>
        public override string name
        {
            get => Owner?.name;
            set
            {
                if (!(Owner is null))
                {
                    Owner.name = value;
                }
            }
        }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T[] GetComponents<T>() => Owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();

        /// <summary>Right after attaching to its GameObject, before Awake.</summary>
        internal virtual void OnAttached()
        {
        }

        /// <summary>When it or its GameObject is destroyed.</summary>
        internal virtual void OnDetached()
        {
        }
    }

    public class Behaviour : Component
    {
        internal bool EnabledRaw = true;

        public bool enabled
        {
            get => EnabledRaw;
            set
            {
                if (EnabledRaw != value)
                {
                    EnabledRaw = value;
                    (this as MonoBehaviour)?.Refresh();
                }
            }
        }
    }

    internal enum EngineMessage
    {
        Awake,
        OnEnable,
        Start,
        FixedUpdate,
        Update,
        LateUpdate,
        OnDisable,
        OnDestroy,
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, MethodInfo[]> _messages = new Dictionary<Type, MethodInfo[]>();
        private bool _awoken, _live, _retired;
        internal bool Started;

        /// <summary>Enabled, active in the scene and awake: it gets ticks.</summary>
        internal bool Ticks => _live && !IsDestroyed;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            co.Advance();
            if (!co.Done)
            {
                Coroutine.Running.Add(co);
            }
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Done = true;
            }
        }

        /// <summary>Sends Awake on first activity, then OnEnable/OnDisable when the live state changes.</summary>
        internal void Refresh()
        {
            if (_retired || IsDestroyed)
            {
                return;
            }
            bool active = gameObject.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Send(EngineMessage.Awake);
            }
            bool live = enabled && !IsDestroyed && gameObject.activeInHierarchy;
            if (live != _live)
            {
                _live = live;
                Send(live ? EngineMessage.OnEnable : EngineMessage.OnDisable);
            }
        }

        /// <summary>OnDisable if live, then OnDestroy if it had woken.</summary>
        internal void Retire()
        {
            if (_retired)
            {
                return;
            }
            _retired = true;
            if (_live)
            {
                _live = false;
                Send(EngineMessage.OnDisable);
            }
            if (_awoken)
            {
                Send(EngineMessage.OnDestroy);
            }
        }

        internal void Send(EngineMessage message)
        {
            Type type = GetType();
            if (!_messages.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = Enum.GetNames(typeof(EngineMessage)).Select(n => FindMessage(type, n)).ToArray();
                _messages[type] = methods;
            }
            MethodInfo m = methods[(int)message];
            if (m == null)
            {
                return;
            }
            try
            {
                if (m.Invoke(this, null) is IEnumerator routine && message == EngineMessage.Start)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine($"[Error] {type.Name}.{message}: {ex.InnerException}");
            }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }
    }

    /// <summary>A running coroutine: a stack of iterators, the innermost stepped first.</summary>
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly Stack<IEnumerator> _frames = new Stack<IEnumerator>();
        private readonly MonoBehaviour _owner;
        private readonly int _startFrame = HostLoop.FrameCount;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _frames.Push(routine);
        }

        /// <summary>Runs until a yield that waits a frame; a yielded IEnumerator runs nested at once.</summary>
        internal void Advance()
        {
            while (!Done && _frames.Count > 0)
            {
                IEnumerator top = _frames.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        _frames.Pop();
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Error] coroutine of {_owner.GetType().Name}: {ex}");
                    break;
                }
                if (top.Current is IEnumerator nested)
                {
                    _frames.Push(nested);
                    continue;
                }
                // Any yielded value other than an IEnumerator resumes on the next frame here,
                // including wait instructions such as WaitForSeconds. Unity honours wait
                // instructions and waits for them to finish.
                return;
            }
            Done = true;
        }

        /// <summary>Steps each coroutine started before this frame; the owner's object must be active.</summary>
        internal static void StepAll()
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.Done || co._startFrame == HostLoop.FrameCount)
                {
                    continue;
                }
                // A coroutine stops only if its object is found inactive when coroutines are
                // stepped, so an object deactivated and reactivated between steps keeps its
                // coroutines running. Unity stops a GameObject's coroutines as soon as it is
                // deactivated, and reactivating it does not resume them.
                if (!co._owner || !co._owner.gameObject.activeInHierarchy)
                {
                    co.Done = true;
                    continue;
                }
                co.Advance();
            }
            Running.RemoveAll(co => co.Done);
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also sends Awake and OnEnable to
        /// the new object, and this stub never does.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => Parent is null ? localPosition : Parent.TransformPoint(localPosition);
            set => localPosition = Parent is null ? value : Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => Parent is null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent is null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }

        /// <summary>Product of the scales up the hierarchy (rotations ignored).</summary>
        public Vector3 lossyScale => Parent is null ? localScale : Vector3.Scale(Parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Transform parent => Parent;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>Child by a '/'-separated path of names; real null when absent.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.Find(c => c.name == part);
                if (t is null)
                {
                    return null;
                }
            }
            return t;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!parent)
            {
                parent = null;
            }
            else if (parent.IsChildOf(this))
            {
                return;
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            gameObject.ChangeActivity(() =>
            {
                Parent?.Children.Remove(this);
                Parent = parent;
                parent?.Children.Add(this);
                if (worldPositionStays)
                {
                    position = pos;
                    rotation = rot;
                    localScale = parent is null ? scale : Divide(scale, parent.lossyScale);
                }
            });
        }

        /// <summary>True for itself and for any descendant.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.Parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }
            return false;
        }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self)
            {
                localRotation = localRotation * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return Parent is null ? inParent : Parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = Parent is null ? p : Parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRotation) * (inParent - localPosition), localScale);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    }

    /// <summary>UI rectangle; offsets, anchored position and size stay consistent with the pivot.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Mul(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Mul(sizeDelta, pivot);
            }
        }

        private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public static class Time
    {
        public static float fixedDeltaTime => 0.02f;
        /// <summary>
        /// Every frame lasts exactly fixedDeltaTime and timeScale is fixed at 1, so Time.time is
        /// FrameCount × 0.02; for example, frame 50 gives 1 second. Unity measures real frame time
        /// and lets timeScale be changed.
        /// </summary>
        public static float deltaTime => fixedDeltaTime;
        public static float unscaledDeltaTime => fixedDeltaTime;
        public static float timeScale => 1f;
        public static float time => HostLoop.FrameCount * fixedDeltaTime;
        public static float unscaledTime => time;
    }

    /// <summary>The player loop, stepped by the host.</summary>
    public static class HostLoop
    {
        internal static int FrameCount;

        /// <summary>One frame of Time.fixedDeltaTime: Start for new behaviours, FixedUpdate, Update, coroutines,
        /// LateUpdate, then the destroys that are due.</summary>
        public static void Step()
        {
            FrameCount++;
            GameObject.All.RemoveAll(go => go.IsDestroyed);
            MonoBehaviour.All.RemoveAll(b => b.IsDestroyed);
            MonoBehaviour[] all = MonoBehaviour.All.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (b.Ticks && !b.Started)
                {
                    b.Started = true;
                    b.Send(EngineMessage.Start);
                }
            }
            // FixedUpdate runs exactly once per Step here. Unity runs it zero or more times per
            // frame to keep pace with fixed time steps.
            Tick(all, EngineMessage.FixedUpdate);
            Tick(all, EngineMessage.Update);
            Coroutine.StepAll();
            Tick(all, EngineMessage.LateUpdate);
            Object.ProcessDestroys();
        }

        private static void Tick(MonoBehaviour[] all, EngineMessage message)
        {
            foreach (MonoBehaviour b in all)
            {
                if (b.Ticks && b.Started)
                {
                    b.Send(message);
                }
            }
        }
    }
}

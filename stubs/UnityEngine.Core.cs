// Stand-in for the Unity engine core: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Transform), Instantiate/Destroy, lifecycle messages, coroutines, Time, Debug, Application and the player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal sealed partial class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    public partial class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private static readonly HashSet<object> liveSet = new HashSet<object>(RefEq.Instance);
        private string objectName = "";
        internal bool isDestroyed;
        public HideFlags hideFlags { get; set; }
        public Object() { Register(); }
        internal void Register()
        {
            if (liveSet.Add(this)) live.Add(this);
        }
        public string name
        {
            get => this is Component c && (object)c.go != null ? c.go.name : objectName;
            set { if (this is Component c && (object)c.go != null) c.go.name = value; else objectName = value; }
        }
        /// Called once when the object is really destroyed, after OnDisable/OnDestroy.
        internal virtual void OnEngineDestroy() { }
        /// Copy used by Instantiate for non-GameObject objects (assets): memberwise with arrays cloned.
        internal virtual Object CloneObject()
        {
            // Only array fields are copied, and only one level deep; a List or other reference
            // field stays shared with the original, while Unity's Instantiate copies an asset's
            // serialized data, so its lists come out independent.
            var copy = (Object)MemberwiseClone();
            for (Type t = GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(copy) is Array a) f.SetValue(copy, a.Clone());
            return copy;
        }
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.isDestroyed, bn = (object)b == null || b.isDestroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => (object)o != null && !o.isDestroyed;
        public override bool Equals(object other) => other == null ? isDestroyed : ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name + " (" + GetType().FullName + ")";
        /// There are no scene loads here: nothing to do.
        public static void DontDestroyOnLoad(Object target) { }
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// Destroyed at the end of the frame, or once Time.time has advanced by t seconds.
        public static void Destroy(Object obj, float t)
        {
            if ((object)obj != null && !obj.isDestroyed) EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj != null) obj.DestroyNow();
        }
        internal void DestroyNow()
        {
            if (isDestroyed) return;
            if (this is GameObject g) g.DestroyHierarchy();
            else if (this is Component c) c.DestroyComponent();
            else MarkDestroyed();
        }
        internal void MarkDestroyed()
        {
            if (isDestroyed) return;
            isDestroyed = true;
            liveSet.Remove(this);
            if (live.Count > 64 && liveSet.Count < live.Count / 2) live.RemoveAll(o => o.isDestroyed);
            try { OnEngineDestroy(); }
            catch (Exception e) { Debug.LogCaught(e); }
        }
        internal static Object[] LiveObjects() => live.Where(o => !o.isDestroyed).ToArray();
        /// Active objects in the scene (components on GameObjects active in the hierarchy); assets are included.
        public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().Where(o => !o.isDestroyed
            && (o is GameObject g ? g.activeInHierarchy : !(o is Component c) || c.go.activeInHierarchy)).ToArray();
        public static T Instantiate<T>(T original) where T : Object => (T)Instancer.Clone(original, null, null, default);
        /// Under parent with the original's local pose (inactive parent: no messages until activated).
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instancer.Clone(original, parent, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instancer.Clone(original, null, position, rotation);
    }

    public static partial class Resources
    {
        /// Every live object, active or not, including prefabs and assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
    }

    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public enum PrimitiveType { Sphere = 0 }

    public enum Space { Self = 1 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true, dying;
        /// <summary>
        /// Any int is accepted here; Unity only allows layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            AttachRaw(transform);
        }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !dying && !isDestroyed && ((object)transform.parentRef == null || transform.parentRef.go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (selfActive == value || isDestroyed) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy) Lifecycle.HierarchyChanged(this, !was);
        }
        internal void AttachRaw(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is Behaviour b) EngineLoop.Track(b);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// Attaches a new component: OnAttached, then OnActivated (Awake and OnEnable) when the object is active.
        public Component AddComponent(Type type)
        {
            // Unlike Unity, types named by a [RequireComponent] on the class are not added
            // alongside it.
            var c = (Component)Activator.CreateInstance(type, true);
            AttachRaw(c);
            c.OnAttached();
            if (activeInHierarchy) c.OnActivated();
            return c;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.isDestroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => components.Where(c => !c.isDestroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => Walk(includeInactive).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(Walk(includeInactive).OfType<T>());
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; (object)t != null; t = t.parentRef)
                if (t.go.activeInHierarchy && t.go.GetComponent(typeof(T)) is T found) return found;
            return default;
        }
        /// Components of this object and its descendants, depth first.
        private IEnumerable<Component> Walk(bool includeInactive)
        {
            if (isDestroyed || !includeInactive && !activeInHierarchy) yield break;
            foreach (Component c in components.ToArray()) if (!c.isDestroyed) yield return c;
            foreach (Transform child in transform.children.ToArray())
                foreach (Component c in child.go.Walk(includeInactive)) yield return c;
        }
        internal void DestroyHierarchy()
        {
            if (isDestroyed || dying) return;
            bool wasActive = activeInHierarchy;
            dying = true;
            if (wasActive) Lifecycle.Deactivate(this);
            Transform p = transform.parentRef;
            if ((object)p != null) p.children.Remove(transform);
            transform.parentRef = null;
            DestroyTree(this);
        }
        private static void DestroyTree(GameObject g)
        {
            g.dying = true;
            foreach (Transform child in g.transform.children.ToArray()) DestroyTree(child.go);
            Component[] all = g.components.ToArray();
            foreach (Component c in all) if (c is Behaviour b && b.isAwake) b.Send(b.messages.OnDestroy);
            foreach (Component c in all) if (!(c is Transform)) c.MarkDestroyed();
            g.transform.MarkDestroyed();
            g.MarkDestroyed();
        }
        /// A sphere: MeshFilter with the shared sphere mesh, MeshRenderer and a SphereCollider of radius 0.5.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity's sphere mesh is finer, has UVs, and its renderer comes with the default
            // material; here the mesh has 9 by 13 vertices and no UVs, and the MeshRenderer gets
            // no material.
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Primitives.MeshFor(type);
            g.AddComponent<MeshRenderer>();
            g.AddComponent<SphereCollider>().radius = 0.5f;
            return g;
        }
    }

    internal static partial class Primitives
    {
        private static Mesh sphere;
        /// The shared UV sphere of radius 0.5.
        internal static Mesh MeshFor(PrimitiveType type)
        {
            if (sphere) return sphere;
            const int lat = 8, lon = 12;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int i = 0; i <= lat; i++)
                for (int j = 0; j <= lon; j++)
                {
                    float th = Mathf.PI * i / lat, ph = 2f * Mathf.PI * j / lon;
                    verts.Add(new Vector3(0.5f * Mathf.Sin(th) * Mathf.Cos(ph), 0.5f * Mathf.Cos(th), 0.5f * Mathf.Sin(th) * Mathf.Sin(ph)));
                }
            for (int i = 0; i < lat; i++)
                for (int j = 0; j < lon; j++)
                {
                    int a = i * (lon + 1) + j, b = a + lon + 1;
                    tris.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            sphere = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() };
            sphere.name = type.ToString();
            sphere.RecalculateNormals();
            sphere.RecalculateBounds();
            return sphere;
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        /// Called by AddComponent right after attaching, before Awake/OnEnable (not for Instantiate copies).
        internal virtual void OnAttached() { }
        /// Called each time the component becomes active in the hierarchy (behaviours wake here).
        internal virtual void OnActivated() { }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal void DestroyComponent()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            if (this is Behaviour b)
            {
                b.Sleep();
                if (b.isAwake) b.Send(b.messages.OnDestroy);
            }
            go.components.Remove(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        internal bool enabledSelf = true, isAwake, isRunning, hasStarted;
        internal int loopSeq;
        internal readonly Messages messages;
        public Behaviour() { messages = Messages.For(GetType()); }
        /// Setting it on an active, awake behaviour sends OnEnable/OnDisable.
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (isDestroyed || !isAwake || (object)go == null || !go.activeInHierarchy) return;
                if (value && !isRunning)
                {
                    isRunning = true;
                    Send(messages.OnEnable);
                }
                else if (!value && isRunning)
                {
                    isRunning = false;
                    Send(messages.OnDisable);
                }
            }
        }
        public bool isActiveAndEnabled => isRunning && !isDestroyed;
        /// Becoming active in the hierarchy: Awake the first time, then OnEnable when enabled.
        internal override void OnActivated()
        {
            if (!isAwake)
            {
                isAwake = true;
                Send(messages.Awake);
                if (isDestroyed || !go.activeInHierarchy) return;
            }
            if (enabledSelf && !isRunning)
            {
                isRunning = true;
                Send(messages.OnEnable);
            }
        }
        /// Leaving the active hierarchy (or being destroyed): OnDisable if OnEnable ran; coroutines stop.
        internal void Sleep()
        {
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (!isRunning) return;
            isRunning = false;
            Send(messages.OnDisable);
        }
        /// Calls a message; exceptions are logged like Unity does and do not escape.
        internal void Send(MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e && this is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogCaught(e.InnerException ?? e); }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        /// Runs the routine to its first yield now; `yield return null` resumes next frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (isDestroyed || !go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            routines.Add(co);
            EngineLoop.coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in routines) co.done = true;
            routines.Clear();
        }
    }

    public sealed partial class Coroutine
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal bool done;
        internal int lastFrame;
        private object wait;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
        internal bool Waiting => wait is Coroutine c && !c.done;
        /// Resumes until the next yield; nested IEnumerators run inside, a yielded Coroutine is waited for.
        internal void Step()
        {
            lastFrame = Time.frameCount;
            wait = null;
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogCaught(e);
                    moved = false;
                    stack.Clear();
                }
                if (!moved)
                {
                    if (stack.Count > 0) stack.Pop();
                    if (stack.Count == 0) Finish();
                    continue;
                }
                if (top.Current is IEnumerator nested) stack.Push(nested);
                else
                {
                    // Any yielded value other than an IEnumerator or a running Coroutine, such as
                    // a WaitForSeconds or WaitForEndOfFrame instruction, only makes the routine
                    // resume on the next frame after Update; Unity waits for the time or the point
                    // in the frame it names.
                    wait = top.Current;
                    return;
                }
            }
        }
        private void Finish()
        {
            done = true;
            owner.routines.Remove(this);
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// The instance gets no Awake or OnEnable here, while Unity calls both on a
        /// ScriptableObject it creates.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public partial class Transform : Component
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentRef;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// A descendant by '/'-separated path of child names, or null.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
        public Vector3 position
        {
            get => (object)parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = (object)parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => (object)parentRef == null ? localRotation : parentRef.rotation * localRotation;
            set => localRotation = (object)parentRef == null ? value : Quaternion.Inverse(parentRef.rotation) * value;
        }
        /// Product of the scales up the chain (exact for unrotated chains, like Unity's approximation).
        public Vector3 lossyScale => (object)parentRef == null ? localScale : Vector3.Scale(parentRef.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return (object)parentRef == null ? v : parentRef.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = (object)parentRef == null ? p : parentRef.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(localRotation) * (q - localPosition), localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; (object)t != null; t = t.parentRef)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            // relativeTo is ignored and the turn is always applied in local axes, which matches
            // Unity only for Space.Self.
            localRotation = localRotation * Quaternion.Euler(eulers.x, eulers.y, eulers.z);
        }
        /// Reparents; keeps the world pose when asked, and sends the activation messages the move causes.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p != null && p.IsChildOf(this))
            {
                Debug.LogError("Cannot parent '" + name + "' under itself or its own child.");
                return;
            }
            if (ReferenceEquals(p, parentRef)) return;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            if ((object)parentRef != null) parentRef.children.Remove(this);
            parentRef = p;
            if ((object)p != null) p.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScale = (object)p == null ? ws : Divide(ws, p.lossyScale);
            }
            if (was != go.activeInHierarchy) Lifecycle.HierarchyChanged(go, !was);
        }
        private static Vector3 Divide(Vector3 a, Vector3 s) => new Vector3(s.x == 0f ? 0f : a.x / s.x, s.y == 0f ? 0f : a.y / s.y, s.z == 0f ? 0f : a.z / s.z);
    }

    /// Messages of a behaviour type, found by reflection at any access level up the class chain.
    internal sealed partial class Messages
    {
        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();
        internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
        internal int order;
        internal static Messages For(Type type)
        {
            if (cache.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"), Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            cache[type] = m;
            return m;
        }
        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }
    }

    internal static partial class Lifecycle
    {
        internal static void HierarchyChanged(GameObject g, bool nowActive)
        {
            if (nowActive) Activate(g);
            else Deactivate(g);
        }
        /// OnActivated (Awake/OnEnable on behaviours) on each component of a subtree that just became active, depth first.
        internal static void Activate(GameObject g)
        {
            foreach (Component c in g.components.ToArray())
                if (!c.isDestroyed && g.activeInHierarchy) c.OnActivated();
            foreach (Transform child in g.transform.children.ToArray())
                if (child.go.activeInHierarchy) Activate(child.go);
        }
        /// OnDisable on each behaviour of a subtree that was active (children that were activeSelf).
        internal static void Deactivate(GameObject g)
        {
            foreach (Component c in g.components.ToArray())
                if (c is Behaviour b && !b.isDestroyed) b.Sleep();
            foreach (Transform child in g.transform.children.ToArray())
                if (child.go.selfActive && !child.go.isDestroyed) Deactivate(child.go);
        }
    }

    /// Instantiate: deep copy of a hierarchy with references inside it remapped to the copy.
    internal static partial class Instancer
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Assembly engine = typeof(Object).Assembly;
        private static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<Type, bool> walkCache = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion rotation)
        {
            if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.go;
            if ((object)source == null)
            {
                Object copy = original.CloneObject();
                copy.isDestroyed = false;
                copy.Register();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(RefEq.Instance);
            var pairs = new List<Component>();
            GameObject root = CopyTree(source, map, pairs);
            root.name = source.name + "(Clone)";
            Transform t = root.transform;
            if ((object)parent != null)
            {
                t.parentRef = parent;
                parent.children.Add(t);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation;
            }
            foreach (Component c in pairs) CopyFields(c, (Component)map[c], map);
            if (root.activeInHierarchy) Lifecycle.Activate(root);
            return (Object)map[original];
        }

        /// Structure, transforms and fresh component instances; no messages are sent.
        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<Component> pairs)
        {
            var g = new GameObject(src.name) { selfActive = src.selfActive, layer = src.layer };
            Transform st = src.transform, t = g.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[src] = g;
            map[st] = t;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.isDestroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                g.AttachRaw(copy);
                map[c] = copy;
                pairs.Add(c);
            }
            foreach (Transform child in st.children)
            {
                if (child.go.isDestroyed) continue;
                Transform ct = CopyTree(child.go, map, pairs).transform;
                ct.parentRef = t;
                t.children.Add(ct);
            }
            return g;
        }

        /// Project types keep public and [SerializeField] fields; engine/game types keep all fields.
        private static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool project = t.Assembly != engine;
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (project && (f.IsInitOnly || f.IsNotSerialized || !f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
            if (src is Behaviour b) ((Behaviour)dst).enabledSelf = b.enabledSelf;
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is MemberInfo) return v;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : v;
            if (t.IsValueType)
            {
                if (!NeedsWalk(t)) return v;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(v, CopyValue(f.GetValue(v), map)); // v is a fresh box
                return v;
            }
            if (map.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                Type et = t.GetElementType();
                if (a.Rank != 1 || et.IsValueType && !NeedsWalk(et)) return map[v] = a.Clone();
                Array c = Array.CreateInstance(et, a.Length);
                map[v] = c;
                for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                map[v] = l;
                foreach (object e in (IList)v) l.Add(CopyValue(e, map));
                return l;
            }
            if (v is Events.UnityEvent) return map[v] = Activator.CreateInstance(t); // runtime listeners are not copied
            if (!t.IsSerializable && t.Assembly != engine) return v; // not copied by value: shared as Unity would not serialize it
            object copy = memberwiseClone.Invoke(v, null);
            map[v] = copy;
            for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                foreach (FieldInfo f in bt.GetFields(Declared)) f.SetValue(copy, CopyValue(f.GetValue(copy), map));
            return copy;
        }

        /// A struct needs a field walk when it (transitively) holds references.
        private static bool NeedsWalk(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (walkCache.TryGetValue(t, out bool r)) return r;
            walkCache[t] = false;
            r = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsValueType || NeedsWalk(f.FieldType));
            return walkCache[t] = r;
        }
    }

    public static partial class Time
    {
        internal static double now, fixedNow;
        internal static float delta = 0.02f;
        internal static bool inFixedStep;
        public static float time => (float)(inFixedStep ? fixedNow : now);
        public static float fixedTime => (float)fixedNow;
        /// During FixedUpdate this is fixedDeltaTime, as in Unity.
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// The player loop the host steps.
    public static partial class EngineLoop
    {
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<(Object obj, double due)> destroyQueue = new List<(Object, double)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static int seq;
        private static bool unsorted;

        internal static void Track(Behaviour b)
        {
            b.loopSeq = ++seq;
            behaviours.Add(b);
            unsorted = true;
        }
        internal static void QueueDestroy(Object obj, float t) => destroyQueue.Add((obj, t > 0f ? Time.now + t : double.MinValue));

        private static Behaviour[] Snapshot()
        {
            behaviours.RemoveAll(b => b.isDestroyed);
            if (unsorted)
            {
                behaviours.Sort((a, b) => a.messages.order != b.messages.order ? a.messages.order.CompareTo(b.messages.order) : a.loopSeq.CompareTo(b.loopSeq));
                unsorted = false;
            }
            return behaviours.ToArray();
        }
        private static void RunStarts()
        {
            foreach (Behaviour b in Snapshot())
                if (!b.hasStarted && b.isRunning && !b.isDestroyed)
                {
                    b.hasStarted = true;
                    b.Send(b.messages.Start);
                }
        }
        private static void Pass(Func<Messages, MethodInfo> message)
        {
            foreach (Behaviour b in Snapshot())
            {
                MethodInfo m = message(b.messages);
                if (m != null && b.isRunning && b.hasStarted && !b.isDestroyed) b.Send(m);
            }
        }

        /// One frame: fixed steps for the elapsed time, Start, Update, coroutines, LateUpdate, then due destroys.
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.delta = deltaTime * Time.timeScale;
            Time.now += Time.delta;
            // No cap applies to the steps one frame can owe: Unity bounds a frame's catch-up by
            // Time.maximumDeltaTime, a third of a second by default, while a long Frame here runs
            // every fixed step due, for example 50 FixedUpdate passes for Frame(1f) at the default
            // 0.02 step.
            while (Time.fixedNow + Time.fixedDeltaTime <= Time.now + 1e-6)
            {
                Time.fixedNow += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    RunStarts();
                    Pass(m => m.FixedUpdate);
                }
                finally { Time.inFixedStep = false; }
            }
            RunStarts();
            Pass(m => m.Update);
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done || co.owner.isDestroyed || !co.owner.go.activeInHierarchy) co.done = true;
                else if (co.lastFrame != Time.frameCount && !co.Waiting) co.Step();
            }
            coroutines.RemoveAll(co => co.done);
            Pass(m => m.LateUpdate);
            ProcessDestroys();
        }

        private static void ProcessDestroys()
        {
            while (true)
            {
                var due = destroyQueue.Where(d => d.due <= Time.now).ToList();
                if (due.Count == 0) return;
                destroyQueue.RemoveAll(d => d.due <= Time.now);
                foreach (var d in due) d.obj.DestroyNow();
            }
        }

        /// Frames until `seconds` have passed (unscaled).
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            int frames = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
            for (int i = 0; i < frames; i++) Frame(deltaTime);
        }

        /// Destroys every live object at once and resets Time (for tests).
        public static void Reset()
        {
            foreach (Object o in Object.LiveObjects())
                if (o is GameObject g && (object)g.transform.parentRef == null) g.DestroyNow();
            foreach (Object o in Object.LiveObjects()) o.DestroyNow();
            behaviours.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            Time.now = Time.fixedNow = 0;
            Time.delta = 0.02f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Time.inFixedStep = false;
        }
    }

    public enum LogType { Error = 0, Warning = 2, Log = 3 }

    public static partial class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
        /// An exception caught by the engine (message, coroutine, destroy): logged as an error, like Unity.
        internal static void LogCaught(Exception e) => Write(LogType.Error, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        /// Prints one line and raises Application.logMessageReceived.
        private static void Write(LogType type, string message, string stackTrace)
        {
            Console.Out.WriteLine(message);
            Application.RaiseLog(message, stackTrace, type);
        }
    }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }
}

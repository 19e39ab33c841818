// Stand-in for the engine's core object model: objects, game objects, components, transforms and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        static int s_assetsCompactAt = 1024;
        [NonSerialized] internal int m_instanceId;
        [NonSerialized] internal bool m_destroyed, m_destroyQueued;
        string m_name = "";

        public Object() { Register(); }
        internal void Register()
        {
            m_instanceId = ++s_nextId;
            if (this is GameObject || this is Component) return;
            s_assets.Add(new WeakReference<Object>(this));
            if (s_assets.Count > s_assetsCompactAt) { s_assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed); s_assetsCompactAt = Math.Max(1024, s_assets.Count * 2); }
        }

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_instanceId;
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Destroy happens at the end of the frame (after the given delay); DestroyImmediate at once.
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { EngineLoop.s_delayedDestroys.Add((obj, Time.time + t)); return; }
            if (obj.m_destroyQueued) return;
            obj.m_destroyQueued = true; EngineLoop.s_pendingDestroys.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, so any object is marked destroyed,
        /// whereas the engine refuses to destroy a project asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }
        // There are no scene loads that could unload an object, so every object already outlives them.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Find(type, false).ToArray();
        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.m_components.ToArray()) if (type.IsInstanceOfType(c) && !c.m_destroyed) yield return c;
            }
            foreach (WeakReference<Object> w in s_assets.ToArray())
                if (w.TryGetTarget(out Object o) && !o.m_destroyed && type.IsInstanceOfType(o)) yield return o;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, position, rotation);
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, Quaternion.identity);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_activeSelf = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; m_transform = new Transform(); m_transform.m_gameObject = this; m_components.Add(m_transform); s_all.Add(this); }
        public GameObject(string name, params Type[] components) : this(name) { foreach (Type t in components) AddComponent(t); }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        /// <summary>
        /// Any string compares here. The engine reports an error for a tag missing from its tag
        /// list, and also when the tag property is set to such a tag.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            ChangeActivation(() => m_activeSelf = value);
        }

        // Runs a change and then wakes, enables or disables every object whose activeInHierarchy it flipped.
        internal void ChangeActivation(Action change)
        {
            var before = new List<(GameObject go, bool was)>();
            Collect(m_transform, before);
            change();
            foreach (var (go, was) in before)
            {
                if (go.m_destroyed) continue;
                bool now = go.activeInHierarchy;
                if (now == was) continue;
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_destroyed && go.activeInHierarchy == now) { if (now) mb.Activate(); else mb.Deactivate(); }
            }
        }
        static void Collect(Transform t, List<(GameObject, bool)> list)
        {
            list.Add((t.m_gameObject, t.m_gameObject.activeInHierarchy));
            foreach (Transform c in t.m_children) Collect(c, list);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed || type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type) || type == typeof(Transform))
            {
                Debug.LogError("AddComponent failed for " + type + " on " + name);
                return null;
            }
            // RequireComponent and DisallowMultipleComponent are not consulted here. The engine
            // adds the components a type requires and refuses a second copy of a disallowed one.
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (Component c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) return c; return null; }
        public T[] GetComponents<T>() => m_components.Where(c => c is T && !c.m_destroyed).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => type.IsInstanceOfType(c) && !c.m_destroyed).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(m_transform, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.m_gameObject.activeInHierarchy) list.AddRange(t.m_gameObject.GetComponents<T>());
            return list.ToArray();
        }
        internal static IEnumerable<GameObject> Walk(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.m_gameObject.activeInHierarchy) yield break;
            yield return t.m_gameObject;
            foreach (Transform c in t.m_children.ToArray()) foreach (GameObject g in Walk(c, includeInactive)) yield return g;
        }


        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // A cylinder falls through to a MeshCollider here, whereas the engine gives its
                // cylinder primitive a CapsuleCollider. Planes and quads get a MeshCollider in
                // both.
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }

        internal void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Component c in m_components.ToArray()) if (!(c is Transform)) c.DestroyComponent();
            foreach (Transform child in m_transform.m_children.ToArray()) child.m_gameObject.DestroyNow();
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            m_transform.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.CompareTag(t);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => m_gameObject.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Transform) { Debug.LogError("Can't destroy Transform component of '" + name + "'."); return; }
            if (this is MonoBehaviour mb) mb.Teardown();
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null; // a destroyed parent counts as none
            if (p == m_parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make '" + name + "' a child of its own descendant."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_gameObject.ChangeActivation(() =>
            {
                m_parent?.m_children.Remove(this);
                m_parent = p;
                p?.m_children.Add(this);
                if (!worldPositionStays) return;
                position = wp; rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
            });
        }

        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                cur = cur.m_children.FirstOrDefault(c => c.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = Quaternion.Normalize(m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix
        {
            get { Matrix4x4 m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale); return m_parent == null ? m : m_parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, worldUp); }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis); else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb) mb.EnabledChanged(); }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            // An abstract or non-ScriptableObject type makes this line throw. The engine instead
            // logs an error and returns null for a type it cannot create.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake"); Messages.Call(so, "OnEnable");
            return so;
        }
    }

    // Finds the engine's messages (Awake, Update, ...) on a script type by reflection, private ones too, cached per type.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Get(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsAbstract && !x.ContainsGenericParameters);
                if (m != null) break;
            }
            return s_cache[(type, name)] = m;
        }
        internal static object Call(object target, string name)
        {
            MethodInfo m = Get(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal float m_resumeAt;
        internal int m_frame;
        internal bool m_done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started, m_enableCalled;
        [NonSerialized] internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();

        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                EngineLoop.s_behaviours.Add(this);
                Messages.Call(this, "Awake");
                if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            }
            if (enabled && !m_enableCalled) { m_enableCalled = true; Messages.Call(this, "OnEnable"); }
        }
        internal void Deactivate()
        {
            StopAllCoroutines();
            if (m_enableCalled) { m_enableCalled = false; Messages.Call(this, "OnDisable"); }
        }
        internal void EnabledChanged()
        {
            if (!m_awoken || m_destroyed || !m_gameObject.activeInHierarchy) return;
            if (enabled && !m_enableCalled) { m_enableCalled = true; Messages.Call(this, "OnEnable"); }
            else if (!enabled && m_enableCalled) { m_enableCalled = false; Messages.Call(this, "OnDisable"); }
        }
        internal void Teardown()
        {
            if (m_awoken)
            {
                Deactivate();
                Messages.Call(this, "OnDestroy");
            }
            StopAllCoroutines();
            CancelInvoke();
            EngineLoop.s_behaviours.Remove(this);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_gameObject == null || !m_gameObject.activeInHierarchy || m_destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_owner = this, m_routine = routine };
            co.m_stack.Push(routine);
            m_coroutines.Add(co);
            EngineLoop.s_coroutines.Add(co);
            EngineLoop.Advance(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine == null) return; routine.m_done = true; m_coroutines.Remove(routine); }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in m_coroutines.Where(c => c.m_routine == routine).ToArray()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (Coroutine c in m_coroutines.ToArray()) StopCoroutine(c); }

        public void Invoke(string methodName, float time) => EngineLoop.s_invokes.Add(new EngineLoop.InvokeEntry { target = this, method = methodName, at = Time.time + time, repeat = -1f });
        /// <summary>
        /// A rate of zero or less is silently raised to 0.0001 here, whereas the engine rejects a
        /// repeat rate that small.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.s_invokes.Add(new EngineLoop.InvokeEntry { target = this, method = methodName, at = Time.time + time, repeat = Mathf.Max(repeatRate, 0.0001f) });
        public void CancelInvoke() => EngineLoop.s_invokes.RemoveAll(e => e.target == (object)this);
        public void CancelInvoke(string methodName) => EngineLoop.s_invokes.RemoveAll(e => e.target == (object)this && e.method == methodName);
        public bool IsInvoking() => EngineLoop.s_invokes.Any(e => e.target == (object)this);
        public bool IsInvoking(string methodName) => EngineLoop.s_invokes.Any(e => e.target == (object)this && e.method == methodName);

    }

    // The frame loop: the host and the tests call Step once per frame.
    public static class EngineLoop
    {
        internal sealed class InvokeEntry { public MonoBehaviour target; public string method; public float at, repeat; }
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        internal static readonly List<Object> s_pendingDestroys = new List<Object>();
        internal static readonly List<(Object obj, float at)> s_delayedDestroys = new List<(Object, float)>();

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (!mb.m_started && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    if (Messages.Call(mb, "Start") is IEnumerator routine) mb.StartCoroutine(routine);
                }
            // A long frame catches up at most a third of a second of fixed steps, as the engine caps it.
            if (Time.time - Time.fixedTime > 0.3333333f) Time.fixedTime = Time.time - 0.3333333f;
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                Send("FixedUpdate");
                Time.s_inFixed = false;
            }
            Send("Update");
            RunInvokes();
            RunCoroutines();
            Send("LateUpdate");
            foreach (var d in s_delayedDestroys.ToArray())
                if (Time.time >= d.at) { s_delayedDestroys.Remove(d); Object.Destroy(d.obj); }
            while (s_pendingDestroys.Count > 0)
            {
                Object[] batch = s_pendingDestroys.ToArray();
                s_pendingDestroys.Clear();
                foreach (Object o in batch) { o.m_destroyQueued = false; Object.DestroyImmediate(o); }
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (mb.m_started && mb.isActiveAndEnabled) Messages.Call(mb, message);
        }

        static void RunInvokes()
        {
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (Time.time < e.at || !s_invokes.Contains(e)) continue;
                if (!e.target || !e.target.gameObject.activeInHierarchy) { s_invokes.Remove(e); continue; }
                if (e.repeat > 0f) e.at += e.repeat; else s_invokes.Remove(e);
                MethodInfo m = null;
                for (Type t = e.target.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(e.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + e.target.GetType().Name + "." + e.method + " couldn't be called."); continue; }
                try { m.Invoke(e.target, null); } catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; continue; }
                object w = c.m_wait;
                bool ready = w is WaitForSeconds ? Time.time >= c.m_resumeAt
                    : w is Coroutine other ? other.m_done
                    : Time.frameCount > c.m_frame;
                if (ready) Advance(c);
            }
        }

        // Runs a coroutine until its next yield (nested enumerators run at once, as the engine does).
        internal static void Advance(Coroutine c)
        {
            c.m_wait = null;
            while (!c.m_done && c.m_stack.Count > 0)
            {
                IEnumerator top = c.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.m_done = true; break; }
                if (c.m_done) break;
                if (!moved) { c.m_stack.Pop(); continue; }
                object cur = top.Current;
                if (cur is IEnumerator nested) { c.m_stack.Push(nested); continue; }
                if (cur is Coroutine other && other.m_done) continue;
                c.m_wait = cur;
                c.m_frame = Time.frameCount;
                if (cur is WaitForSeconds ws) c.m_resumeAt = Time.time + ws.m_Seconds;
                return;
            }
            c.m_done = true;
            c.m_owner?.m_coroutines.Remove(c);
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        static float s_deltaTime;
        internal static bool s_inFixed;
        public static float time { get; private set; }
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Time advances by the whole dt, however long the step. The engine clamps deltaTime itself
        /// to maximumDeltaTime (a third of a second by default), so one frame never moves time
        /// further than that. Here only the fixed-step catch-up in Step is capped.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            s_deltaTime = dt * timeScale;
            time += s_deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }
}

// A stand-in for the engine's objects: the hierarchy, components and their lifecycle, and copies
// made the way the engine makes them. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object o) => !IsNull(o);

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Copy(original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Copy(original, null, position, rotation);

        /// <summary>
        /// Destruction happens at once in this stub, unlike Unity, where Destroy waits until the
        /// end of the current frame and the object can still be used until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.Remove(); break;
                case Transform t: throw new InvalidOperationException("A Transform can't be destroyed on its own");
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.destroyed = true; break;
            }
        }

        /// <summary>
        /// The body is empty, so the call does nothing in this stub, unlike Unity, which keeps the
        /// target alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sort mode is ignored in this stub, so results keep list order even when InstanceID
        /// is asked for, unlike Unity, which sorts by instance ID in that case.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();

        private static T Copy<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            // This stub can copy only game objects and components, unlike Unity, which can also
            // instantiate other objects such as a ScriptableObject.
            if (source == null) throw new NotSupportedException("The stand-in copies game objects and components only");
            var copier = new Copier();
            GameObject copy = copier.Tree(source, null);
            copy.name = source.name + "(Clone)";
            copier.Fields();
            if (parent != null) copy.transform.Attach(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            copy.Wake();
            return original is Component c ? (T)(Object)copier.Map[c] : (T)(Object)copy;
        }

        /// <summary>
        /// Copies a hierarchy as the engine serializes it: public and [SerializeField] fields, deep through
        /// lists, arrays and [Serializable] classes; references into the copied hierarchy point at the copies.
        /// </summary>
        private sealed class Copier
        {
            public readonly Dictionary<Object, Object> Map = new();
            private readonly List<(Component from, Component to)> _pairs = new();

            public GameObject Tree(GameObject from, Transform parent)
            {
                var to = new GameObject(from.name) { layer = from.layer, tag = from.tag };
                to.SetActiveSilently(from.activeSelf);
                Map[from] = to;
                foreach (Component c in from.Components)
                {
                    Component made = c is Transform ? to.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                    if (!(c is Transform)) to.Attach(made);
                    Map[c] = made;
                    _pairs.Add((c, made));
                }
                Transform ft = from.transform, tt = to.transform;
                tt.localPosition = ft.localPosition;
                tt.localRotation = ft.localRotation;
                tt.localScale = ft.localScale;
                if (parent != null) tt.Attach(parent, false);
                foreach (Transform child in ft.Children.ToList()) Tree(child.gameObject, tt);
                return to;
            }

            public void Fields()
            {
                foreach (var (from, to) in _pairs)
                {
                    if (from is Transform) continue;
                    CopyFields(from, to, typeof(Component));
                }
            }

            private void CopyFields(object from, object to, Type stop)
            {
                for (Type t = from.GetType(); t != null && t != stop && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Serialized(f)) f.SetValue(to, Value(f.GetValue(from)));
            }

            private static bool Serialized(FieldInfo f) =>
                !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType);

            private static bool Serializable(Type t)
            {
                if (t.IsArray) return Serializable(t.GetElementType());
                if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
                return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                    || (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t));
            }

            private object Value(object value)
            {
                switch (value)
                {
                    case null: return null;
                    case Object o: return Map.TryGetValue(o, out Object mapped) ? mapped : o;
                    case string: return value;
                    case Array a:
                        Array arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                        for (int i = 0; i < a.Length; i++) arr.SetValue(Value(a.GetValue(i)), i);
                        return arr;
                    case IList list:
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(Value(item));
                        return copy;
                }
                Type type = value.GetType();
                if (type.IsPrimitive || type.IsEnum) return value;
                // A struct arrives as a box of its own; a class is made anew, its initializers run.
                object made = type.IsValueType ? value : Activator.CreateInstance(type, true);
                CopyFields(value, made, null);
                return made;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            Live.Add(this);
        }

        public Transform transform => (Transform)Components[0];

        public GameObject gameObject => this;

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Turning an object on or off sends no OnEnable or OnDisable in this stub, unlike Unity;
        /// only a pending Awake runs when the object becomes active.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Wake();
        }

        internal void SetActiveSilently(bool value) { _active = value; }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            // Every shape other than the cube gets a CapsuleCollider in this stub, unlike Unity,
            // which gives a sphere a SphereCollider and a plane or quad a MeshCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// The RequireComponent attribute is never read here, so required components are not added
        /// alongside, unlike Unity.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy && c is MonoBehaviour m) m.Wake();
            return c;
        }

        internal void Attach(Component c)
        {
            c.go = this;
            Components.Add(c);
        }

        /// <summary>Awake for each behaviour of this object and its children that is now active and hasn't had it.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour m in Components.OfType<MonoBehaviour>().ToList()) m.Wake();
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Wake();
        }

        internal void RemoveComponent(Component c)
        {
            Components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour m) m.Run("OnDestroy");
        }

        internal void Remove()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.Remove();
            foreach (Component c in Components.Skip(1).Reverse().ToList()) RemoveComponent(c);
            transform.SetParent(null, false);
            transform.destroyed = true;
            destroyed = true;
            Live.Remove(this);
        }

        public bool CompareTag(string value) => tag == value;

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found && found != null) return found;
            return default;
        }

        private IEnumerable<GameObject> Below(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToList())
                foreach (GameObject g in child.gameObject.Below(includeInactive)) yield return g;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go.transform;

        public override string name { get => go.name; set => go.name = value; }

        public string tag { get => go.tag; set => go.tag = value; }

        public bool CompareTag(string value) => go.CompareTag(value);

        public T GetComponent<T>() => go.GetComponent<T>();

        public Component GetComponent(Type type) => go.GetComponent(type);

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Here enabled is a plain field, so changing it sends no OnEnable or OnDisable, unlike
        /// Unity's property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        private bool _awake;

        internal void Wake()
        {
            if (_awake || destroyed) return;
            _awake = true;
            Run("Awake");
        }

        /// <summary>
        /// The stub only ever sends Awake, Update and OnDestroy; unlike Unity, it never calls
        /// Start, OnEnable, OnDisable, LateUpdate or FixedUpdate.
        /// </summary>
        internal void Run(string message)
        {
            if (!_awake) return;
            Type type = GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Methods[(type, message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal bool Updates => _awake && enabled && !destroyed && go.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance in this stub, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Attach(p, worldPositionStays);
            if (p != null && p.gameObject.activeInHierarchy) gameObject.Wake();
        }

        internal void Attach(Transform p, bool worldPositionStays)
        {
            Vector3 at = position, size = lossyScale;
            Quaternion turn = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = at;
                rotation = turn;
                Vector3 above = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(size.x / above.x, size.y / above.y, size.z / above.z);
            }
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.Children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = (_parent == null ? point : _parent.InverseTransformPoint(point)) - localPosition;
            p = Quaternion.Inverse(localRotation) * p;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    }

    /// <summary>The stand-in's own entries: the start runs the world a frame at a time, and ends it.</summary>
    public static class Engine
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour m in GameObject.Live.ToList().SelectMany(g => g.Components.OfType<MonoBehaviour>().ToList()))
                if (m.Updates) m.Run("Update");
        }

        public static void UnloadAll()
        {
            foreach (GameObject g in GameObject.Live.ToList())
                if (g.transform.parent == null) Object.DestroyImmediate(g);
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
    }
}

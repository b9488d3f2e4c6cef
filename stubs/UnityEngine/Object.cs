// Stand-in for UnityEngine's object model: Object (name, instance id, Unity's null semantics, Destroy and
// Instantiate), Component, Behaviour, MonoBehaviour and GameObject.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of all engine objects. A destroyed object equals null and is false as a bool.</summary>
    public class Object
    {
        static int s_nextId;
        int id = ++s_nextId;
        string objectName;
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public int GetInstanceID() { return id; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return id; }
        /// <summary>
        /// Gives only the name, where Unity's ToString adds the object's type in parentheses after
        /// it.
        /// </summary>
        public override string ToString() { return name; }

        /// <summary>A GameObject goes with its children and components (OnDisable, then OnDestroy); a
        /// component goes alone.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once in this stub: OnDisable and OnDestroy run inside this
            // call and the object tests as null right after, where Unity defers the actual
            // destruction until after the current Update loop.
            if (!obj) return;
            var go = obj as GameObject;
            if (go != null)
            {
                var all = new List<Component>();
                go.Collect(all, true);
                foreach (Component c in all) (c as MonoBehaviour)?.Disable();
                foreach (Component c in all) (c as MonoBehaviour)?.SendDestroy();
                foreach (Component c in all) { c.destroyed = true; c.gameObject.destroyed = true; }
                go.transform.Detach();
                return;
            }
            var comp = (Component)obj;
            (comp as MonoBehaviour)?.Disable();
            (comp as MonoBehaviour)?.SendDestroy();
            comp.gameObject.components.Remove(comp);
            comp.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be cloned in this stub; any other Object, such as a component,
            // fails this cast, where Unity clones a component's GameObject and returns the copied
            // component.
            var src = (GameObject)(Object)original;
            return Instantiate(original, src.transform.position, src.transform.rotation);
        }

        /// <summary>Clones a GameObject with its transforms and components into the scene: public
        /// fields that are not [NonSerialized] are copied, and references into the original's hierarchy
        /// point at their clones. The clone then wakes (Awake, OnEnable).</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var src = (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CloneTree(src, null, map, pairs);
            clone.name = src.name + "(Clone)";
            clone.transform.SetPositionAndRotation(position, rotation);
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            foreach (var pair in pairs) pair.Value.gameObject.Wake(pair.Value);
            return (T)(Object)clone;
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var go = new GameObject(src.name);
            go.layer = src.layer;
            go.activeSelf = src.activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                Component copy = c is MonoBehaviour
                    ? (Component)System.Activator.CreateInstance(c.GetType(), true)
                    : (Component)c.MemberwiseClone();
                ((Object)copy).id = ++s_nextId;
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in src.transform)
                CloneTree(child.gameObject, go.transform, map, pairs);
            return go;
        }

        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            bool script = src is MonoBehaviour;
            for (System.Type t = src.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields are skipped even when marked [SerializeField], which Unity
                    // would copy to the clone.
                    if (script && (!f.IsPublic || f.IsNotSerialized)) continue;
                    object value = f.GetValue(src);
                    Object mapped;
                    var o = value as Object;
                    if (!ReferenceEquals(o, null) && map.TryGetValue(o, out mapped)) value = mapped;
                    // Arrays, lists and other values that are not engine objects are assigned by
                    // reference, so the clone and the original share them, where Unity's
                    // serialization gives the clone its own copies.
                    if (script || value is Object) f.SetValue(dst, value);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive) { return gameObject.GetComponentsInParent<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        /// <summary>Called once when the component enters the scene (added to a live object, or cloned).</summary>
        internal virtual void OnWake() { }
    }

    /// <summary>
    /// Has no enabled switch in this stub, unlike Unity, where a disabled Behaviour gets no Update
    /// calls while its GameObject stays active.
    /// </summary>
    public class Behaviour : Component { }

    /// <summary>A script: the engine finds its Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate,
    /// OnDisable and OnDestroy by name and calls them (see Host).</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, live, started;
        internal int order;

        internal override void OnWake()
        {
            if (awoken || !gameObject.activeInHierarchy) return;
            awoken = true;
            Host.Add(this);
            Host.Send(this, "Awake");
            Enable();
        }

        internal void Enable()
        {
            if (live || destroyed) return;
            live = true;
            Host.Send(this, "OnEnable");
        }

        internal void Disable()
        {
            if (!live) return;
            live = false;
            Host.Send(this, "OnDisable");
        }

        internal void SendDestroy()
        {
            if (awoken) Host.Send(this, "OnDestroy");
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        /// <summary>
        /// Not part of Unity's GameObject: it records the Host.Peer that was current when the
        /// object was made.
        /// </summary>
        internal readonly int peer = Host.Peer;

        public GameObject(string name)
        {
            this.name = name;
            Host.Track(this);
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy
        {
            get { return activeSelf && !asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>Deactivating disables the scripts below (OnDisable); activating wakes or enables them.</summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            var all = new List<Component>();
            Collect(all, true);
            foreach (Component c in all)
            {
                var b = c as MonoBehaviour;
                if (b == null) continue;
                if (!b.gameObject.activeInHierarchy) b.Disable();
                else if (!b.awoken) b.OnWake();
                else b.Enable();
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Adds the component after those it requires; on a live object it wakes at once.</summary>
        public Component AddComponent(System.Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponentOfType(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)System.Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Wake(c);
            return c;
        }

        internal void Wake(Component c)
        {
            if (!asset && !destroyed) c.OnWake();
        }

        Component GetComponentOfType(System.Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T) return (T)(object)c;
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            // Passes true, so inactive ancestors are searched too, where Unity's
            // GetComponentInParent without an argument skips inactive objects.
            T[] found = GetComponentsInParent<T>(true);
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components) if (c is T) list.Add((T)(object)c);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var all = new List<Component>();
            Collect(all, includeInactive);
            var list = new List<T>();
            foreach (Component c in all) if (c is T) list.Add((T)(object)c);
            return list.ToArray();
        }

        /// <summary>This object's components and those of its descendants, depth first.</summary>
        internal void Collect(List<Component> into, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            into.AddRange(components);
            foreach (Transform child in transform) child.gameObject.Collect(into, includeInactive);
        }
    }
}

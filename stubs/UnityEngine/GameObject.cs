// Stand-in for the Unity engine's GameObject (components, activation, CreatePrimitive, Instantiate's cloning).
// Not the real Unity engine: plain lists of components and a reflection copy of their fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Cylinder = 2,
        Cube = 3,
        Quad = 5,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly Transform m_Transform;
        private bool m_ActiveSelf = true;
        private string m_Tag = "Untagged";
        private int m_Layer;
        internal bool dontDestroyOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = (Transform)Attach(typeof(Transform));
        }

        public Transform transform => m_Transform;

        public string tag
        {
            get => m_Tag;
            // Any string is kept here, and null becomes "Untagged". Unity throws when the tag is
            // not defined in its tag list, so an unknown tag fails only there.
            set => m_Tag = value ?? "Untagged";
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31)
                {
                    Console.Error.WriteLine("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }
                m_Layer = value;
            }
        }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf || destroyed)
            {
                return;
            }
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (!was && now)
            {
                // Only Awake is sent on activation, and deactivating sends nothing. Unity also
                // sends OnEnable here and OnDisable on deactivation, so scripts relying on those
                // get no call in this stub.
                ActivateTree();
            }
        }

        // This object just became active in the hierarchy: Awake (first time), then its active children.
        internal void ActivateTree()
        {
            foreach (Component c in components.ToArray())
            {
                if (c.destroyed || c.gameObjectRef != this)
                {
                    continue;
                }
                Wake(c);
            }
            foreach (Transform child in m_Transform.ChildList())
            {
                if (child.gameObject.m_ActiveSelf && !child.gameObject.destroyed)
                {
                    child.gameObject.ActivateTree();
                }
            }
        }

        internal static void Wake(Component c)
        {
            if (!c.awoken)
            {
                c.awoken = true;
                Messages.Send(c, "Awake");
            }
        }

        // Constructs a component on this object without sending it any message.
        internal Component Attach(Type type)
        {
            Component.Constructing = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            finally
            {
                Component.Constructing = null;
            }
            c.gameObjectRef = this;
            components.Add(c);
            return c;
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Console.Error.WriteLine($"AddComponent: '{componentType}' is not a component type that can be added.");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return m_Transform;
            }
            Component c = Attach(componentType);
            if (activeInHierarchy)
            {
                // Unity also sends OnEnable to a new component on an active object; this stub
                // sends only Awake.
                Wake(c);
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed)
                {
                    return t;
                }
            }
            return default;
        }

        private static void Collect<T>(GameObject go, List<T> into)
        {
            foreach (Component c in go.components)
            {
                if (c is T t && !c.destroyed)
                {
                    into.Add(t);
                }
            }
        }

        // Self first, then children depth first; without includeInactive only objects active in the hierarchy.
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy))
            {
                return;
            }
            Collect(go, into);
            foreach (Transform child in go.m_Transform.ChildList())
            {
                CollectChildren(child.gameObject, includeInactive, into);
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        // Self first, then each parent up to the root.
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    Collect(t.gameObject, found);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            T[] all = GetComponentsInParent<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            string typeName = type.ToString();
            var go = new GameObject(typeName);
            Vector3 size = type switch
            {
                PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            var mesh = new Mesh { name = typeName, bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.DefaultMaterial;
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>();
            }
            else
            {
                // Sphere/Cylinder/Quad colliders are approximated by their box.
                Collider c = (Collider)go.Attach(typeof(Collider));
                // Unity gives a Sphere a SphereCollider, a Cylinder a CapsuleCollider and a Quad a
                // MeshCollider. Here they get a plain Collider, so looking up those collider types
                // finds nothing, and the Quad's box has zero depth.
                c.SetLocalBox(Vector3.zero, size);
                Wake(c);
            }
            return go;
        }

        // Destroys this object, its components and children (OnDestroy where Unity sends it).
        internal void DestroyTree(bool detach)
        {
            if (destroyed)
            {
                return;
            }
            foreach (Component c in components.ToArray())
            {
                if (c is Transform)
                {
                    continue;
                }
                c.DestroyComponent(false);
            }
            foreach (Transform child in m_Transform.ChildList())
            {
                child.gameObject.DestroyTree(false);
            }
            if (detach)
            {
                m_Transform.DetachFromParent();
            }
            m_Transform.MarkDestroyed();
            components.Clear();
            components.Add(m_Transform);
            MarkDestroyed();
        }
    }

    // Instantiate: copies a GameObject tree with its components. Fields (public and private, not
    // [NonSerialized]) are copied shallowly; references to the original tree's own objects (and arrays /
    // lists of them) are pointed at the copy's. Awake runs on the copies once the whole tree is built.
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject root = Build(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                CopyFields(from, to, from.GetType(), map);
            }
            root.transform.position = position;
            root.transform.rotation = rotation;
            if (root.activeInHierarchy)
            {
                root.ActivateTree();
            }
            return root;
        }

        private static GameObject Build(GameObject original, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(original.name);
            map[original] = copy;
            copy.tag = original.tag;
            copy.layer = original.layer;
            copy.hideFlags = original.hideFlags;
            if (!original.activeSelf)
            {
                copy.SetActive(false);
            }
            Transform ot = original.transform, ct = copy.transform;
            map[ot] = ct;
            ct.localPosition = ot.localPosition;
            ct.localRotation = ot.localRotation;
            ct.localScale = ot.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed)
                {
                    continue;
                }
                Component cc = copy.Attach(c.GetType());
                map[c] = cc;
                pairs.Add((c, cc));
            }
            foreach (Transform child in ot.ChildList())
            {
                GameObject childCopy = Build(child.gameObject, map, pairs);
                childCopy.transform.SetParent(ct, false);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                // Private fields are copied even without SerializeField. Unity's Instantiate
                // copies only serialized fields (public ones, or private ones marked
                // SerializeField), so private state that Unity would leave at its default carries
                // over in this stub.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    object value = f.GetValue(from);
                    // Collections Unity does not serialize (dictionaries, sets, ...) keep the copy's own
                    // fresh instance from its constructor rather than sharing the original's.
                    if (value is IEnumerable && !(value is Object) && !(value is string) && !(value is Array) && !IsList(value.GetType()))
                    {
                        continue;
                    }
                    f.SetValue(to, Remap(value, map));
                }
            }
        }

        private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        // Arrays and lists are copied (not shared), with references into the original tree remapped.
        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array a:
                {
                    var copy = (Array)a.Clone();
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(Remap(copy.GetValue(i), map), i);
                    }
                    return copy;
                }
                case IList list when IsList(value.GetType()):
                {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        copy.Add(Remap(item, map));
                    }
                    return copy;
                }
                // Instances of plain classes are shared between original and copy. Unity copies
                // Serializable classes held by value, so changing one clone's nested object here
                // also changes the original's.
                default:
                    return value;
            }
        }
    }
}

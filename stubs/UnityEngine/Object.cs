// Stand-in for the Unity engine's object model (Object, Component, Behaviour, MonoBehaviour).
// Not the real Unity engine: a small in-process registry of live objects with Unity's lifetime rules
// (destroyed objects compare equal to null) and messages sent by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only HideAndDontSave is defined in this stub, while Unity's HideFlags also has None,
    /// HideInHierarchy, HideInInspector, DontSaveInEditor, NotEditable and the other flags it
    /// combines.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static int nextInstanceId;
        // Live GameObjects and Components in creation order (what FindObjectsOfType searches).
        internal static readonly List<Object> Live = new List<Object>();

        private readonly int instanceId;
        private string objectName = "";
        internal bool destroyed;

        public Object()
        {
            instanceId = ++nextInstanceId;
            if (this is GameObject || this is Component)
            {
                Live.Add(this);
            }
        }

        public int GetInstanceID() => instanceId;

        public HideFlags hideFlags { get; set; }

        // A component shares the name of its GameObject.
        public string name
        {
            get => this is Component c && c.gameObjectRef != null ? c.gameObjectRef.name : objectName;
            set
            {
                if (this is Component c && c.gameObjectRef != null)
                {
                    c.gameObjectRef.name = value;
                }
                else
                {
                    objectName = value ?? "";
                }
            }
        }

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn)
            {
                return xn && yn;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other)
        {
            if (other is Object o)
            {
                return this == o;
            }
            // A destroyed object equals null, as in Unity.
            return other == null && destroyed;
        }

        public override int GetHashCode() => instanceId;

        // Keeps the object's GameObject through scene loads (Engine.UnloadScene); as in Unity, only a root object's mark counts.
        public static void DontDestroyOnLoad(Object target)
        {
            (target is Component c ? c.gameObjectRef : (GameObject)target).dontDestroyOnLoad = true;
        }

        // Takes effect at once (Unity defers it to the end of the frame): the object compares equal to null
        // right after the call.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj))
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree(true);
                    break;
                case Transform _:
                    Console.Error.WriteLine("Can't destroy Transform component of '" + obj.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                    break;
                case Component c:
                    c.DestroyComponent(true);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        private static bool Visible(Object o, bool includeInactive)
        {
            if (o.destroyed)
            {
                return false;
            }
            if (includeInactive)
            {
                return true;
            }
            GameObject go = o is Component c ? c.gameObjectRef : o as GameObject;
            return go != null && go.activeInHierarchy;
        }

        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (Object o in Live.ToArray())
            {
                if (type.IsInstanceOfType(o) && Visible(o, includeInactive))
                {
                    found.Add(o);
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live.ToArray())
            {
                if (o is T t && Visible(o, includeInactive))
                {
                    found.Add(t);
                }
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live.ToArray())
            {
                if (o is T t && Visible(o, false))
                {
                    return t;
                }
            }
            return null;
        }

        // Only GameObjects (prefabs) are instantiated here.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)(Object)Cloner.Clone((GameObject)(Object)original, position, rotation);
    }

    public class Component : Object
    {
        // Set while AddComponent constructs a component, so that it belongs to its GameObject from its
        // constructor on.
        [ThreadStatic] internal static GameObject Constructing;

        internal GameObject gameObjectRef;
        internal bool awoken;
        internal bool started;

        public Component()
        {
            gameObjectRef = Constructing;
            Constructing = null;
        }

        public GameObject gameObject => gameObjectRef;

        public Transform transform => gameObjectRef?.transform;

        public T GetComponent<T>() => gameObjectRef.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObjectRef.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObjectRef.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObjectRef.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectRef.GetComponentsInChildren<T>(includeInactive);

        internal void DestroyComponent(bool detach)
        {
            if (destroyed)
            {
                return;
            }
            if (awoken)
            {
                Messages.Send(this, "OnDestroy");
            }
            if (detach && gameObjectRef != null)
            {
                gameObjectRef.components.Remove(this);
            }
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub, whereas in Unity turning a behaviour on or off on an active
        /// object calls its OnEnable or OnDisable message.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && !destroyed && gameObjectRef != null && gameObjectRef.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    // Unity messages (Awake, Start, Update, OnGUI, OnDestroy, ...): parameterless instance methods of any
    // visibility declared on the MonoBehaviour's type or a base type. A message that throws is logged to
    // Console.Error and does not stop the caller, as Unity logs and goes on.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string message)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, message), out MethodInfo found))
                {
                    return found;
                }
                MethodInfo method = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        break;
                    }
                }
                cache[(type, message)] = method;
                return method;
            }
        }

        internal static void Send(Component target, string message)
        {
            if (!(target is MonoBehaviour))
            {
                return;
            }
            MethodInfo method = Find(target.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Log(target, message, e.InnerException);
            }
            catch (Exception e)
            {
                Log(target, message, e);
            }
        }

        private static void Log(Component target, string message, Exception e)
        {
            Console.Error.WriteLine($"{e.GetType().FullName}: {e.Message} (in {target.GetType().Name}.{message} of '{target.name}')");
            Console.Error.WriteLine(e.StackTrace);
        }
    }
}

// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components and
// behaviours, with the engine's messages (Awake, OnEnable, OnDisable, FixedUpdate) called by name, a
// deep-copying Instantiate, and a scene that the host steps and clears. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model for tests: every object sits in one live list, game objects
    /// own their components, Instantiate copies a hierarchy and points its references at the
    /// copies, and the host moves time with Time.Simulate and ends a scene with ClearScene.
    /// </summary>
    public class Object
    {
        // Every live object, assets and scene objects alike, in creation order.
        internal static readonly List<Object> live = [];
        internal bool destroyed;
        string objectName = "";

        public Object() => live.Add(this);

        public virtual string name { get => objectName; set => objectName = value; }

        // As in the engine, a destroyed object counts as false.
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public override string ToString() => name;

        // A game object is copied with its children and components; references inside the copy
        // that point into the original point at the copy. The copy is in the scene and wakes.
        public static T Instantiate<T>(T original) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var root = original is Component c ? c.gameObject : original as GameObject;
            if (root) Gather(root, map);
            else map[original] = Copy(original);
            foreach (var copy in map.Values) Remap(copy, map);
            var rootCopy = root ? (GameObject)map[root] : map[original];
            rootCopy.name += "(Clone)";
            if (root)
            {
                var copyRoot = (GameObject)rootCopy;
                copyRoot.isAsset = false;
                copyRoot.transform.parent = null;
                foreach (var component in map.Values.OfType<Component>().ToList()) component.Wake();
            }
            return (T)map[original];
        }

        static void Gather(GameObject go, Dictionary<Object, Object> map)
        {
            map[go] = Copy(go);
            foreach (var component in go.components) map[component] = Copy(component);
            foreach (var child in go.transform.children) Gather(child.gameObject, map);
        }

        static Object Copy(Object obj)
        {
            var copy = (Object)obj.MemberwiseClone();
            live.Add(copy);
            return copy;
        }

        static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            for (var type = copy.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(copy, Map(field.GetValue(copy), map));
        }

        // Lists and arrays are copied too, so a copy never shares them with its original.
        static object Map(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj) return map.TryGetValue(obj, out var copy) ? copy : obj;
            if (value is Array array)
            {
                var result = (Array)array.Clone();
                for (var i = 0; i < array.Length; i++) result.SetValue(Map(array.GetValue(i), map), i);
                return result;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var result = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list) result.Add(Map(item, map));
                return result;
            }
            return value;
        }

        /// <summary>
        /// Destroy acts at once in this stub, unlike Unity, which defers it to the end of the
        /// frame, and no OnDestroy message is ever sent.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (var component in go.components.ToList()) Destroy(component);
                go.transform.parent?.children.Remove(go.transform);
            }
            else if (obj is Component component)
            {
                if (component is Behaviour { enabled: true } && component.gameObject.inScene) component.Send("OnDisable");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
            live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object obj) => ((obj as Component)?.gameObject ?? (GameObject)obj).keep = true;

        // Host only: the scene change. Every scene object not kept is destroyed.
        public static void ClearScene()
        {
            foreach (var go in live.OfType<GameObject>().Where(x => x.inScene && !x.transform.parent && !x.keep).ToList()) Destroy(go);
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = [];
        // Prefab assets are not in the scene: their components never get the engine's messages.
        internal bool isAsset, keep;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; private set; }

        internal bool inScene => !transform.root.gameObject.isAsset;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (inScene) component.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => [.. components.OfType<T>()];
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
    }

    public class Component : Object
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = [];
        public GameObject gameObject;

        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>()
        {
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.children)
                if ((found = child.GetComponentInChildren<T>()) != null) return found;
            return default;
        }

        internal void Wake()
        {
            Send("Awake");
            if (this is Behaviour { enabled: true }) Send("OnEnable");
        }

        // Calls the engine message by name, as the engine does, when the component has it.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
                messages[key] = method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            // An exception thrown inside a message reaches the caller here, whereas Unity logs it
            // and carries on.
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Transform : Component
    {
        public Transform parent;
        internal List<Transform> children = [];
        public Vector3 localPosition;

        public Transform root => parent ? parent.root : this;

        /// <summary>
        /// Only parent positions are added up; parents' rotation and scale are ignored, unlike
        /// Unity.
        /// </summary>
        public Vector3 position
        {
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.inScene) Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        public static float time;
        public static int frameCount;

        // Host only: runs the engine for the given seconds, a fixed step and a frame at a time:
        // FixedUpdate on every enabled behaviour in the scene.
        public static void Simulate(float seconds)
        {
            // Only FixedUpdate is sent: Start and Update never run in this stub, and frameCount
            // counts fixed steps, not rendered frames as Unity's does.
            for (var steps = Mathf.RoundToInt(seconds / fixedDeltaTime); steps > 0; steps--)
            {
                foreach (var behaviour in Object.live.OfType<MonoBehaviour>().ToList())
                    if (behaviour && behaviour.enabled && behaviour.gameObject.inScene) behaviour.Send("FixedUpdate");
                time += fixedDeltaTime;
                frameCount++;
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => [.. Object.live.OfType<T>().Where(x => x)];
    }
}

// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.AddressableAssets).
// It holds only the members that the plug-in, the example host and the other stand-ins call, and
// renders nothing. Objects, transforms, components and asset loading behave as the plug-in expects
// of the engine: a destroyed object compares false, Instantiate copies a GameObject tree (with its
// components), and AddComponent runs Awake and Start at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;

        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;

        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var copy = original.Clone();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        /// <summary>
        /// Detaches the object at once, where Unity waits for the frame's end. An object already
        /// destroyed is left alone, as Unity does within one frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj) obj.Release();
        }

        internal virtual void Release() => destroyed = true;

        internal Object Copy() => (Object)MemberwiseClone();

        /// <summary>Calls the message method (Awake, Start), public or not, when the object has one.</summary>
        internal static void SendMessage(object target, string methodName)
        {
            target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            SendMessage(component, "Awake");
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Own components first, then each child's tree in order, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return Array.Empty<T>();
            return components.OfType<T>()
                .Concat(transform.Cast<Transform>().SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        /// <summary>
        /// Copies the tree with its components. References to objects inside the tree are pointed
        /// at their copies, as Unity does.
        /// </summary>
        internal GameObject Clone()
        {
            var copies = new Dictionary<Object, Object>();
            var copy = CloneTree(copies);
            foreach (var component in copies.Values.OfType<Component>())
            {
                RemapFields(component, copies);
            }
            return copy;
        }

        private GameObject CloneTree(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copies[this] = copy;
            copies[transform] = copy.transform;
            foreach (var component in components.Where(component => component != transform))
            {
                copies[component] = copy.Attach((Component)component.Copy());
            }
            foreach (Transform child in transform)
            {
                child.gameObject.CloneTree(copies).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void RemapFields(object target, Dictionary<Object, Object> copies)
        {
            for (var type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, Remap(field.GetValue(target), copies));
                }
            }
        }

        /// <summary>The value with each object in it (arrays and structs included) swapped for its copy.</summary>
        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object original) return copies.TryGetValue(original, out var copy) ? copy : original;
            if (value is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                for (var index = 0; index < arrayCopy.Length; index++)
                {
                    arrayCopy.SetValue(Remap(arrayCopy.GetValue(index), copies), index);
                }
                return arrayCopy;
            }
            if (value is ValueType && !value.GetType().IsPrimitive && !value.GetType().IsEnum) RemapFields(value, copies);
            return value;
        }

        internal override void Release()
        {
            transform.SetParent(null, true);
            foreach (var component in GetComponentsInChildren<Component>(true))
            {
                component.destroyed = component.gameObject.destroyed = true;
            }
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal void Detach(Component component) => components.Remove(component);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal override void Release()
        {
            gameObject.Detach(this);
            base.Release();
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        /// <summary>Walks the direct children, as Unity's Transform does.</summary>
        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }

        public Mesh sharedMesh { get; set; }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object
    {
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class AnimationCurve
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
    }

    /// <summary>
    /// Reads a placeholder bundle: a text file that lists one asset path a line. Each listed asset
    /// is made on first load, named after its file name, and the same object is given after that.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream);
            for (var path = reader.ReadLine(); path != null; path = reader.ReadLine())
            {
                if (path.Length != 0) bundle.assets[path] = null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new() => assets.ContainsKey(name) ? Provide<T>(assets, name) : null;

        internal static T Provide<T>(Dictionary<string, Object> assets, string path) where T : Object, new()
        {
            if (!assets.TryGetValue(path, out var asset) || asset is null)
            {
                assets[path] = asset = new T { name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/')) };
            }
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    /// <summary>Gives the game's asset for a key: one object per key, named after the key's file name.</summary>
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> gameAssets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object, new() => new AsyncOperationHandle<T>(AssetBundle.Provide<T>(gameAssets, key));
    }

    public readonly struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}

// Stand-in for the Unity engine (UnityEngine): plain objects with the members that the plugin, DynamicSkins,
// the example and the tests call. Nothing is rendered; asset bundles are read from the placeholder's text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        // Copies the whole hierarchy with its components and names the copy's root "NAME(Clone)", as Unity does.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = original.Copy(parent);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Marks the object, and for a GameObject every component in its hierarchy, destroyed at
        /// once, and detaches it from its parent on the spot. Unity instead defers destruction
        /// until after the current frame's update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
                {
                    component.destroyed = component.gameObject.destroyed = true;
                }
            }
            obj.destroyed = true;
        }

        // Unity calls a new object's Awake, private or public, where it has one.
        internal static T CallAwake<T>(T obj)
        {
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(obj, null);
            return obj;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Depth first, itself first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        public T AddComponent<T>() where T : Component, new() => CallAwake(Attach(new T()));

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal GameObject Copy(Transform parent)
        {
            var copy = new GameObject(name);
            copy.transform.SetParent(parent, false);
            // The clones are shallow copies that get no Awake, so their fields still point at the
            // original's objects. Unity's Instantiate instead remaps references inside the copied
            // hierarchy and calls Awake on active copies.
            foreach (var component in components.Skip(1))
            {
                copy.Attach(component.Copy());
            }
            foreach (var child in transform.children)
            {
                child.gameObject.Copy(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class Renderer : Component
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = Array.Empty<Transform>();
        public Mesh sharedMesh;
    }

    public class Material : Object
    {
        public Shader shader;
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
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine($"[Warning:Unity Log] {message}");
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => CallAwake(new T());
    }

    // Reads the placeholder bundle: a first line starting with '#', then an asset a line, its path in the bundle,
    // a prefab's path followed by the names of the bones below its root, each the child of the one before.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> lines = new Dictionary<string, string[]>();
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            foreach (var line in new StreamReader(stream).ReadToEnd().Split('\n').Where(line => line.Trim() != "" && !line.StartsWith("#")))
            {
                var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                bundle.lines[words[0]] = words;
            }
            return bundle;
        }

        // Unity takes the asset's path or its file name, '\' and '/' alike, case aside.
        public T LoadAsset<T>(string name) where T : Object
        {
            name = name.Replace('\\', '/');
            var path = lines.Keys.FirstOrDefault(key => key.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                Path.GetFileName(key).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (path == null)
            {
                return null;
            }
            if (!assets.TryGetValue(path, out var asset))
            {
                assets[path] = asset = typeof(T) == typeof(GameObject) ? NewPrefab(lines[path]) : Blank<T>(Path.GetFileNameWithoutExtension(path));
            }
            return asset as T;
        }

        private static GameObject NewPrefab(string[] words)
        {
            var root = new GameObject(Path.GetFileNameWithoutExtension(words[0]));
            var parent = root.transform;
            foreach (var bone in words.Skip(1))
            {
                var child = new GameObject(bone).transform;
                child.SetParent(parent, false);
                parent = child;
            }
            return root;
        }

        internal static T Blank<T>(string name) where T : Object
        {
            var asset = (T)Activator.CreateInstance(typeof(T));
            asset.name = name;
            return asset;
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    // The game's addressable assets: a blank asset named after its key, the same object for the same key.
    public static class Addressables
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // Any key yields a blank asset in this stub, cached by its string form. Unity's
            // Addressables fails on a key it does not know.
            if (!assets.TryGetValue(key.ToString(), out var asset))
            {
                assets[key.ToString()] = asset = AssetBundle.Blank<T>(key.ToString());
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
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

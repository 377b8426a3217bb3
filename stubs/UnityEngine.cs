// Stands in for the Unity engine, which this machine cannot have: only what the plug-in, its
// dynamic skin manager and the example call. Nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        // As in the engine, a missing or destroyed object is false.
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        // Copies a GameObject's transform hierarchy, all that the stand-in bundle's prefabs hold.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject copy = CopyHierarchy((GameObject)(Object)original);
            copy.name += "(Clone)";
            copy.transform.parent = parent;
            return (T)(Object)copy;
        }

        private static GameObject CopyHierarchy(GameObject original)
        {
            GameObject copy = new GameObject(original.name);
            foreach (Transform child in original.transform.children)
                CopyHierarchy(child.gameObject).transform.parent = copy.transform;
            return copy;
        }

        // Destroys at once, where the engine waits for the end of the frame.
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject gameObject)
            {
                gameObject.transform.parent = null;
                foreach (Component component in gameObject.GetComponentsInChildren<Component>(true))
                    component.destroyed = component.gameObject.destroyed = true;
            }
            else if (obj is Component component)
                component.gameObject.components.Remove(component);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Every object of the stand-in is active, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        // Calls the method of that name, private ones included, on each MonoBehaviour of this object.
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList())
                behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        // Runs the new instance's Awake, as the engine does.
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            T instance = new T();
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, null, null);
            return instance;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Shader : Object { }

    public class Mesh : Object { }

    public class Sprite : Object { }

    public class AnimationCurve { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public class AssetBundle : Object
    {
        private readonly string[] assetPaths;
        private readonly Dictionary<string, Object> loadedAssets = new();

        private AssetBundle(string[] assetPaths) => this.assetPaths = assetPaths;

        // Reads a bundle that lists its asset paths one a line; lines starting with '#' are comments.
        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null)
                return null;
            string[] lines = new StreamReader(stream).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return new AssetBundle(lines.Where(line => !line.StartsWith('#')).ToArray());
        }

        // Finds an asset by its full path or its file name, in any case and with '\' read as '/',
        // and gives the same object each time it is loaded.
        public T LoadAsset<T>(string name) where T : Object, new()
        {
            string wanted = name.Replace('\\', '/');
            string path = assetPaths.FirstOrDefault(assetPath =>
                assetPath.Equals(wanted, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(assetPath).Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (path == null)
                return null;
            if (!loadedAssets.TryGetValue(path, out Object asset))
                loadedAssets[path] = asset = new T { name = Path.GetFileNameWithoutExtension(path) };
            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new();

        // Stands in for the game's addressable content: each key gives one asset of the asked
        // type, named by the key, and the same one each time.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new()
        {
            if (!assets.TryGetValue(key, out Object asset))
                assets[key] = asset = new T { name = key.ToString() };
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

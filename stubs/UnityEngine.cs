// Stand-in for the Unity engine (UnityEngine): objects, components, a scene of live objects,
// Resources, Random and the small value types the plug-ins use. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        public string name = "";
        public HideFlags hideFlags;

        /// <summary>Calls a message such as Awake or Start, public or private, the way the engine does.</summary>
        internal void SendMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);

        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).persistent = true;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Scene.Where(obj => obj.activeInHierarchy).SelectMany(obj => obj.components.OfType<T>()).ToArray();

        /// <summary>
        /// Returns the bare name; Unity's Object.ToString also appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        /// <summary>Every object of the open scene; a scene load drops all but the persistent ones.</summary>
        internal static readonly List<GameObject> Scene = new();
        internal readonly List<Component> components = new();
        internal bool persistent;

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            Scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);

        /// <summary>
        /// Only the flag changes; Unity would also call OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        internal static void LoadScene() => Scene.RemoveAll(obj => !obj.persistent && obj.hideFlags == HideFlags.None);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs the new component's Awake at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even when the object is inactive; Unity waits until the object first
            // becomes active.
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        /// <summary>
        /// A plain stored value; in Unity, position is in world space and moves with the parent.
        /// </summary>
        public Vector3 position { get; set; }
    }

    public class RectTransform : Transform
    {
    }

    public static class Resources
    {
        /// <summary>The assets the game ships, by folder.</summary>
        internal static readonly List<(string Path, Object Asset)> Assets = new();

        public static T[] LoadAll<T>(string path) where T : Object =>
            Assets.Where(asset => asset.Path.StartsWith(path, StringComparison.Ordinal)).Select(asset => asset.Asset).OfType<T>().ToArray();
    }

    public static class Random
    {
        private static System.Random random = new();

        /// <summary>
        /// Never reaches 1 here, while Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)random.NextDouble();

        public static void InitState(int seed) => random = new System.Random(seed);

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : random.Next(minInclusive, maxExclusive);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color red => new(1f, 0f, 0f);
        public static Color green => new(0f, 1f, 0f);
        public static Color blue => new(0f, 0f, 1f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        public string text;

        /// <summary>
        /// Returns the stored text as is; Unity Localization looks the string up for the current
        /// locale.
        /// </summary>
        public string GetLocalizedString() => text;
    }
}

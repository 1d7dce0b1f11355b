// Stand-in for UnityEngine: game objects holding components, without a renderer or a frame loop.
// AddComponent runs the component's Awake; the scene is every active game object.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>A copy of the game object with a copy of each component, named as Unity names clones.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(original.activeSelf);
            copy.transform.position = original.transform.position;
            foreach (var c in original.components)
            {
                // MemberwiseClone leaves reference fields such as lists and arrays shared between
                // original and copy, while Unity's Instantiate gives the clone its own copies of
                // serialized fields; no Awake runs on the copy either, unlike Unity for an active
                // clone.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            return copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            // A GameObject passed here stays as it is, while Unity destroys it together with its
            // components.
            if (obj is Component c) c.gameObject.components.Remove(c);
        }

        public static T[] FindObjectsOfType<T>() =>
            GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
        }

        /// <summary>
        /// Activating runs no Awake here; Unity wakes an object's components the first time it
        /// becomes active.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type type)
        {
            var c = (Component)System.Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeSelf)
                type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Game objects here have no children, so this is the object's own components.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().ToArray();
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Sprite : Object { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x, y, z);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    /// <summary>Colours by property name, and the shader keywords turned on.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors;
        private readonly HashSet<string> keywords;

        public Material(string name, Dictionary<string, Color> colors)
        {
            this.name = name;
            this.colors = colors;
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) => colors.ContainsKey(property);
        public Color GetColor(string property) => colors[property];
        public void SetColor(string property, Color color) { colors[property] = color; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }

    /// <summary>materials hands out this renderer's own copies of the shared materials and takes them back when assigned.</summary>
    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];

        public Material[] materials
        {
            get => sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
            set => sharedMaterials = value;
        }
    }
}

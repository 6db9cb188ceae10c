// Stand-in for the Unity engine (UnityEngine), which can't be had here: not rebuilt, only the
// members the plugin and the other stand-ins call. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public class Object
    {
        private static readonly List<GameObject> scene = new List<GameObject>();

        public string name { get; set; }

        /// <summary>A world copy: Unity's copy of the whole hierarchy, placed in the scene.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            scene.Add(copy);
            return copy;
        }

        /// <summary>
        /// Only objects placed with Instantiate are found here; Unity also finds objects made with
        /// new GameObject, such as plugin and _GameMain objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            scene.SelectMany(obj => obj.GetComponentsInChildren<T>()).ToArray();

        /// <summary>
        /// Runs OnDestroy and removes the object at once; Unity defers destruction until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            IEnumerable<Component> components = gameObject != null ? gameObject.GetComponentsInChildren<Component>() : new[] { (Component)obj };
            foreach (Component component in components)
            {
                component.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            }
            if (gameObject != null)
            {
                scene.Remove(gameObject);
            }
            else
            {
                ((Component)obj).gameObject.components.Remove((Component)obj);
            }
        }

        /// <summary>
        /// Copies as Unity does: a new hierarchy with new components; serialized data copied by
        /// value; references inside the hierarchy pointed at the copies; assets shared.
        /// </summary>
        internal static GameObject Copy(GameObject original)
        {
            var copies = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyTree(original, copies);
            foreach (Component component in copy.GetComponentsInChildren<Component>().Where(c => !(c is Transform)))
            {
                CopyFields(component, component.GetType(), copies);
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<object, object> copies)
        {
            var copy = new GameObject(original.name);
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.rotation = original.transform.rotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component component in original.components.Skip(1))
            {
                var componentCopy = (Component)component.MemberwiseClone();
                componentCopy.gameObject = copy;
                copy.components.Add(componentCopy);
                copies[component] = componentCopy;
            }
            foreach (Transform child in original.transform.children)
            {
                CopyTree(child.gameObject, copies).transform.SetParent(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(object target, Type type, Dictionary<object, object> copies)
        {
            for (; type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(target, CopyValue(field.GetValue(target), copies));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> copies)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || value is Delegate)
            {
                return value;
            }
            if (copies.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Object)
            {
                // Outside the hierarchy: an asset or another prefab, shared.
                return value;
            }
            object copy;
            if (value is Array array)
            {
                Array arrayCopy = (Array)array.Clone();
                for (int i = 0; i < array.Length; i++)
                {
                    arrayCopy.SetValue(CopyValue(array.GetValue(i), copies), i);
                }
                copy = arrayCopy;
            }
            else if (value is IList list)
            {
                IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                {
                    listCopy.Add(CopyValue(item, copies));
                }
                copy = listCopy;
            }
            else
            {
                copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                CopyFields(copy, value.GetType(), copies);
            }
            if (!value.GetType().IsValueType)
            {
                copies[value] = copy;
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Only Awake is invoked; Unity also calls OnEnable and later Start, which never run in
            // this stub.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1, 1, 1);

        public Vector3 position
        {
            // Only parent positions are added, so parent rotation and scale are ignored, unlike
            // Unity's world position.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public int childCount => children.Count;

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];

        public Transform Find(string name) => children.FirstOrDefault(child => child.gameObject.name == name);
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Writes to the console; Unity's print goes to Debug.Log.
        /// </summary>
        public static void print(object message) => Console.WriteLine(message);
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];

        public Material sharedMaterial
        {
            get => materials.FirstOrDefault();
            set => materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material material { set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class Texture : Object { }

    public class Sprite : Object { }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
        }

        internal Material(string name) { this.name = name; }

        public void SetTexture(string property, Texture texture)
        {
            // Only "_MainTex" is stored and any other property name is ignored, while Unity keeps
            // every texture property of the shader.
            if (property == "_MainTex") mainTexture = texture;
        }

        public void SetTextureScale(string property, Vector2 scale)
        {
            if (property == "_MainTex") mainTextureScale = scale;
        }
    }

    /// <summary>
    /// The art is missing, so a bundle is a blank placeholder: a text that lists its assets, one a
    /// line, as "Material name", "Texture name" or "GameObject name parts...", where a part is a
    /// component type, or "child/Type" for a component on a child of that name.
    /// </summary>
    public class AssetBundle : Object
    {
        internal readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        internal AssetBundle(string text)
        {
            foreach (string line in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                assets[words[1]] = words[0] == "Material" ? new Material(words[1]) { mainTexture = new Texture { name = words[1] } }
                    : words[0] == "Texture" ? new Texture { name = words[1] }
                    : Build(words[1], words.Skip(2));
            }
        }

        /// <summary>A blank prefab: the parts named, and a blank material on each renderer.</summary>
        private static GameObject Build(string name, IEnumerable<string> parts)
        {
            var prefab = new GameObject(name);
            foreach (string[] part in parts.Select(p => p.Split('/')))
            {
                GameObject owner = prefab;
                if (part.Length == 2)
                {
                    owner = prefab.transform.Find(part[0])?.gameObject;
                    if (owner == null)
                    {
                        owner = new GameObject(part[0]);
                        owner.transform.SetParent(prefab.transform);
                    }
                }
                Type type = typeof(AssetBundle).Assembly.GetTypes().First(t => t.Name == part.Last());
                if (owner.AddComponent(type) is Renderer renderer)
                {
                    renderer.sharedMaterial = new Material(name + "_" + owner.name);
                }
            }
            return prefab;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            assets.TryGetValue(name, out Object asset) ? asset as T : null;

        /// <summary>
        /// The flag is ignored: this stub only forgets its asset list, whereas Unity with true also
        /// destroys the objects already loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            assets.Clear();
        }
    }
}

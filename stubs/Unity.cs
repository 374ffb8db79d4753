// Stand-in for the Unity engine (UnityEngine) and its UI module (UnityEngine.UI): game objects with
// components and a transform tree, as plain objects; nothing is drawn.
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";
    }

    public class Sprite : Object { }

    public class Material : Object { }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Writes the same console line as Log, with nothing marking it as a warning, unlike Unity,
        /// which logs it as a warning.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public int layer;
        public bool activeSelf { get; private set; } = true;

        /// <summary>The first component is always the Transform, or the RectTransform in its place.</summary>
        public Transform transform => (Transform)_components[0];

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
                AddComponent(type);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>As the engine does, the new component's Awake runs at once.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            // Awake runs here even when the game object is inactive, while Unity holds Awake back
            // until the object is active.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return Array.Empty<T>();
            IEnumerable<T> found = _components.OfType<T>();
            for (int i = 0; i < transform.childCount; i++)
                found = found.Concat(transform.GetChild(i).gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class CanvasRenderer : Component { }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new();
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            _parent._children.Remove(this);
            // With no parent this throws here, while in Unity a root object moves to the front of
            // the scene's root objects.
            _parent._children.Insert(0, this);
        }

        /// <summary>Each step of a path such as "root/Panel" names a child of the one before.</summary>
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
                found = found?._children.Find(child => child.name == part);
            return found;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
    }

    public class Image : Graphic
    {
        public Sprite sprite, overrideSprite;
        public int type;
        public bool preserveAspect, fillCenter;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Shadow : MonoBehaviour
    {
        /// <summary>
        /// Both effect fields start at zero here, while Unity's Shadow starts with a
        /// half-transparent black color and a distance of (1, -1).
        /// </summary>
        public Color effectColor;
        public Vector2 effectDistance;
        public bool useGraphicAlpha = true;
    }

    public class Outline : Shadow { }
}

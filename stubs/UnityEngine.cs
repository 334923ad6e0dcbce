// Stand-in for UnityEngine, the game engine: a plain object model with no rendering, holding
// the members that the plug-ins and the example host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name { get; set; }

        /// <summary>False when null or destroyed, as the engine answers.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        /// <summary>A GameObject leaves its parent and is destroyed with its children and components.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is GameObject o) o.transform.SetParent(null, false);
            if (obj is Component c) c.gameObject.components.Remove(c);
            obj.Destroy();
        }

        internal virtual Object Copy() => (Object)MemberwiseClone();

        internal virtual void Destroy() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            // Unity also lists the Transform among a GameObject's components, so
            // GetComponent<Transform>() finds it there. This stub keeps the transform out of the
            // components list, so that call gives null.
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Adds the component and, as the engine does, calls a MonoBehaviour's Awake.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            // Unity holds back Awake until the object is active and also sends OnEnable. This stub
            // calls Awake at once, even on an inactive object.
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy(includeInactive).SelectMany(o => o.components.OfType<T>()).ToArray();

        IEnumerable<GameObject> Hierarchy(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return Enumerable.Empty<GameObject>();
            return new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.Hierarchy(includeInactive)));
        }

        /// <summary>A copy with copies of its components and children, as Instantiate makes.</summary>
        internal override Object Copy()
        {
            // Unity appends "(Clone)" to the name of an instantiated object; this stub keeps the
            // original name.
            GameObject copy = new GameObject(name) { layer = layer, tag = tag, activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in components)
            {
                // Unity points a clone's serialized references to objects inside the copied
                // hierarchy at their copies. This memberwise clone leaves them pointing at the
                // original's objects.
                Component clone = (Component)component.Copy();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children)
                ((GameObject)child.gameObject.Copy()).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void Destroy()
        {
            foreach (Component component in components) component.Destroy();
            foreach (Transform child in transform.children) child.gameObject.Destroy();
            base.Destroy();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        internal override void Destroy()
        {
            Send("OnDestroy");
            base.Destroy();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parent;

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform GetChild(int index) => children[index];

        /// <summary>Keeps the local position, rotation and scale: the callers pass false for worldPositionStays.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    /// <summary>Mesh data, copied on every get and set as the engine does.</summary>
    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color[] colorArray = new Color[0];
        int[] triangleArray = new int[0];

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])value.Clone(); }
        public int[] triangles { get => (int[])triangleArray.Clone(); set => triangleArray = (int[])value.Clone(); }
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            Bounds box = new Bounds(vertexArray.FirstOrDefault(), Vector3.zero);
            foreach (Vector3 vertex in vertexArray) box.Encapsulate(vertex);
            bounds = box;
        }

        /// <summary>Normals feed only the renderer, which this stand-in does not have.</summary>
        public void RecalculateNormals() { }

        /// <summary>Tangents feed only the renderer, which this stand-in does not have.</summary>
        public void RecalculateTangents() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component { }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; }
    }

    public sealed class Material : Object { }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Sprite : Object
    {
        Sprite() { }

        public Rect rect { get; private set; }

        /// <summary>The texture and pivot matter only when the sprite is drawn, which this stand-in never does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    /// <summary>
    /// Unity's graphicsDeviceType is read-only; here it has a setter.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>A client with a graphics device; a test may set Null, as on a headless server.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

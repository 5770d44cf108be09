// Stand-in for Unity's object model (UnityEngine): objects that compare equal to null once
// destroyed, game objects with components and a transform hierarchy, Instantiate, activation with
// Awake/OnEnable/OnDisable, and the Start/Update calls that the game stand-in's frame loop makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Every object not yet destroyed: what FindObjectsOfTypeAll searches.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string _name = "";

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, Quaternion.identity);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, position, rotation);

        /// <summary>A live copy, placed before it wakes when a position is given.</summary>
        private static T Copy<T>(T original, Vector3? position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = GameObject.Clone(source, null);
            copy.name = source.name + "(Clone)";
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation;
            }
            copy.ActivateIfNeeded();
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        /// <summary>Destroys at once: a component leaves its object, an object leaves its parent.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens here at once, so the object compares equal to null right after
            // this call. Unity waits until after the current Update loop to destroy it.
            if (obj == null) return;
            if (obj is GameObject go)
            {
                GameObject.Notify(go.ActiveTree(), "OnDisable");
                GameObject.Notify(go.Tree().ToList(), "OnDestroy");
                go.transform.SetParent(null, false);
                foreach (GameObject part in go.Tree()) part.MarkDestroyed();
                return;
            }
            if (obj is Component c)
            {
                // A component destroyed on its own gets only OnDisable here, never OnDestroy,
                // which Unity also sends.
                if (c is Behaviour b && c.gameObject.activeInHierarchy && b.enabled) b.Send("OnDisable");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>
        /// The body is empty and there are no scene loads here. In Unity, this moves the object
        /// into a separate scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        /// <summary>Active objects of the running scene only.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<Component>().Where(c => !c.gameObject.isAsset && c.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    public static class Resources
    {
        /// <summary>Everything loaded: inactive objects, prefabs and other assets too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        private bool _active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AddComponentInternal(typeof(Transform));
        }

        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            AddComponentInternal(transformType);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>A prefab: Instantiate makes live copies of it, and it runs nothing itself.</summary>
        internal static GameObject Asset(string name)
        {
            GameObject go = new GameObject(name);
            go.isAsset = true;
            return go;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // Every shape except Quad gets unit-cube bounds, and every shape except Cube gets a
            // MeshCollider. No MeshFilter is added. In Unity, Plane is 10 by 10 units, Capsule and
            // Cylinder are 2 tall, Sphere gets a SphereCollider, and Capsule and Cylinder get
            // CapsuleColliders.
            go.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one);
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = AddComponentInternal(type);
            if (activeInHierarchy && !isAsset && !InAsset()) c.Wake();
            return c;
        }

        private Component AddComponentInternal(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();

        public void SetActive(bool value)
        {
            if (_active == value) return;
            List<GameObject> wasActive = ActiveTree();
            _active = value;
            if (isAsset || InAsset()) return;
            if (value) ActivateIfNeeded();
            else Notify(wasActive, "OnDisable");
        }

        internal bool InAsset() => transform.parent != null && (transform.parent.gameObject.isAsset || transform.parent.gameObject.InAsset());

        internal void ActivateIfNeeded()
        {
            foreach (GameObject go in ActiveTree())
            {
                foreach (Component c in go.components.ToList()) c.Wake();
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.Children.ToList())
            {
                foreach (GameObject go in child.gameObject.Tree()) yield return go;
            }
        }

        internal List<GameObject> ActiveTree() => Tree().Where(g => g.activeInHierarchy).ToList();

        internal static void Notify(List<GameObject> objects, string message)
        {
            foreach (GameObject go in objects)
            {
                foreach (Behaviour b in go.components.OfType<Behaviour>().ToList())
                {
                    if (b.enabled || message == "OnDestroy") b.Send(message);
                }
            }
        }

        internal void MarkDestroyed()
        {
            foreach (Component c in components)
            {
                c.destroyed = true;
                Live.Remove(c);
            }
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>Copies the object and its children; references inside the copy point into it.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, parent, map);
            foreach (Object o in map.Values)
            {
                if (o is Component c) c.Remap(map);
            }
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name, source.transform.GetType());
            copy._active = source._active;
            copy.layer = source.layer;
            map[source] = copy;
            source.transform.CopyTo(copy.transform);
            map[source.transform] = copy.transform;
            foreach (Component c in source.components.Skip(1))
            {
                Component cc = c.CloneFor(copy);
                copy.components.Add(cc);
                map[c] = cc;
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in source.transform.Children) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Wake()
        {
        }

        internal Component CloneFor(GameObject owner)
        {
            // Every field is copied, including private ones, and only direct Object fields are
            // remapped into the copy. Unity's Instantiate copies only serialized fields, and it
            // also remaps references held in arrays and lists.
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.destroyed = false;
            Live.Add(copy);
            copy.OnCloned();
            return copy;
        }

        /// <summary>Gives a copy its own state where the game keeps it per object.</summary>
        protected virtual void OnCloned()
        {
        }

        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out Object mapped))
                        f.SetValue(this, mapped);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _awake;
        internal bool started;
        /// <summary>
        /// Setting this only stores the flag and sends nothing. In Unity, changing enabled on an
        /// active object calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;

        internal override void Wake()
        {
            if (!_awake)
            {
                _awake = true;
                Send("Awake");
            }
            if (enabled) Send("OnEnable");
        }

        protected override void OnCloned()
        {
            _awake = false;
            started = false;
        }

        /// <summary>Calls the message method of that name, as Unity does, whatever its access.</summary>
        internal void Send(string message)
        {
            string key = GetType().FullName + "." + message;
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = GetType(); method == null && t != typeof(Behaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            method?.Invoke(this, null);
        }

        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => Children.Count;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored, so the local position is kept and the world position
            // changes. Unity's default keeps the world position instead.
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        /// <summary>
        /// Only direct children are matched by exact name. Unity also accepts a path of child names
        /// separated by slashes.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal virtual void CopyTo(Transform copy)
        {
            copy.localPosition = localPosition;
            copy.localRotation = localRotation;
            copy.localScale = localScale;
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public class MeshCollider : Collider
    {
    }

    public class Renderer : Component
    {
        internal Bounds localBounds;
        private Material _material;
        private bool _ownMaterial;
        public Material sharedMaterial { get => _material; set { _material = value; _ownMaterial = false; } }

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!_ownMaterial)
                {
                    _material = _material != null ? new Material(_material) : new Material(Shader.Find("Standard"));
                    _ownMaterial = true;
                }
                return _material;
            }
            set => sharedMaterial = value;
        }

        /// <summary>World-space box around the mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? localBounds.min.x : localBounds.max.x, (i & 2) == 0 ? localBounds.min.y : localBounds.max.y, (i & 4) == 0 ? localBounds.min.z : localBounds.max.z);
                    Vector3 world = transform.TransformPoint(corner);
                    min = Vector3.Min(min, world);
                    max = Vector3.Max(max, world);
                }
                Bounds b = new Bounds();
                b.SetMinMax(min, max);
                return b;
            }
        }

        protected override void OnCloned()
        {
            _ownMaterial = false;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader, whatever the name. Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string shaderName) => new Shader { name = shaderName };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            _properties["_MainTex"] = null;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Texture mainTexture { get => GetProperty("_MainTex") as Texture; set => _properties["_MainTex"] = value; }
        /// <summary>
        /// This only knows _MainTex and the properties set on this material. Unity answers from the
        /// shader's property list.
        /// </summary>
        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public void SetTextureScale(string property, Vector2 scale) => _properties[property + "_Scale"] = scale;
        public void SetTextureOffset(string property, Vector2 offset) => _properties[property + "_Offset"] = offset;
        public void SetVector(string property, Vector4 value) => _properties[property] = value;
        internal object GetProperty(string property) => _properties.TryGetValue(property, out object value) ? value : null;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// The array is kept whatever its length. Unity rejects an array smaller than width times
        /// height.
        /// </summary>
        public void SetPixels(Color[] colors) => _pixels = colors;

        /// <summary>
        /// This does nothing here. Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>Reads a PNG or JPEG header: true with the image's size, false for anything else.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only the size is read from the header, and the pixels are left unchanged. Unity
            // decodes the whole image into the texture.
            if (data == null || data.Length < 24) return false;
            if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G' && data[12] == 'I' && data[13] == 'H')
            {
                width = BigEndian(data, 16, 4);
                height = BigEndian(data, 20, 4);
                return width > 0 && height > 0;
            }
            if (data[0] != 0xFF || data[1] != 0xD8) return false;
            for (int i = 2; i + 9 < data.Length;)
            {
                if (data[i] != 0xFF) return false;
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xC3)
                {
                    height = BigEndian(data, i + 5, 2);
                    width = BigEndian(data, i + 7, 2);
                    return width > 0 && height > 0;
                }
                i += 2 + BigEndian(data, i + 2, 2);
            }
            return false;
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset + i];
            return value;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// The rect, pivot and pixelsPerUnit are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only these two names are known, and any other name gives -1. Unity looks names up in the
        /// project's layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "Default" ? 0 : layerName == "piece" ? 10 : -1;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public enum KeyCode
    {
        None,
        Escape,
        E
    }

    /// <summary>Keys pressed this frame, set by the game stand-in from its typed actions.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> PressedThisFrame = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => PressedThisFrame.Contains(key);
    }
}

// UnityEngine.cs - stand-in for the Unity engine, which no registry serves.
//
// Only the members that the plug-in, the game stand-in and the example call, doing what
// they rely on: the object model (components, Awake once an object is first active in
// the hierarchy, deep Instantiate, DestroyImmediate, FindObjectsOfType), transforms and
// the world bounds of a renderer, and meshes, materials, shaders and textures that keep
// what is set on them. Nothing is drawn and no asset bundle is read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int m_id = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        public int GetInstanceID() { return m_id; }

        // A member-wise copy with an identity of its own.
        internal Object Copy()
        {
            Object o = (Object)MemberwiseClone();
            o.m_id = ++s_nextId;
            return o;
        }

        internal virtual void Destroy() { m_destroyed = true; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Equals here is reference identity, so a destroyed object does not equal null through
        /// Equals, unlike Unity, whose Equals follows the same destroyed-is-null rule as ==.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return m_id; }

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            // Local values are kept either way; the plug-in only passes false.
            GameObject copy = original.CopyTree(parent);
            copy.name = original.name + "(Clone)";
            copy.Wake();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.CopyTree(null);
            copy.name = original.name + "(Clone)";
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.Wake();
            return copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.Destroy();
        }

        // There are no scenes to unload here, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.s_all)
                if (go.activeInHierarchy)
                    foreach (Component c in go.m_components)
                        if (type.IsInstanceOfType(c)) found.Add(c);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            s_all.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return m_active; } }

        public bool activeInHierarchy
        {
            get { return m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            m_active = value;
            Wake();
        }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T) return (T)(object)c;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too here, while Unity's GetComponentInParent without
            // includeInactive returns only components on active objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        // Calls the named method on every MonoBehaviour below that is active: one frame's worth.
        public void BroadcastMessage(string methodName)
        {
            // With no method of that name nothing happens here, whereas Unity's BroadcastMessage,
            // whose default option is RequireReceiver, logs an error.
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>())
                mb.Call(methodName);
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (c is T) found.Add((T)(object)c);
            foreach (Transform child in transform.m_children)
                child.gameObject.Collect(found, includeInactive);
        }

        // A new GameObject and Transform per node; every other component a member-wise copy.
        internal GameObject CopyTree(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy.m_active = m_active;
            copy.layer = layer;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.Attach(parent);
            foreach (Component c in m_components)
            {
                if (c is Transform) continue;
                // Fields of the copy that hold arrays, lists or references point at the same
                // objects as the original's, and references into the copied tree are not
                // redirected to the clones; Unity's Instantiate copies serialized fields and
                // remaps such references to the new objects.
                Component cc = (Component)c.Copy();
                cc.m_awake = false;
                copy.Attach(cc);
            }
            foreach (Transform child in transform.m_children)
                child.gameObject.CopyTree(copy.transform);
            return copy;
        }

        // Runs Awake once on each MonoBehaviour that is now active in the hierarchy, parents first.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || mb.m_awake) continue;
                mb.m_awake = true;
                // Only Awake is called; OnEnable and Start never run in this stub, unlike Unity,
                // which calls OnEnable on activation and Start before the first Update.
                mb.Call("Awake");
            }
            foreach (Transform child in transform.m_children.ToArray())
                child.gameObject.Wake();
        }

        internal override void Destroy()
        {
            base.Destroy();
            foreach (Component c in m_components) c.m_destroyed = true;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Destroy();
            transform.Attach(null);
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }

        internal override void Destroy()
        {
            base.Destroy();
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform()
        {
            localRotation = Quaternion.identity;
            localScale = Vector3.one;
        }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; }
        public Vector3 localScale { get; set; }
        public Transform parent { get { return m_parent; } }
        public Vector3 position { get { return TransformPoint(Vector3.zero); } }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // Local values are kept either way; the plug-in only passes false.
            Attach(parent);
            gameObject.Wake();
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
                if (t == parent) return true;
            return false;
        }

        internal void Attach(Transform parent)
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
        }

        // A local point through scale, rotation and position of this node and every parent.
        internal Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return m_parent != null ? m_parent.TransformPoint(p) : p;
        }
    }

    public class MonoBehaviour : Component
    {
        // Calls an instance method of that name, public or private, declared on this type or a base.
        internal void Call(string methodName)
        {
            const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(methodName, any, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // DoNotWrapExceptions lets an exception from Awake or Update escape to the caller,
                // such as AddComponent or BroadcastMessage, whereas Unity logs it and carries on.
                m.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    public class Renderer : Component
    {
        public Renderer()
        {
            enabled = true;
            sharedMaterials = new Material[0];
        }

        public bool enabled { get; set; }
        public Material[] sharedMaterials { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }

        // The world box of the MeshFilter's mesh bounds under the whole transform chain.
        public Bounds bounds
        {
            get
            {
                MeshFilter mf = gameObject.GetComponent<MeshFilter>();
                Bounds local = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default(Bounds);
                Vector3 min = local.min, max = local.max;
                Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LODGroup : Component { }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class Mesh : Object
    {
        private List<Vector3> m_vertices = new List<Vector3>();
        private List<Vector3> m_normals = new List<Vector3>();
        private readonly Dictionary<int, List<Vector2>> m_uvs = new Dictionary<int, List<Vector2>>();
        private readonly List<int[]> m_triangles = new List<int[]>();

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get { return m_triangles.Count; }
            set
            {
                while (m_triangles.Count < value) m_triangles.Add(new int[0]);
                if (m_triangles.Count > value) m_triangles.RemoveRange(value, m_triangles.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) { m_vertices = new List<Vector3>(inVertices); }
        public void SetNormals(List<Vector3> inNormals) { m_normals = new List<Vector3>(inNormals); }
        public Vector3[] normals { get { return m_normals.ToArray(); } }
        public void SetUVs(int channel, List<Vector2> uvs) { m_uvs[channel] = new List<Vector2>(uvs); }
        /// <summary>
        /// The bounds stay as they were here, while Unity's SetTriangles recalculates them by
        /// default; Unity also rejects indices beyond the vertex count, which this stub does not
        /// check.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { m_triangles[submesh] = (int[])triangles.Clone(); }
        public int[] GetTriangles(int submesh) { return (int[])m_triangles[submesh].Clone(); }

        // Tangents only feed shading, and nothing is drawn here.
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (m_vertices.Count == 0) { bounds = default(Bounds); return; }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        private static readonly List<Shader> s_made = new List<Shader>();
        private readonly (string name, ShaderPropertyType type)[] m_properties;

        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            m_properties = properties;
            s_made.Add(this);
        }

        /// <summary>
        /// Only shaders made through this stub's public constructor can be found, with the latest
        /// of a name winning; Unity has no such constructor, and its Find looks up shaders included
        /// in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            return s_made.FindLast(delegate(Shader s) { return s.name == name; });
        }

        public int GetPropertyCount() { return m_properties.Length; }
        public string GetPropertyName(int propertyIndex) { return m_properties[propertyIndex].name; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return m_properties[propertyIndex].type; }

        internal bool Has(string property)
        {
            return Array.Exists(m_properties, delegate((string name, ShaderPropertyType type) p) { return p.name == property; });
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_values = new Dictionary<string, object>();
            shaderKeywords = new string[0];
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_values = new Dictionary<string, object>(source.m_values);
            shaderKeywords = (string[])source.shaderKeywords.Clone();
        }

        public Shader shader { get; set; }
        public string[] shaderKeywords { get; set; }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public bool HasProperty(string name) { return shader != null && shader.Has(name); }
        public void SetFloat(string name, float value) { m_values[name] = value; }
        public void SetColor(string name, Color value) { m_values[name] = value; }
        public void SetTexture(string name, Texture value) { m_values[name] = value; }
        public float GetFloat(string name) { return Get<float>(name); }
        public Color GetColor(string name) { return Get<Color>(name); }
        public Vector4 GetVector(string name) { return Get<Vector4>(name); }
        public Texture GetTexture(string name) { return Get<Texture>(name); }

        /// <summary>
        /// A property never set reads as zero, black or null here, whereas Unity returns the value
        /// the shader declares as its default.
        /// </summary>
        private T Get<T>(string name)
        {
            object value;
            return m_values.TryGetValue(name, out value) && value is T ? (T)value : default(T);
        }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        /// <summary>
        /// The format, mip-chain and linear flags are ignored and pixels keep full float precision;
        /// in Unity an RGBA32 texture holds 8 bits a channel, so GetPixels returns values rounded
        /// to steps of 1/255.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        public void SetPixels(Color[] colors) { m_pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }

        // Uploads to the graphics card in the engine; the pixels are already kept here.
        public void Apply() { }
    }

    public class AssetBundle : Object
    {
        private AssetBundle() { }

        // The engine's bundle format is not read here, so no bundle ever loads.
        public static AssetBundle LoadFromFile(string path) { return null; }

        public T LoadAsset<T>(string name) where T : Object { return null; }
    }

    public static class LayerMask
    {
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "piece", 10 }, { "character_trigger", 14 },
        };

        /// <summary>
        /// Only the three names in the table resolve; Unity reads the project's layer settings, and
        /// there as here an undefined name gives -1.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            int layer;
            return s_layers.TryGetValue(layerName, out layer) ? layer : -1;
        }
    }

    public static class ColorUtility
    {
        // "#rrggbb" or "#rrggbbaa".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default(Color);
            uint v;
            // Unity also accepts the short #rgb and #rgba forms and colour names such as red,
            // which all fail here.
            if (htmlString == null || (htmlString.Length != 7 && htmlString.Length != 9) || htmlString[0] != '#'
                || !uint.TryParse(htmlString.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v))
                return false;
            if (htmlString.Length == 7) v = v << 8 | 0xff;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xff) / 255f, (v >> 8 & 0xff) / 255f, (v & 0xff) / 255f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1f); } }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public Vector3 normalized
        {
            get { float m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public override string ToString() { return ToString("F1"); }

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture)
                + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1}, {3:F1})", x, y, z, w);
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        // Degrees about z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(new Vector3(0f, 1f, 0f), y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(new Vector3(0f, 0f, 1f), z);
        }

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Bounds
    {
        private Vector3 m_center, m_extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_center = center;
            m_extents = size * 0.5f;
        }

        public Vector3 center { get { return m_center; } }
        public Vector3 size { get { return m_extents * 2f; } }
        public Vector3 min { get { return m_center - m_extents; } }
        public Vector3 max { get { return m_center + m_extents; } }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            lo = new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z));
            hi = new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z));
            m_center = (lo + hi) * 0.5f;
            m_extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off, On }

    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

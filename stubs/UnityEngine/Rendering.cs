// Stand-in for the Unity engine's rendering components (Renderer, Material, Shader, Mesh, Light, Camera, ...).
// Not the real Unity engine: nothing is drawn; materials and renderers only keep the values set on them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        // Any name gives a shader (the same one each time for a name).
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            lock (shaders)
            {
                if (!shaders.TryGetValue(name, out Shader s))
                {
                    // Unity's Shader.Find returns null for a name it does not know; this stub
                    // makes and keeps a new shader for any non-null name.
                    s = new Shader { name = name };
                    shaders[name] = s;
                }
                return s;
            }
        }

        // Stable per name for the whole run.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name ?? "", out int id))
                {
                    id = ids.Count + 1;
                    ids[name ?? ""] = id;
                }
                return id;
            }
        }
    }

    public class Material : Object
    {
        // The properties every stand-in shader has, with their defaults.
        private static readonly string[] ColorProperties = { "_Color", "_BaseColor", "_EmissionColor" };

        private static Material defaultMaterial;

        internal static Material DefaultMaterial
        {
            get
            {
                if (defaultMaterial == null)
                {
                    defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
                }
                return defaultMaterial;
            }
        }

        internal static void ResetDefault() => defaultMaterial = null;

        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            colors[Shader.PropertyToID("_Color")] = Color.white;
            colors[Shader.PropertyToID("_BaseColor")] = Color.white;
            colors[Shader.PropertyToID("_EmissionColor")] = Color.black;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            hideFlags = source.hideFlags;
            colors = new Dictionary<int, Color>(source.colors);
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID)
        {
            foreach (string p in ColorProperties)
            {
                if (Shader.PropertyToID(p) == nameID)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        // Nothing is rendered and nothing reads keywords back, so enabling one changes nothing here.
        public void EnableKeyword(string keyword)
        {
        }
    }

    /// <summary>
    /// Holds colours only; Unity's MaterialPropertyBlock also takes floats, vectors, matrices and
    /// textures.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void Clear() => colors.Clear();
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        // The instance that 'material' made for this renderer (not copied by Instantiate).
        [NonSerialized] private Material m_Instance;
        [NonSerialized] private MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // As in Unity: the first read makes a copy of the shared material for this renderer alone.
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared is null)
                {
                    return null;
                }
                if (!ReferenceEquals(shared, m_Instance))
                {
                    m_Instance = new Material(shared) { name = shared.name + " (Instance)" };
                    sharedMaterial = m_Instance;
                }
                return m_Instance;
            }
            set
            {
                sharedMaterial = value;
                m_Instance = value;
            }
        }

        // World AABB of the mesh bounds (a unit box when there is no mesh) through the transform.
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
                Bounds local = filter != null && filter.sharedMesh != null
                    ? filter.sharedMesh.bounds
                    : new Bounds(Vector3.zero, Vector3.one);
                return Physics.WorldBounds(transform, local.center, local.size);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_Block != null)
            {
                foreach (var pair in m_Block.colors)
                {
                    properties.colors[pair.Key] = pair.Value;
                }
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_Block = null;
                return;
            }
            m_Block = new MaterialPropertyBlock();
            foreach (var pair in properties.colors)
            {
                m_Block.colors[pair.Key] = pair.Value;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class Camera : Behaviour
    {
        // The first live, enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Object o in Live.ToArray())
                {
                    if (o is Camera c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"))
                    {
                        return c;
                    }
                }
                return null;
            }
        }
    }
}

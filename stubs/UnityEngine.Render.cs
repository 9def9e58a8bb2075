// Stand-in for the Unity engine (UnityEngine): rendering data. Meshes, materials, textures and
// renderers hold their data and answer questions about it (bounds, properties, line points), but
// nothing is drawn. Shader.Find keeps a registry by name; textures decode only the image size.
// Engine components keep their state in private non-readonly fields so Instantiate copies it.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum CullMode
    {
        Off,
        Front,
        Back
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    // Only the cube is made here: it is the one primitive the plug-in asks for.
    public enum PrimitiveType
    {
        Cube = 3
    }

    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public enum LineTextureMode
    {
        Stretch,
        Tile,
        DistributePerSegment,
        RepeatPerSegment
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum SkinQuality
    {
        Auto,
        Bone1,
        Bone2,
        Bone4
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20
    }

    public struct BoneWeight
    {
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Color[] m_colors = new Color[0];
        // UV channels 0..7; a null channel is unset.
        Vector2[][] m_uvs = new Vector2[8][];
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        // One index array per submesh; arrays are replaced, never changed in place, so copies
        // made by Instantiate may share them.
        int[][] m_submeshes = { new int[0] };
        Bounds m_bounds;
        bool m_readable = true;
        IndexFormat m_indexFormat = IndexFormat.UInt16;

        public Mesh()
        {
            name = "";
        }

        public bool isReadable
        {
            get { return m_readable; }
        }

        public IndexFormat indexFormat
        {
            get { return m_indexFormat; }
            set { m_indexFormat = value; }
        }

        public int vertexCount
        {
            get { return m_vertices.Length; }
        }

        public Bounds bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        // The engine hands out copies of its arrays, so changing a returned array changes nothing.
        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            // As in the engine, the bounds stay as they were until RecalculateBounds.
            set { m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set { m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Color[] colors
        {
            get { return (Color[])m_colors.Clone(); }
            set { m_colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        }

        public Vector2[] uv
        {
            get { return GetUVChannel(0); }
            set { SetUVChannel(0, value); }
        }

        public BoneWeight[] boneWeights
        {
            get { return (BoneWeight[])m_boneWeights.Clone(); }
            set { m_boneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }
        }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])m_bindposes.Clone(); }
            set { m_bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        }

        public int subMeshCount
        {
            get { return m_submeshes.Length; }
            set
            {
                int count = Math.Max(0, value);
                int[][] resized = new int[count][];
                for (int i = 0; i < count; i++)
                {
                    resized[i] = i < m_submeshes.Length ? m_submeshes[i] : new int[0];
                }
                m_submeshes = resized;
            }
        }

        Vector2[] GetUVChannel(int channel)
        {
            Vector2[] uvs = m_uvs[channel];
            return uvs != null ? (Vector2[])uvs.Clone() : new Vector2[0];
        }

        void SetUVChannel(int channel, Vector2[] uvs)
        {
            Vector2[][] channels = (Vector2[][])m_uvs.Clone();
            channels[channel] = uvs != null ? (Vector2[])uvs.Clone() : null;
            m_uvs = channels;
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetColors(Color[] inColors) { colors = inColors; }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUVChannel(channel, uvs.ToArray()); }

        public void SetTriangles(int[] triangles, int submesh) { SetTriangles(triangles, submesh, true); }
        public void SetTriangles(List<int> triangles, int submesh) { SetTriangles(triangles.ToArray(), submesh, true); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            CheckSubmesh(submesh);
            if (triangles != null)
            {
                foreach (int index in triangles)
                {
                    if (index < 0 || index >= m_vertices.Length)
                    {
                        throw new ArgumentException("Mesh.SetTriangles: index " + index + " is out of bounds of "
                            + m_vertices.Length + " vertices in mesh '" + name + "'");
                    }
                }
            }
            int[][] subs = (int[][])m_submeshes.Clone();
            subs[submesh] = triangles != null ? (int[])triangles.Clone() : new int[0];
            m_submeshes = subs;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        void CheckSubmesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_submeshes.Length)
            {
                throw new IndexOutOfRangeException("Mesh '" + name + "' has " + m_submeshes.Length
                    + " submesh(es); asked for " + submesh);
            }
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds();
                return;
            }
            Vector3 min = m_vertices[0];
            Vector3 max = m_vertices[0];
            for (int i = 1; i < m_vertices.Length; i++)
            {
                min = Vector3.Min(min, m_vertices[i]);
                max = Vector3.Max(max, m_vertices[i]);
            }
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            m_bounds = b;
        }

        // Area-weighted face normals summed at each vertex (vertices are not welded).
        public void RecalculateNormals()
        {
            Vector3[] sum = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    sum[a] += n;
                    sum[b] += n;
                    sum[c] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++)
            {
                sum[i] = sum[i].normalized;
            }
            m_normals = sum;
        }

        // Tangents along the direction of increasing u, with w giving the bitangent's handedness.
        public void RecalculateTangents()
        {
            Vector2[] uvs = m_uvs[0];
            int n = m_vertices.Length;
            Vector4[] result = new Vector4[n];
            if (uvs == null || uvs.Length != n)
            {
                m_tangents = result;
                return;
            }
            Vector3[] tan = new Vector3[n];
            Vector3[] bit = new Vector3[n];
            foreach (int[] tris in m_submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 e1 = m_vertices[b] - m_vertices[a];
                    Vector3 e2 = m_vertices[c] - m_vertices[a];
                    Vector2 d1 = uvs[b] - uvs[a];
                    Vector2 d2 = uvs[c] - uvs[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f)
                    {
                        continue;
                    }
                    float r = 1f / det;
                    Vector3 t = (e1 * d2.y - e2 * d1.y) * r;
                    Vector3 s = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += t; tan[b] += t; tan[c] += t;
                    bit[a] += s; bit[b] += s; bit[c] += s;
                }
            }
            for (int i = 0; i < n; i++)
            {
                Vector3 normal = i < m_normals.Length ? m_normals[i] : Vector3.zero;
                Vector3 t = (tan[i] - normal * Vector3.Dot(normal, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(normal, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_tangents = result;
        }

        // ---- built-in primitive meshes, shared as the engine shares its own ----

        static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();

        internal static Mesh Primitive(PrimitiveType type)
        {
            Mesh mesh;
            if (s_primitives.TryGetValue(type, out mesh) && mesh != null)
            {
                return mesh;
            }
            mesh = BuildCube();
            mesh.name = type.ToString();
            s_primitives[type] = mesh;
            return mesh;
        }

        // A unit cube centred on the origin: 4 vertices per face so each face has flat normals.
        static Mesh BuildCube()
        {
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            List<Vector3> v = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> t = new List<int>();
            foreach (Vector3 n in axes)
            {
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(n, u);
                int b = v.Count;
                v.Add((n - u - w) * 0.5f);
                v.Add((n + u - w) * 0.5f);
                v.Add((n + u + w) * 0.5f);
                v.Add((n - u + w) * 0.5f);
                uv.Add(new Vector2(0f, 0f));
                uv.Add(new Vector2(1f, 0f));
                uv.Add(new Vector2(1f, 1f));
                uv.Add(new Vector2(0f, 1f));
                // Wound so that Cross(b - a, c - a) points out of the face, as the engine's front faces are.
                t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            return Assemble(v, uv, t);
        }

        // A flat square in x/z (Plane, facing +y) or x/y (Quad, facing -z).
        static Mesh Assemble(List<Vector3> v, List<Vector2> uv, List<int> t)
        {
            Mesh mesh = new Mesh();
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        // The filter that made m_mesh its own copy; a copy of this component is a different
        // filter and so makes its own copy on first use of .mesh, as the engine does.
        MeshFilter m_meshOwner;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set
            {
                m_mesh = value;
                m_meshOwner = null;
            }
        }
    }

    public class Renderer : Component
    {
        bool m_enabled = true;
        Material[] m_materials = new Material[0];
        Renderer m_materialsOwner;
        ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        bool m_receiveShadows = true;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_shadowCastingMode; }
            set { m_shadowCastingMode = value; }
        }

        public bool receiveShadows
        {
            get { return m_receiveShadows; }
            set { m_receiveShadows = value; }
        }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }
                else
                {
                    m_materials = (Material[])m_materials.Clone();
                }
                m_materials[0] = value;
                m_materialsOwner = null;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set
            {
                m_materials = value != null ? (Material[])value.Clone() : new Material[0];
                m_materialsOwner = null;
            }
        }

        /// <summary>This renderer's own first material: the shared ones are copied on first use.</summary>
        public Material material
        {
            get
            {
                OwnMaterials();
                return m_materials.Length > 0 ? m_materials[0] : null;
            }
            set
            {
                sharedMaterial = value;
                m_materialsOwner = this;
            }
        }

        void OwnMaterials()
        {
            if (m_materialsOwner == this)
            {
                return;
            }
            Material[] own = new Material[m_materials.Length];
            for (int i = 0; i < own.Length; i++)
            {
                if (m_materials[i] != null)
                {
                    own[i] = new Material(m_materials[i]);
                    own[i].name = m_materials[i].name + " (Instance)";
                }
            }
            m_materials = own;
            m_materialsOwner = this;
        }

        /// <summary>The geometry's box in the renderer's own space.</summary>
        public virtual Bounds localBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                return mesh != null ? mesh.bounds : new Bounds();
            }
            // Setting the box does nothing in this stub, unlike Unity, where a box set here
            // replaces the one worked out from the mesh until ResetLocalBounds is called.
            set
            {
            }
        }

        /// <summary>World-space box holding the local box as placed by the transform.</summary>
        public virtual Bounds bounds
        {
            get
            {
                // As in the engine, a renderer on an inactive object has an empty box.
                if (transform == null || !gameObject.activeInHierarchy)
                {
                    return new Bounds();
                }
                MeshFilter filter = GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return TransformBounds(transform.localToWorldMatrix, localBounds);
            }
        }

        /// <summary>The axis-aligned box around a local box moved by a matrix.</summary>
        internal static Bounds TransformBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
            Vector3 ay = m.MultiplyVector(new Vector3(0f, e.y, 0f));
            Vector3 az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            Vector3 half = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, half * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh m_mesh;
        Transform[] m_bones = new Transform[0];
        Transform m_rootBone;
        bool m_updateWhenOffscreen;
        SkinQuality m_quality = SkinQuality.Auto;
        bool m_hasLocalBounds;
        Bounds m_localBounds;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set { m_mesh = value; }
        }

        public Transform[] bones
        {
            get { return (Transform[])m_bones.Clone(); }
            set { m_bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        }

        public Transform rootBone
        {
            get { return m_rootBone; }
            set { m_rootBone = value; }
        }

        public bool updateWhenOffscreen
        {
            get { return m_updateWhenOffscreen; }
            set { m_updateWhenOffscreen = value; }
        }

        public SkinQuality quality
        {
            get { return m_quality; }
            set { m_quality = value; }
        }

        /// <summary>The mesh's rest-pose box unless set.</summary>
        public override Bounds localBounds
        {
            get
            {
                if (m_hasLocalBounds)
                {
                    return m_localBounds;
                }
                return m_mesh != null ? m_mesh.bounds : new Bounds();
            }
            set
            {
                m_localBounds = value;
                m_hasLocalBounds = true;
            }
        }

        // Rest pose only: the box is the local box placed by this renderer's transform.
        public override Bounds bounds
        {
            get
            {
                if (transform == null || !gameObject.activeInHierarchy)
                {
                    return new Bounds();
                }
                if (m_mesh == null && !m_hasLocalBounds)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return TransformBounds(transform.localToWorldMatrix, localBounds);
            }
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        bool m_useWorldSpace = true;
        bool m_loop;
        float m_startWidth = 1f;
        float m_endWidth = 1f;
        float m_widthMultiplier = 1f;
        Color m_startColor = Color.white;
        Color m_endColor = Color.white;
        int m_numCapVertices;
        int m_numCornerVertices;
        LineAlignment m_alignment = LineAlignment.View;
        LineTextureMode m_textureMode = LineTextureMode.Stretch;

        public int positionCount
        {
            get { return m_positions.Length; }
            set
            {
                Vector3[] resized = new Vector3[Math.Max(0, value)];
                Array.Copy(m_positions, resized, Math.Min(m_positions.Length, resized.Length));
                m_positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.SetPosition index " + index
                    + " is out of bounds of " + m_positions.Length + " positions");
            }
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "LineRenderer.GetPosition index " + index
                    + " is out of bounds of " + m_positions.Length + " positions");
            }
            return m_positions[index];
        }

        /// <summary>Sets as many of the first positionCount points as the array holds.</summary>
        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(positions, m_positions, n);
        }

        public bool useWorldSpace
        {
            get { return m_useWorldSpace; }
            set { m_useWorldSpace = value; }
        }

        public bool loop
        {
            get { return m_loop; }
            set { m_loop = value; }
        }

        public float startWidth
        {
            get { return m_startWidth; }
            set { m_startWidth = value; }
        }

        public float endWidth
        {
            get { return m_endWidth; }
            set { m_endWidth = value; }
        }

        public Color startColor
        {
            get { return m_startColor; }
            set { m_startColor = value; }
        }

        public Color endColor
        {
            get { return m_endColor; }
            set { m_endColor = value; }
        }

        public int numCapVertices
        {
            get { return m_numCapVertices; }
            set { m_numCapVertices = Math.Max(0, value); }
        }

        public int numCornerVertices
        {
            get { return m_numCornerVertices; }
            set { m_numCornerVertices = Math.Max(0, value); }
        }

        public LineAlignment alignment
        {
            get { return m_alignment; }
            set { m_alignment = value; }
        }

        public LineTextureMode textureMode
        {
            get { return m_textureMode; }
            set { m_textureMode = value; }
        }

        public override Bounds localBounds
        {
            get
            {
                Bounds b = PointBounds(false);
                return b;
            }
            // As on Renderer, a box set here is dropped in this stub, while Unity keeps it in
            // place of the box worked out from the points.
            set
            {
            }
        }

        /// <summary>The box around the points (moved by the transform unless in world space), widened by the line.</summary>
        public override Bounds bounds
        {
            get { return PointBounds(true); }
        }

        Bounds PointBounds(bool world)
        {
            if (m_positions.Length == 0)
            {
                return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
            }
            Bounds b = new Bounds();
            for (int i = 0; i < m_positions.Length; i++)
            {
                Vector3 p = m_positions[i];
                if (world && !m_useWorldSpace && transform != null)
                {
                    p = transform.TransformPoint(p);
                }
                if (i == 0)
                {
                    b = new Bounds(p, Vector3.zero);
                }
                else
                {
                    b.Encapsulate(p);
                }
            }
            b.Expand(Math.Max(m_startWidth, m_endWidth) * m_widthMultiplier);
            return b;
        }
    }

    /// <summary>
    /// A shader known by name. Find hands out one object per name; every shader has the _Color and
    /// _MainTex properties, and more can be declared with AddProperties (stand-in).
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        readonly List<string> m_properties = new List<string> { "_Color", "_MainTex" };

        Shader(string shaderName)
        {
            name = shaderName;
        }

        public int renderQueue
        {
            // Every shader reports the same fixed queue in this stub, unlike Unity, where the
            // value comes from the shader's own Queue tag, so a transparent shader reports 3000.
            get { return 2000; }
        }

        /// <summary>
        /// Any non-empty name gives a shader in this stub, made and registered on the first
        /// request, unlike Unity, which returns null when no shader of that name is loaded or
        /// included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            Shader shader;
            if (!s_byName.TryGetValue(name, out shader))
            {
                shader = new Shader(name);
                s_byName[name] = shader;
            }
            // So Resources.FindObjectsOfTypeAll<Shader> sees it, also after StandIn.Frames.Reset.
            if (!StandIn.Frames.s_assets.Contains(shader))
            {
                StandIn.Frames.Track(shader);
            }
            return shader;
        }

        internal bool Declares(string property)
        {
            return m_properties.Contains(property);
        }
    }

    public class Material : Object
    {
        // One value of a material property. Kept in a list of structs so that a copy of the list
        // (as Instantiate makes) is a full copy of the values.
        struct Property
        {
            public string Name;
            public float Float;
            public Color Color;
            public Texture Texture;
        }

        Shader m_shader;
        List<Property> m_properties = new List<Property>();
        List<string> m_keywords = new List<string>();
        int m_renderQueue = -1;

        // For Instantiate, which fills the fields itself.
        Material()
        {
        }

        public Material(Shader shader)
        {
            m_shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            m_shader = source.m_shader;
            m_properties = new List<Property>(source.m_properties);
            m_keywords = new List<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
            name = source.name;
        }

        public Shader shader
        {
            get { return m_shader; }
            set { m_shader = value; }
        }

        /// <summary>The shader's queue (2000) unless set.</summary>
        public int renderQueue
        {
            get { return m_renderQueue >= 0 ? m_renderQueue : (m_shader != null ? m_shader.renderQueue : 2000); }
            set { m_renderQueue = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public string[] shaderKeywords
        {
            get { return m_keywords.ToArray(); }
            set { m_keywords = value != null ? new List<string>(value) : new List<string>(); }
        }

        /// <summary>
        /// The answer comes from the stub shader's short list of declared names, not from a
        /// compiled shader as in Unity, so a property that a real shader has but the list lacks
        /// reads as absent.
        /// </summary>
        public bool HasProperty(string name)
        {
            return m_shader != null && m_shader.Declares(name);
        }

        int Find(string name)
        {
            for (int i = 0; i < m_properties.Count; i++)
            {
                if (m_properties[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        Property Get(string name)
        {
            int i = Find(name);
            if (i >= 0)
            {
                return m_properties[i];
            }
            // Unset colours read as white, the usual default of a shader's colour property.
            return new Property { Name = name, Color = Color.white };
        }

        void Set(Property p)
        {
            int i = Find(p.Name);
            if (i >= 0)
            {
                m_properties[i] = p;
            }
            else
            {
                m_properties.Add(p);
            }
        }

        public void SetFloat(string name, float value)
        {
            Property p = Get(name);
            p.Float = value;
            Set(p);
        }

        public float GetFloat(string name) { return Get(name).Float; }

        public void SetColor(string name, Color value)
        {
            Property p = Get(name);
            p.Color = value;
            Set(p);
        }

        public Color GetColor(string name) { return Get(name).Color; }

        public void SetTexture(string name, Texture value)
        {
            Property p = Get(name);
            p.Texture = value;
            Set(p);
        }

        public Texture GetTexture(string name) { return Get(name).Texture; }

        public void DisableKeyword(string keyword)
        {
            m_keywords.Remove(keyword);
        }
    }

    public class Texture : Object
    {
        protected int m_width;
        protected int m_height;
        FilterMode m_filterMode = FilterMode.Bilinear;
        TextureWrapMode m_wrapMode = TextureWrapMode.Repeat;

        public virtual int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public virtual int height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public FilterMode filterMode
        {
            get { return m_filterMode; }
            set { m_filterMode = value; }
        }

        public TextureWrapMode wrapMode
        {
            get { return m_wrapMode; }
            set { m_wrapMode = value; }
        }
    }

    public sealed class Texture2D : Texture
    {
        TextureFormat m_format;
        bool m_mipChain;
        bool m_readable = true;
        Color[] m_pixels;
        // Set by LoadImage: the pixels are not decoded, only the size is read.
        bool m_undecoded;

        // For Instantiate, which fills the fields itself.
        Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Init(width, height, textureFormat, mipChain);
            name = "";
        }

        void Init(int w, int h, TextureFormat format, bool mipChain)
        {
            if (w < 0 || h < 0)
            {
                throw new ArgumentException("Texture2D size must not be negative");
            }
            m_width = w;
            m_height = h;
            m_format = format;
            m_mipChain = mipChain;
            m_pixels = new Color[w * h];
            m_undecoded = false;
        }

        public override int width
        {
            get { return m_width; }
            set { throw new InvalidOperationException("Texture2D.width cannot be set"); }
        }

        public override int height
        {
            get { return m_height; }
            set { throw new InvalidOperationException("Texture2D.height cannot be set"); }
        }

        void CheckReadable()
        {
            if (!m_readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable");
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                return;
            }
            m_pixels[y * m_width + x] = color;
        }

        public void Apply()
        {
            Apply(true, false);
        }

        /// <summary>
        /// updateMipmaps is ignored in this stub, since no pixels are uploaded and no mip levels
        /// exist, unlike Unity, which rebuilds the mip levels from level 0 when it is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                m_readable = false;
            }
        }

        /// <summary>Takes the size read from an image file; the pixels are left transparent.</summary>
        internal void TakeImageSize(int w, int h, bool markNonReadable)
        {
            Init(w, h, m_format, m_mipChain);
            m_undecoded = true;
            if (markNonReadable)
            {
                m_readable = false;
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Reads the size of a PNG or JPEG image and resizes the texture to it. Pixels are not
        /// decoded (they stay transparent). False for anything else.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null)
            {
                return false;
            }
            int w;
            int h;
            if (!PngSize(data, out w, out h) && !JpegSize(data, out w, out h))
            {
                return false;
            }
            tex.TakeImageSize(w, h, markNonReadable);
            return true;
        }

        static readonly byte[] s_pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // PNG: 8-byte signature, then the IHDR chunk: length (4), "IHDR" (4), width (4), height (4), big-endian.
        static bool PngSize(byte[] d, out int w, out int h)
        {
            w = 0;
            h = 0;
            if (d.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (d[i] != s_pngSignature[i])
                {
                    return false;
                }
            }
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R')
            {
                return false;
            }
            w = BigEndian(d, 16);
            h = BigEndian(d, 20);
            return w > 0 && h > 0;
        }

        // JPEG: walk the segments to the first start-of-frame marker, which holds height then width.
        static bool JpegSize(byte[] d, out int w, out int h)
        {
            w = 0;
            h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            {
                return false;
            }
            int p = 2;
            while (p + 9 < d.Length)
            {
                if (d[p] != 0xFF)
                {
                    return false;
                }
                byte marker = d[p + 1];
                if (marker == 0xFF)
                {
                    p++;
                    continue;
                }
                int length = (d[p + 2] << 8) | d[p + 3];
                bool frame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (frame)
                {
                    h = (d[p + 5] << 8) | d[p + 6];
                    w = (d[p + 7] << 8) | d[p + 8];
                    return w > 0 && h > 0;
                }
                p += 2 + length;
            }
            return false;
        }

        static int BigEndian(byte[] d, int at)
        {
            return (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D m_texture;
        Rect m_rect;
        Vector2 m_pivot;
        float m_pixelsPerUnit;

        Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                throw new ArgumentNullException(nameof(texture));
            }
            if (rect.xMin < 0f || rect.yMin < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                throw new ArgumentException("Sprite rect " + rect + " lies outside texture '" + texture.name
                    + "' (" + texture.width + "x" + texture.height + ")");
            }
            Sprite s = new Sprite();
            s.m_texture = texture;
            s.m_rect = rect;
            s.m_pivot = pivot;
            s.m_pixelsPerUnit = pixelsPerUnit;
            s.name = texture.name;
            return s;
        }
    }

    public class Light : Behaviour
    {
        LightType m_type = LightType.Point;
        Color m_color = Color.white;
        float m_range = 10f;
        float m_intensity = 1f;
        LightShadows m_shadows = LightShadows.None;

        public LightType type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        public Color color
        {
            get { return m_color; }
            set { m_color = value; }
        }

        public float range
        {
            get { return m_range; }
            set { m_range = value; }
        }

        public float intensity
        {
            get { return m_intensity; }
            set { m_intensity = value; }
        }

        public LightShadows shadows
        {
            get { return m_shadows; }
            set { m_shadows = value; }
        }
    }

    /// <summary>Level-of-detail switching; nothing is drawn here, so it only holds its switch.</summary>
    public class LODGroup : Component
    {
    }

    /// <summary>
    /// A perspective camera. Camera.main is the first enabled camera tagged MainCamera; when there
    /// is none, one is made at the origin looking down +z.
    /// </summary>
    public class Camera : Behaviour
    {
        float m_fieldOfView = 60f;

        public static Camera main
        {
            // When no enabled camera is tagged MainCamera, Unity returns null, but this stub makes
            // a tagged camera object and returns that.
            get
            {
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c.enabled && c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                GameObject go = new GameObject("Main Camera");
                go.tag = "MainCamera";
                return go.AddComponent<Camera>();
            }
        }

        public int pixelWidth
        {
            get { return Screen.width; }
        }

        public int pixelHeight
        {
            get { return Screen.height; }
        }

        public float aspect
        {
            get { return Screen.height > 0 ? (float)Screen.width / Screen.height : 1f; }
        }

        /// <summary>x, y in [0, 1] across the view (y up); z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            // The transform's scale must not change the projection.
            local = Vector3.Scale(local, transform.lossyScale);
            float tanHalf = Mathf.Tan(m_fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            if (Math.Abs(z) < 1e-6f)
            {
                z = z < 0f ? -1e-6f : 1e-6f;
            }
            float x = local.x / (z * tanHalf * aspect);
            float y = local.y / (z * tanHalf);
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, local.z);
        }

        /// <summary>Pixels from the bottom-left corner; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
    }

    public sealed partial class GameObject
    {
        static Material s_defaultMaterial;

        /// <summary>A named object with the primitive's shared mesh, a default material and a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.Primitive(type);
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            if (s_defaultMaterial == null)
            {
                s_defaultMaterial = new Material(Shader.Find("Standard"));
                s_defaultMaterial.name = "Default-Material";
            }
            renderer.sharedMaterial = s_defaultMaterial;
            go.AddComponent<BoxCollider>();
            return go;
        }
    }
}

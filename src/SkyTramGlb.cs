/*
 * Loads binary glTF (.glb) files into Unity object hierarchies and gives their parts materials
 * that match the game's creature look. LoadGlb checks the file header and splits out the JSON and
 * BIN chunks. ParseGLTF then builds one mesh per glTF mesh, creates one GameObject per node, sets
 * the local transforms, links the hierarchy, attaches static or skinned renderers and hangs the
 * scene roots under a new root object. The result is cached per path as an inactive template that
 * survives scene loads, and each call returns an active clone of it. Materials use a creature
 * shader taken from game prefabs; materials built before that shader exists are queued in static
 * lists until a later RepairShaders call repaints them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace DvergrSkyTram;

/// <summary>
/// Minimal glTF 2.0 binary (.glb) loader for Unity runtime.
/// Loads geometry, materials, hierarchy, skins and embedded textures.
/// </summary>
public static class SkyTramGlb
{
    /// <summary>
    /// Keyed by the exact path string passed to LoadGlb. The values are inactive templates and are
    /// only ever cloned; a template that has been destroyed fails the Unity null check in LoadGlb,
    /// so that path is parsed again.
    /// </summary>
    private static readonly Dictionary<string, GameObject> s_cachedPrefabs = new Dictionary<string, GameObject>();
    /// <summary>
    /// The first creature material that LiveCreature finds. Once it is set, later lookups return it
    /// without scanning prefabs again, and CreateMaterial stops queuing new materials.
    /// </summary>
    private static Material s_liveCreature;
    /// <summary>
    /// Set by RepairShaders after a successful repaint. From then on RepairShaders returns at once.
    /// </summary>
    private static bool s_shaderReady;

    // Materials created before a creature material was available, painted once one is found.
    private static readonly List<PendingMaterial> s_pending = new List<PendingMaterial>();
    /// <summary>
    /// Keeps the albedo next to its material so that Paint can write the texture into the slots of
    /// the creature shader once the shader is swapped in.
    /// </summary>
    private struct PendingMaterial
    {
        public Material Material;
        public Texture Albedo;
    }

    // Renderers that get a flat solid material once the creature shader is found.
    private static readonly List<Renderer> s_solid = new List<Renderer>();
    /// <summary>
    /// The cached result of SolidShader. It stays null until a lookup succeeds, so every ApplySolid
    /// call searches again until then.
    /// </summary>
    private static Shader s_solidShader;
    /// <summary>
    /// One 1x1 white texture, created on first use and shared by every iron material.
    /// </summary>
    private static Texture2D s_white;
    /// <summary>
    /// Limits the missing-shader warning in SolidShader to one log line.
    /// </summary>
    private static bool s_solidWarned;

    /// <summary>
    /// The classes below mirror the glTF JSON keys, because Json.NET matches fields to keys by
    /// name. Where a key is absent, Json.NET leaves the field's initializer in place, so -1 marks
    /// an index that is not present and the readers check for it.
    /// </summary>
    [Serializable]
    private class GLTFRoot
    {
        public GLTFScene[] scenes;
        public GLTFNode[] nodes;
        public GLTFSkin[] skins;
        public GLTFMesh[] meshes;
        public GLTFMaterial[] materials;
        public GLTFAccessor[] accessors;
        public GLTFBufferView[] bufferViews;
        public GLTFTexture[] textures;
        public GLTFImage[] images;
    }

    [Serializable]
    private class GLTFSkin
    {
        public int[] joints;
        /// <summary>
        /// The accessor index of the joint matrices; -1 means the skin has none, and the mesh then
        /// keeps no bind poses.
        /// </summary>
        public int inverseBindMatrices = -1;
    }

    [Serializable]
    private class GLTFMesh
    {
        public string name;
        public GLTFPrimitive[] primitives;
    }

    [Serializable]
    private class GLTFPrimitive
    {
        public GLTFAttributes attributes;
        /// <summary>
        /// When this is -1, ParseGLTF draws the positions in order, three to a triangle.
        /// </summary>
        public int indices = -1;
        public int material = -1;
    }

    [Serializable]
    private class GLTFAttributes
    {
        /// <summary>
        /// Each field is an index into the accessors array, or -1 when the primitive lacks that
        /// attribute.
        /// </summary>
        public int POSITION = -1;
        public int NORMAL = -1;
        public int TEXCOORD_0 = -1;
        public int JOINTS_0 = -1;
        public int WEIGHTS_0 = -1;
    }

    [Serializable]
    private class GLTFNode
    {
        public string name;
        /// <summary>
        /// Applied only when the array has exactly 3, 4 and 3 entries respectively; any other
        /// length leaves Unity's default for that part of the transform.
        /// </summary>
        public float[] translation;
        public float[] rotation;
        public float[] scale;
        public int[] children;
        public int mesh = -1;
        public int skin = -1;
    }

    [Serializable]
    private class GLTFMaterial
    {
        public string name;
        public GLTFPBR pbrMetallicRoughness;
    }

    [Serializable]
    private class GLTFPBR
    {
        public float[] baseColorFactor;
        public float? metallicFactor;
        public float? roughnessFactor;
        /// <summary>
        /// Its index points into the textures array, whose source then points into images.
        /// </summary>
        public GLTFTextureInfo baseColorTexture;
    }

    [Serializable]
    private class GLTFTextureInfo
    {
        public int index = -1;
    }

    [Serializable]
    private class GLTFImage
    {
        public string mimeType;
        public string name;
        public string uri;
        /// <summary>
        /// The index of the buffer view that holds the encoded image bytes. When this is -1, the
        /// texture loader returns null and the material gets no albedo.
        /// </summary>
        public int bufferView = -1;
    }

    [Serializable]
    private class GLTFTexture
    {
        /// <summary>
        /// An index into the images array; -1 makes the texture loader return null.
        /// </summary>
        public int source = -1;
    }

    [Serializable]
    private class GLTFAccessor
    {
        /// <summary>
        /// The readers add byteOffset to the view's own offset. componentType picks the read path,
        /// and count sets the length of the returned array.
        /// </summary>
        public int bufferView;
        public int byteOffset;
        public int componentType;
        public bool normalized;
        public int count;
        public string type;
    }

    [Serializable]
    private class GLTFBufferView
    {
        public int buffer;
        public int byteOffset;
        public int byteLength;
        /// <summary>
        /// 0 when the key is absent. Each reader then falls back to the packed size of its element,
        /// for example 12 bytes for three floats.
        /// </summary>
        public int byteStride;
    }

    [Serializable]
    private class GLTFScene
    {
        /// <summary>
        /// The root node indices. ParseGLTF parents these under the Unity root object.
        /// </summary>
        public int[] nodes;
    }

    /// <summary>
    /// Loads a .glb file, caching the parsed prefab per path, and returns a fresh active instance.
    /// The template material, when given, supplies the shader for imported materials.
    /// </summary>
    public static GameObject LoadGlb(string path, Material sourceMaterialTemplate = null)
    {
        // A missing path is logged and returns null rather than throwing, so every caller has to
        // handle null.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            DvergrSkyTramPlugin.Log.LogError($"DrakkarGlb: Model file not found: {path}");
            return null;
        }

        // The != null test uses Unity's overloaded equality, so a template destroyed since it was
        // cached falls through and is parsed and cached again.
        if (s_cachedPrefabs.TryGetValue(path, out GameObject cachedPrefab) && cachedPrefab != null)
        {
            // The template stays inactive, and only the clone is switched on.
            var existing = UnityEngine.Object.Instantiate(cachedPrefab);
            existing.SetActive(true);
            return existing;
        }

        try
        {
            // The length test covers the 12-byte file header plus the first 8-byte chunk header.
            // Only the magic word in the header is checked.
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != 0x46546C67) // "glTF"
            {
                DvergrSkyTramPlugin.Log.LogError($"DrakkarGlb: File is not a valid GLB: {path}");
                return null;
            }

            // Parse chunks
            int offset = 12;
            string json = null;
            byte[] binData = null;

            // Each chunk is a 4-byte length, a 4-byte type and then its data. The loop stops when
            // fewer than 8 bytes remain, and it skips chunk types it does not know.
            while (offset < bytes.Length)
            {
                if (offset + 8 > bytes.Length) break;
                uint length = BitConverter.ToUInt32(bytes, offset);
                uint type = BitConverter.ToUInt32(bytes, offset + 4);
                offset += 8;

                // If several chunks share a type, the later one replaces the earlier.
                if (type == 0x4E4F534A) // JSON
                {
                    json = Encoding.UTF8.GetString(bytes, offset, (int)length);
                }
                else if (type == 0x004E4942) // BIN
                {
                    binData = new byte[length];
                    Buffer.BlockCopy(bytes, offset, binData, 0, (int)length);
                }

                offset += (int)length;
                // Rounds up to the next 4-byte boundary, because chunks are 4-byte aligned. For
                // example, an offset of 29 becomes 32, and 32 stays 32.
                offset = (offset + 3) & ~3;
            }

            // Both chunks are needed, because every accessor and image is read from the embedded
            // BIN data.
            if (string.IsNullOrEmpty(json) || binData == null)
            {
                DvergrSkyTramPlugin.Log.LogError($"DrakkarGlb: Failed to extract JSON or BIN chunk from {path}");
                return null;
            }

            // Use the template's shader when given, otherwise a runtime-resolvable fallback.
            Shader shader = sourceMaterialTemplate != null ? sourceMaterialTemplate.shader : FindValidShader();
            // The root object is named after the file, so "models/tram.glb" gives "tram".
            var root = ParseGLTF(json, binData, shader, Path.GetFileNameWithoutExtension(path));
            if (root != null)
            {
                // The template is switched off and kept across scene loads before it is cached, so
                // the cache never holds a visible or unloaded template.
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                s_cachedPrefabs[path] = root;
                var result = UnityEngine.Object.Instantiate(root);
                result.SetActive(true);
                return result;
            }
        }
        catch (Exception e)
        {
            // Any exception while reading or building is logged and ends in null. Nothing is
            // cached in that case, so the next call tries the file again.
            DvergrSkyTramPlugin.Log.LogError($"DrakkarGlb: Exception loading GLB {path}: {e}");
        }

        return null;
    }

    // Rejects missing shaders, the internal error shader and Hidden/ shaders.
    private static bool IsSafeShader(Shader s)
    {
        if (s == null) return false;
        string n = s.name;
        // Both tests ignore case, unlike the ordinal tests in LiveCreature.
        if (n.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (n.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>
    /// The first usable creature-shader material found on a few known game prefabs.
    /// Cached once found; null while the scene is not up or nothing was found.
    /// </summary>
    private static Material LiveCreature()
    {
        // A cached material that has since been destroyed fails Unity's null check, which leads to
        // a new scan.
        if (s_liveCreature != null) return s_liveCreature;
        // Without the game's prefab registry, nothing can be found. Callers then queue their
        // materials for RepairShaders.
        if (ZNetScene.instance == null) return null;

        // The array order sets the priority. The first material whose shader name contains
        // "Creature" wins, even if later prefabs have one too.
        string[] preferred = new[] { "Greydwarf", "Boar", "Deer", "Skeleton", "Wolf" };
        for (int i = 0; i < preferred.Length; i++)
        {
            var prefab = ZNetScene.instance.GetPrefab(preferred[i]);
            if (prefab == null) continue;
            // Passing true includes renderers on inactive children of the prefab.
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                if (renderers[r] == null) continue;
                var shared = renderers[r].sharedMaterials;
                if (shared == null) continue;
                for (int m = 0; m < shared.Length; m++)
                {
                    var mat = shared[m];
                    if (mat == null || mat.shader == null) continue;
                    string name = mat.shader.name;
                    // The match is ordinal and case-sensitive, so a shader named "creature" in
                    // lower case is skipped.
                    if (name.IndexOf("Creature", StringComparison.Ordinal) < 0) continue;
                    if (name.IndexOf("InternalError", StringComparison.Ordinal) >= 0) continue;
                    if (name.StartsWith("Hidden/", StringComparison.Ordinal)) continue;
                    s_liveCreature = mat;
                    return s_liveCreature;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Moves the material onto the live creature shader (when given) and sets up its colour,
    /// surface and albedo. The albedo goes into every texture slot the shader may read.
    /// </summary>
    private static void Paint(Material material, Material live, Texture albedo)
    {
        // Null materials are skipped so that RepairShaders can pass queued entries straight
        // through.
        if (material == null) return;

        if (live != null && live.shader != null)
        {
            // The shader is swapped first, so that every HasProperty check below tests the
            // creature shader's properties and not those of the base shader.
            material.shader = live.shader;
            // The creature shader's own colour controls, copied across from the live material.
            CopyFloat(live, material, "_Hue");
            CopyFloat(live, material, "_Saturation");
            CopyFloat(live, material, "_Value");
        }

        // A white tint together with white vertex colours leaves the albedo texture unchanged.
        material.color = Color.white;
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);

        // Matte surface.
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        // Both smoothness names are set, because different shaders call the property by one name
        // or the other.
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.15f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.15f);

        // Cull off.
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);

        if (albedo != null)
        {
            // When albedo is null, whatever texture the material already holds is kept.
            material.mainTexture = albedo;
            if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", albedo);
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", albedo);
            if (material.HasProperty("_Albedo")) material.SetTexture("_Albedo", albedo);
        }

        // No normal map.
        if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", null);
        material.DisableKeyword("_NORMALMAP");
        // After the normal map is dropped, every remaining keyword is cleared as well, so no
        // keyword-driven feature of the shader stays switched on.
        material.shaderKeywords = Array.Empty<string>();

        // Geometry queue.
        material.renderQueue = 2000;
    }

    /// <summary>
    /// Gives a renderer a flat solid iron material.
    /// </summary>
    internal static void Solidify(Renderer renderer)
    {
        // Null renderers are ignored. Anything else gets its material at once, without waiting for
        // RepairShaders.
        if (renderer == null) return;
        ApplySolid(renderer);
    }

    /// <summary>Gives one renderer a flat iron material, or hides it if no shader is available.</summary>
    private static void ApplySolid(Renderer renderer)
    {
        if (renderer == null) return;

        // A cached shader is reused; otherwise every call searches again.
        Shader shader = SolidShader();
        if (shader == null)
        {
            // No usable shader, so hiding beats pink.
            renderer.enabled = false;
            return;
        }

        // Each call creates a new material for the renderer, so renderers do not share one iron
        // material.
        var m = new Material(shader);
        m.name = "SkyTramIron";
        // Alpha is 1, so the colour is fully opaque.
        Color iron = new Color(0.32f, 0.33f, 0.35f, 1f);
        m.color = iron;
        if (m.HasProperty("_Color")) m.SetColor("_Color", iron);

        // An opaque white texture, so the shader always has a valid main texture to sample.
        var white = WhiteTex();
        m.mainTexture = white;
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", white);

        // Unity's geometry queue, the same one Paint uses.
        m.renderQueue = 2000;

        renderer.sharedMaterial = m;
        // This re-enables a renderer that an earlier call hid while no shader was available.
        renderer.enabled = true;
    }

    /// <summary>
    /// A plain shader for solid parts, cached once found. Warns once when none is available.
    /// </summary>
    private static Shader SolidShader()
    {
        if (s_solidShader != null) return s_solidShader;

        // Tried in this order. The first shader that passes IsSafeShader is cached and returned.
        string[] names = { "Legacy Shaders/Diffuse", "Standard", "Sprites/Default",
                           "UI/Default", "Custom/Piece", "Unlit/Texture" };
        for (int i = 0; i < names.Length; i++)
        {
            var s = Shader.Find(names[i]);
            if (IsSafeShader(s)) { s_solidShader = s; return s_solidShader; }
        }

        // Exact-name lookup can miss; scan the shaders already in memory.
        try
        {
            // FindObjectsOfTypeAll also returns loaded shaders that Shader.Find did not match by
            // name. Any exception it raises is swallowed, and the search goes on to the warning.
            foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (!IsSafeShader(s)) continue;
                if (s.name == "Legacy Shaders/Diffuse" || s.name == "Standard"
                    || s.name == "Sprites/Default" || s.name == "UI/Default")
                {
                    s_solidShader = s; return s_solidShader;
                }
            }
        }
        catch { }

        // The warning waits until the scene exists, so failed calls made before then do not use up
        // the single warning.
        if (!s_solidWarned && ZNetScene.instance != null)
        {
            s_solidWarned = true;
            DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: no flat shader for the cable wheels, so a pink wheel is hidden.");
        }
        return null;
    }

    /// <summary>
    /// 1x1 opaque white.
    /// </summary>
    private static Texture2D WhiteTex()
    {
        if (s_white != null) return s_white;
        s_white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        s_white.name = "SkyTramWhite";
        s_white.SetPixel(0, 0, Color.white);
        // No mipmaps are built and the texture is made non-readable, which frees its CPU copy. Its
        // pixels cannot be changed after this.
        s_white.Apply(false, true);
        return s_white;
    }

    /// <summary>
    /// Copies a float property from one material to another when both have it. No-op otherwise.
    /// </summary>
    private static void CopyFloat(Material from, Material to, string property)
    {
        if (from != null && to != null && from.HasProperty(property) && to.HasProperty(property))
            to.SetFloat(property, from.GetFloat(property));
    }

    /// <summary>
    /// Once a creature material is available, repaints every pending material with its shader
    /// and applies solid materials to the queued renderers. Does nothing until then.
    /// </summary>
    internal static void RepairShaders()
    {
        // Solid renderers are handled only together with pending materials. When s_pending is
        // empty, s_solid is left as it is.
        if (s_shaderReady || s_pending.Count == 0) return;

        Material live = LiveCreature();
        // With no creature material yet, both queues stay untouched, so a later call can finish
        // the work.
        if (live == null) return; // try again later

        // Paint with a live material swaps each queued material onto the creature shader, copies
        // the colour controls and writes the stored albedo again.
        for (int i = 0; i < s_pending.Count; i++)
            Paint(s_pending[i].Material, live, s_pending[i].Albedo);

        for (int i = 0; i < s_solid.Count; i++)
            ApplySolid(s_solid[i]);

        // The count is logged before the queues are cleared.
        DvergrSkyTramPlugin.Log.LogInfo($"Sky-Tram: model shader is {live.shader.name} on {s_pending.Count} part(s).");
        s_pending.Clear();
        s_solid.Clear();
        // After this, RepairShaders does nothing on later calls.
        s_shaderReady = true;
    }

    // Builds an imported material on the creature shader when available, otherwise on the
    // base shader, and queues it for repainting until a creature material appears.
    private static Material CreateMaterial(GLTFMaterial mat, Shader shader, Texture2D baseTexture)
    {
        var live = LiveCreature();
        // When a creature material is available, the material starts directly on its shader.
        // Otherwise it starts on the given base shader, or on the one FindValidShader returns.
        var material = (live != null && live.shader != null)
            ? new Material(live.shader)
            : CreateBaseMaterial(shader);
        // An unnamed glTF material gets a fixed name.
        material.name = mat.name ?? "GLTFMaterial";

        // Passing a null live material here leaves the shader as chosen above and only sets the
        // colour, surface, texture and keywords.
        Paint(material, live, baseTexture);

        // Only materials built without a creature material are queued, so that RepairShaders can
        // move them onto its shader later.
        if (live == null) s_pending.Add(new PendingMaterial { Material = material, Albedo = baseTexture });

        return material;
    }

    private static Material CreateFallbackMaterial(Shader shader)
    {
        // Unlike CreateMaterial, this never queues the material, so it keeps its base shader.
        var material = CreateBaseMaterial(shader);
        material.name = "Drakkar_FallbackMat";
        material.color = Color.white;
        return material;
    }

    private static Material CreateBaseMaterial(Shader shader)
    {
        // A null shader, for example from a template without one, is replaced by a fresh lookup.
        if (shader == null)
        {
            shader = FindValidShader();
        }

        return new Material(shader);
    }

    /// <summary>
    /// A runtime-resolvable base shader, preferring the game's own Custom/Piece and
    /// Custom/Creature shaders before the built-in ones.
    /// </summary>
    public static Shader FindValidShader()
    {
        // The candidates are tried in order, and the first that passes IsSafeShader is returned.
        string[] candidates = {
            "Custom/Piece", "Custom/Creature", "Custom/StaticObject",
            "Standard", "Legacy Shaders/Diffuse", "Diffuse"
        };
        for (int i = 0; i < candidates.Length; i++)
        {
            var s = Shader.Find(candidates[i]);
            if (IsSafeShader(s)) return s;
        }

        // Exact-name lookup can miss; scan loaded shaders as last resort.
        try
        {
            // The fallback scan accepts only these exact names.
            var all = Resources.FindObjectsOfTypeAll<Shader>();
            for (int i = 0; i < all.Length; i++)
            {
                if (!IsSafeShader(all[i])) continue;
                if (all[i].name == "Custom/Piece" || all[i].name == "Custom/Creature"
                    || all[i].name == "Custom/StaticObject" || all[i].name == "Standard"
                    || all[i].name == "Legacy Shaders/Diffuse")
                {
                    return all[i];
                }
            }
        }
        catch { }

        var t = Shader.Find("Diffuse");
        if (IsSafeShader(t)) return t;

        return null;
    }

    private static GameObject ParseGLTF(string json, byte[] binData, Shader shader, string rootName)
    {
        // The root is created first. The node objects are parented under it at the end.
        var root = new GameObject(rootName);

        try
        {
            // Json.NET fills only the keys it finds. Absent arrays come back null and are replaced
            // by empty arrays below, so later loops need no null checks.
            var gltf = JsonConvert.DeserializeObject<GLTFRoot>(json);
            if (gltf == null)
            {
                DvergrSkyTramPlugin.Log.LogError($"DrakkarGlb: Failed to parse GLTF JSON");
                return null;
            }

            var bufferViews = gltf.bufferViews ?? Array.Empty<GLTFBufferView>();
            var accessors = gltf.accessors ?? Array.Empty<GLTFAccessor>();
            var meshDefs = gltf.meshes ?? Array.Empty<GLTFMesh>();
            var materialDefs = gltf.materials ?? Array.Empty<GLTFMaterial>();
            var nodeDefs = gltf.nodes ?? Array.Empty<GLTFNode>();
            var skins = gltf.skins ?? Array.Empty<GLTFSkin>();
            var textures = gltf.textures ?? Array.Empty<GLTFTexture>();
            var images = gltf.images ?? Array.Empty<GLTFImage>();

            var texCache = new Dictionary<int, Texture2D>();
            // Decodes an image from its buffer view once per parse. Materials that use the same
            // image share one Texture2D.
            Texture2D LoadTextureFromBuffer(int imageIndex)
            {
                if (imageIndex < 0 || imageIndex >= images.Length) return null;
                if (texCache.TryGetValue(imageIndex, out var cached)) return cached;

                var img = images[imageIndex];
                if (img.bufferView < 0 || img.bufferView >= bufferViews.Length) return null;
                var bv = bufferViews[img.bufferView];
                // A view that would run past the BIN data yields no texture.
                if (bv.byteOffset + bv.byteLength > binData.Length) return null;

                var imgBytes = new byte[bv.byteLength];
                Buffer.BlockCopy(binData, bv.byteOffset, imgBytes, 0, bv.byteLength);

                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage decodes the bytes and resizes the 2x2 placeholder to the image size. A
                // failed decode is destroyed and not cached, so a later material that uses the
                // image tries again.
                if (!tex.LoadImage(imgBytes))
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                tex.name = img.name ?? $"img_{imageIndex}";
                tex.wrapMode = TextureWrapMode.Repeat;
                tex.filterMode = FilterMode.Bilinear;
                texCache[imageIndex] = tex;
                return tex;
            }

            // 1. Create Unity Meshes from GLTF primitives
            var meshes = new Mesh[meshDefs.Length];
            var materialLists = new Material[meshDefs.Length][];
            var pivotOffsets = new Vector3[meshDefs.Length];
            // Each glTF mesh becomes one Unity mesh. Its primitives share one vertex list and keep
            // separate submeshes.
            for (int m = 0; m < meshDefs.Length; m++)
            {
                var meshDef = meshDefs[m];
                var mesh = new Mesh { name = meshDef.name ?? $"Mesh_{m}" };

                bool hasNormals = false;
                // An empty mesh is still stored so that node mesh indices stay aligned. Its
                // material list stays null, and nodes that use it get a fallback material.
                if (meshDef.primitives == null || meshDef.primitives.Length == 0)
                {
                    mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    meshes[m] = mesh;
                    continue;
                }

                var verts = new List<Vector3>();
                var normals = new List<Vector3>();
                var uvs = new List<Vector2>();
                var jointsArr = new List<Vector4>();
                var weightsArr = new List<Vector4>();
                var indicesList = new List<int[]>();
                var primMaterials = new List<Material>();
                bool hasSkin = false;
                bool paddedNormals = false;

                for (int p = 0; p < meshDef.primitives.Length; p++)
                {
                    var prim = meshDef.primitives[p];
                    // This is where this primitive's vertices start in the shared lists. For
                    // example, if the first primitive adds 100 vertices, the second starts at 100.
                    int baseVert = verts.Count;

                    // Attributes
                    Vector3[] posArr = (prim.attributes?.POSITION >= 0 && prim.attributes.POSITION < accessors.Length) ? ReadVec3Accessor(accessors[prim.attributes.POSITION], bufferViews, binData) : null;
                    Vector3[] normArr = (prim.attributes?.NORMAL >= 0 && prim.attributes.NORMAL < accessors.Length) ? ReadVec3Accessor(accessors[prim.attributes.NORMAL], bufferViews, binData) : null;
                    Vector2[] uvArr = (prim.attributes?.TEXCOORD_0 >= 0 && prim.attributes.TEXCOORD_0 < accessors.Length) ? ReadVec2Accessor(accessors[prim.attributes.TEXCOORD_0], bufferViews, binData) : null;
                    Vector4[] jArr = (prim.attributes?.JOINTS_0 >= 0 && prim.attributes.JOINTS_0 < accessors.Length) ? ReadVec4Accessor(accessors[prim.attributes.JOINTS_0], bufferViews, binData) : null;
                    Vector4[] wArr = (prim.attributes?.WEIGHTS_0 >= 0 && prim.attributes.WEIGHTS_0 < accessors.Length) ? ReadVec4Accessor(accessors[prim.attributes.WEIGHTS_0], bufferViews, binData) : null;

                    // Set as soon as any primitive has both arrays. The bone weights are applied
                    // later only if their counts match the vertex count.
                    if (jArr != null && wArr != null)
                        hasSkin = true;

                    if (posArr != null)
                    {
                        verts.AddRange(posArr);
                        // Normals and UVs are padded to the vertex count so that every list stays
                        // aligned with verts. Padded normals make the whole mesh recalculate its
                        // normals later.
                        if (normArr != null && normArr.Length == posArr.Length)
                            normals.AddRange(normArr);
                        else
                        {
                            for (int k = 0; k < posArr.Length; k++) normals.Add(Vector3.up);
                            paddedNormals = true;
                        }

                        if (uvArr != null && uvArr.Length == posArr.Length)
                            uvs.AddRange(uvArr);
                        else
                        {
                            for (int k = 0; k < posArr.Length; k++) uvs.Add(Vector2.zero);
                        }

                        // Joints and weights are added only when their lengths match. A primitive
                        // without them leaves the counts short of the vertex count, and the mesh
                        // then gets no bone weights.
                        if (jArr != null && jArr.Length == posArr.Length)
                            jointsArr.AddRange(jArr);
                        if (wArr != null && wArr.Length == posArr.Length)
                            weightsArr.AddRange(wArr);
                    }

                    if (prim.indices >= 0 && prim.indices < accessors.Length)
                    {
                        var rawIndices = ReadIndicesAccessor(accessors[prim.indices], bufferViews, binData);
                        if (rawIndices != null)
                        {
                            var offsetIndices = new int[rawIndices.Length];
                            // Shifts local indices into the shared vertex list. With baseVert 100,
                            // the index 5 becomes 105.
                            for (int i = 0; i < rawIndices.Length; i++) offsetIndices[i] = rawIndices[i] + baseVert;
                            // Both windings, so the faces render from either side.
                            indicesList.Add(BothSides(offsetIndices));
                        }
                    }
                    else if (posArr != null)
                    {
                        // A primitive without indices draws its vertices in order, three to a
                        // triangle, and still takes its own submesh to match its material slot.
                        var inOrder = new int[posArr.Length];
                        for (int i = 0; i < inOrder.Length; i++) inOrder[i] = i + baseVert;
                        indicesList.Add(BothSides(inOrder));
                    }

                    // Material: one per primitive, in primitive order.
                    Material mat;
                    if (prim.material >= 0 && prim.material < materialDefs.Length)
                    {
                        var gltfMat = materialDefs[prim.material];
                        Texture2D baseTex = null;
                        // Gives -1 when the material has no PBR block or no base colour texture.
                        int albedo = gltfMat.pbrMetallicRoughness?.baseColorTexture?.index ?? -1;
                        if (albedo >= 0 && albedo < textures.Length)
                            baseTex = LoadTextureFromBuffer(textures[albedo].source);

                        mat = CreateMaterial(gltfMat, shader, baseTex);
                    }
                    else mat = CreateFallbackMaterial(shader);

                    primMaterials.Add(mat);
                }

                // 32-bit indices so combined meshes do not exceed UInt16 limits
                if (verts.Count > 65535)
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

                // Unskinned meshes are recentred on their bounds centre; the offset is kept so
                // the node can be moved back to where the geometry was authored.
                Vector3 offset = Vector3.zero;
                if (!hasSkin && verts.Count > 0)
                {
                    // The bounds start from the first vertex and grow to cover all of them.
                    Vector3 min = verts[0];
                    Vector3 max = verts[0];
                    for (int i = 1; i < verts.Count; i++)
                    {
                        min = Vector3.Min(min, verts[i]);
                        max = Vector3.Max(max, verts[i]);
                    }
                    // The centre of the bounds. With min (0,0,0) and max (2,4,6) the offset is
                    // (1,2,3), and every vertex is shifted by -(1,2,3).
                    offset = (min + max) * 0.5f;

                    for (int i = 0; i < verts.Count; i++)
                        verts[i] = verts[i] - offset;
                }
                // Skinned meshes keep a zero offset, so their vertices stay where the bind poses
                // expect them.
                pivotOffsets[m] = offset;

                // Assign vertex attributes
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.SetUVs(1, uvs); // Mirror to TexCoord1 for compatibility
                // Every vertex gets opaque white, so a shader that multiplies by vertex colour
                // leaves the texture unchanged.
                var white = new Color[verts.Count];
                for (int i = 0; i < white.Length; i++) white[i] = Color.white;
                mesh.SetColors(white);

                // Bone weights are set only when the joint and weight lists both match the vertex
                // count, so a partly skinned mesh is left unweighted.
                if (hasSkin && jointsArr.Count == verts.Count && weightsArr.Count == verts.Count)
                {
                    var boneWeights = ConvertToBoneWeights(jointsArr.ToArray(), weightsArr.ToArray());
                    mesh.boneWeights = boneWeights;
                }

                // One submesh per primitive, matching its material slot.
                mesh.subMeshCount = indicesList.Count;
                // Submesh s holds primitive s, which lines up with material slot s in
                // materialLists.
                for (int s = 0; s < indicesList.Count; s++)
                    mesh.SetTriangles(indicesList[s], s);
                materialLists[m] = primMaterials.ToArray();
                // normals is padded to the vertex count above, so this is false for an empty mesh
                // or one whose normals were padded; those are computed from the faces.
                hasNormals = !paddedNormals && normals.Count == verts.Count && verts.Count > 0;

                // Recalculation runs after the triangles are set, because it derives the normals
                // from them.
                if (!hasNormals) mesh.RecalculateNormals();
                // Tangents need UVs. Because the UVs are padded to the vertex count, this holds
                // for any mesh that has vertices.
                if (mesh.vertexCount > 0 && mesh.uv != null && mesh.uv.Length == mesh.vertexCount)
                    mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                meshes[m] = mesh;
            }

            // 2. Create Unity GameObjects for GLTF nodes
            var nodeGOs = new GameObject[nodeDefs.Length];
            // Every node object is created before any parenting, so a child index can point to a
            // node that comes later in the array.
            for (int i = 0; i < nodeDefs.Length; i++)
            {
                nodeGOs[i] = new GameObject(nodeDefs[i].name ?? $"Node_{i}");
            }

            // GLTF indices map to Unity children hierarchy
            for (int i = 0; i < nodeDefs.Length; i++)
            {
                var nodeDef = nodeDefs[i];
                var go = nodeGOs[i];

                // Local Transform
                if (nodeDef.translation != null && nodeDef.translation.Length == 3)
                {
                    go.transform.localPosition = new Vector3(nodeDef.translation[0], nodeDef.translation[1], nodeDef.translation[2]);
                }
                if (nodeDef.rotation != null && nodeDef.rotation.Length == 4)
                {
                    // glTF stores rotations as x, y, z, w, the same order as Unity's Quaternion
                    // constructor.
                    go.transform.localRotation = new Quaternion(nodeDef.rotation[0], nodeDef.rotation[1], nodeDef.rotation[2], nodeDef.rotation[3]);
                }
                if (nodeDef.scale != null && nodeDef.scale.Length == 3)
                {
                    go.transform.localScale = new Vector3(nodeDef.scale[0], nodeDef.scale[1], nodeDef.scale[2]);
                }
            }

            // Assemble hierarchy children
            for (int i = 0; i < nodeDefs.Length; i++)
            {
                var nodeDef = nodeDefs[i];
                var go = nodeGOs[i];

                if (nodeDef.children != null)
                {
                    foreach (int childIdx in nodeDef.children)
                    {
                        if (childIdx >= 0 && childIdx < nodeGOs.Length)
                        {
                            // Passing false keeps the local transform set above. A node listed
                            // under several parents ends up under the last one processed.
                            nodeGOs[childIdx].transform.SetParent(go.transform, false);
                        }
                    }
                }
            }

            // Attach meshes and skinned meshes
            for (int i = 0; i < nodeDefs.Length; i++)
            {
                var nodeDef = nodeDefs[i];
                var go = nodeGOs[i];

                // A node with no valid mesh index stays an empty transform.
                if (nodeDef.mesh >= 0 && nodeDef.mesh < meshes.Length)
                {
                    var mesh = meshes[nodeDef.mesh];
                    // The material list is null only for an empty mesh, which then gets a single
                    // fallback material.
                    var materials = materialLists[nodeDef.mesh] ?? new Material[] { CreateFallbackMaterial(shader) };

                    // The skinned path needs a valid skin with joints and a mesh that received
                    // bone weights. Otherwise the node gets a plain MeshRenderer even if it names
                    // a skin.
                    if (nodeDef.skin >= 0 && nodeDef.skin < skins.Length && (skins[nodeDef.skin].joints != null && skins[nodeDef.skin].joints.Length > 0) && mesh.boneWeights != null && mesh.boneWeights.Length > 0)
                    {
                        var skinDef = skins[nodeDef.skin];
                        var bones = new Transform[skinDef.joints.Length];
                        for (int j = 0; j < skinDef.joints.Length; j++)
                        {
                            int nodeIdx = skinDef.joints[j];
                            // An out-of-range joint index leaves that bone slot null.
                            if (nodeIdx >= 0 && nodeIdx < nodeGOs.Length)
                                bones[j] = nodeGOs[nodeIdx].transform;
                        }

                        // Read inverse bind matrices
                        if (skinDef.inverseBindMatrices >= 0 && skinDef.inverseBindMatrices < accessors.Length)
                        {
                            var bindPoses = ReadMat4Accessor(accessors[skinDef.inverseBindMatrices], bufferViews, binData);
                            // Bind poses are kept only when there is one per joint; otherwise the
                            // mesh keeps none.
                            if (bindPoses != null && bindPoses.Length == skinDef.joints.Length)
                                mesh.bindposes = bindPoses;
                        }

                        var smr = go.AddComponent<SkinnedMeshRenderer>();
                        smr.sharedMesh = mesh;
                        smr.bones = bones;
                        if (bones.Length > 0 && bones[0] != null)
                            smr.rootBone = bones[0];
                        smr.sharedMaterials = materials;
                        // Keeps the skin updated even when its bounds are off-screen, so a moving
                        // model is not culled wrongly.
                        smr.updateWhenOffscreen = true;
                        smr.quality = SkinQuality.Bone4;
                    }
                    else
                    {
                        var pivotOffset = pivotOffsets[nodeDef.mesh];
                        // Only unskinned meshes have a non-zero offset. The node moves by its own
                        // scale and rotation applied to the offset, which equals a move of the
                        // offset in the node's local space; subtracting the offset from each child
                        // cancels that move. With offset (1,2,3), scale 2 and no rotation, the
                        // node moves by (2,4,6) and each child moves back by (1,2,3). This runs
                        // after the hierarchy is built, so the children are already attached.
                        if (pivotOffset.sqrMagnitude > 0f)
                        {
                            // Move the node by the scaled and rotated pivot offset so the
                            // recentred mesh stays where it was authored, and move its children
                            // back by the offset so they stay where they were too.
                            go.transform.localPosition += go.transform.localRotation * Vector3.Scale(go.transform.localScale, pivotOffset);
                            foreach (Transform child in go.transform)
                                child.localPosition -= pivotOffset;
                        }
                        var mf = go.AddComponent<MeshFilter>();
                        mf.sharedMesh = mesh;
                        var mr = go.AddComponent<MeshRenderer>();
                        mr.sharedMaterials = materials;
                    }
                }
            }

            // 3. Reparent GLTF roots to Unity root
            bool foundRoot = false;
            // The roots of every scene are attached under the Unity root, not only those of one
            // scene.
            foreach (var scene in gltf.scenes ?? Array.Empty<GLTFScene>())
            {
                if (scene.nodes != null)
                {
                    foreach (int nodeIdx in scene.nodes)
                    {
                        if (nodeIdx >= 0 && nodeIdx < nodeGOs.Length)
                        {
                            nodeGOs[nodeIdx].transform.SetParent(root.transform, false);
                            foundRoot = true;
                        }
                    }
                }
            }

            // When the file lists no usable scene roots, every node still without a parent is
            // attached instead.
            if (!foundRoot)
            {
                // Fallback: root any remaining parentless nodes
                for (int i = 0; i < nodeGOs.Length; i++)
                {
                    if (nodeGOs[i].transform.parent == null)
                    {
                        nodeGOs[i].transform.SetParent(root.transform, false);
                    }
                }
            }

            return root;
        }
        catch (Exception e)
        {
            // The partly built root is not returned, so LoadGlb caches nothing for this file.
            DvergrSkyTramPlugin.Log.LogError($"DrakkarGlb: Error parsing GLTF: {e}");
            return null;
        }
    }

    // --- Binary Accessor Parsers ---

    private static Vector3[] ReadVec3Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
    {
        // Returns null for a missing or out-of-range buffer view, and callers then treat the
        // attribute as absent.
        if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
        var bv = bufferViews[accessor.bufferView];
        int byteOffset = bv.byteOffset + accessor.byteOffset;
        int count = accessor.count;
        // A byteStride of 0 means tightly packed floats. An interleaved view can give a larger
        // stride, such as 24, to skip the data between elements.
        int stride = bv.byteStride > 0 ? bv.byteStride : 12;

        var arr = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            int o = byteOffset + i * stride;
            // Elements whose bytes would run past the BIN data stay at zero instead of throwing.
            if (o + 12 <= binData.Length)
            {
                float x = BitConverter.ToSingle(binData, o);
                float y = BitConverter.ToSingle(binData, o + 4);
                float z = BitConverter.ToSingle(binData, o + 8);
                arr[i] = new Vector3(x, y, z);
            }
        }
        return arr;
    }

    private static Vector2[] ReadVec2Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
    {
        if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
        var bv = bufferViews[accessor.bufferView];
        int byteOffset = bv.byteOffset + accessor.byteOffset;
        int count = accessor.count;
        // The default stride of 8 is two packed floats.
        int stride = bv.byteStride > 0 ? bv.byteStride : 8;

        var arr = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            int o = byteOffset + i * stride;
            if (o + 8 <= binData.Length)
            {
                float x = BitConverter.ToSingle(binData, o);
                float y = BitConverter.ToSingle(binData, o + 4);
                // glTF has the v origin at the top; Unity keeps it at the bottom.
                arr[i] = new Vector2(x, 1f - y);
            }
        }
        return arr;
    }

    private static Vector4[] ReadVec4Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
    {
        if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
        var bv = bufferViews[accessor.bufferView];
        int byteOffset = bv.byteOffset + accessor.byteOffset;
        int count = accessor.count;

        var arr = new Vector4[count];
        // Weights are usually floats; joints are usually unsigned bytes or shorts. Other component
        // types leave every element zero. Normalized integers (weights stored as bytes or shorts)
        // are scaled to 0..1.
        if (accessor.componentType == 5126) // Float
        {
            int stride = bv.byteStride > 0 ? bv.byteStride : 16;
            for (int i = 0; i < count; i++)
            {
                int o = byteOffset + i * stride;
                if (o + 16 <= binData.Length)
                {
                    arr[i] = new Vector4(
                        BitConverter.ToSingle(binData, o),
                        BitConverter.ToSingle(binData, o + 4),
                        BitConverter.ToSingle(binData, o + 8),
                        BitConverter.ToSingle(binData, o + 12)
                    );
                }
            }
        }
        else if (accessor.componentType == 5121) // UByte
        {
            int stride = bv.byteStride > 0 ? bv.byteStride : 4;
            // With normalized bytes, 255 reads as 1.0 and 128 as about 0.502. Joint indices are
            // not normalized, so they keep their integer values stored as floats.
            float unit = accessor.normalized ? 255f : 1f;
            for (int i = 0; i < count; i++)
            {
                int o = byteOffset + i * stride;
                if (o + 4 <= binData.Length)
                {
                    arr[i] = new Vector4(binData[o] / unit, binData[o + 1] / unit, binData[o + 2] / unit, binData[o + 3] / unit);
                }
            }
        }
        else if (accessor.componentType == 5123) // UShort
        {
            int stride = bv.byteStride > 0 ? bv.byteStride : 8;
            float unit = accessor.normalized ? 65535f : 1f;
            for (int i = 0; i < count; i++)
            {
                int o = byteOffset + i * stride;
                if (o + 8 <= binData.Length)
                {
                    arr[i] = new Vector4(
                        BitConverter.ToUInt16(binData, o) / unit,
                        BitConverter.ToUInt16(binData, o + 2) / unit,
                        BitConverter.ToUInt16(binData, o + 4) / unit,
                        BitConverter.ToUInt16(binData, o + 6) / unit
                    );
                }
            }
        }
        return arr;
    }

    /// <summary>
    /// Reads 16 floats per element. Elements that would run past the BIN data stay at their default
    /// value.
    /// </summary>
    private static Matrix4x4[] ReadMat4Accessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
    {
        if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
        var bv = bufferViews[accessor.bufferView];
        int byteOffset = bv.byteOffset + accessor.byteOffset;
        int count = accessor.count;
        int stride = bv.byteStride > 0 ? bv.byteStride : 64;

        var arr = new Matrix4x4[count];
        for (int i = 0; i < count; i++)
        {
            int o = byteOffset + i * stride;
            if (o + 64 <= binData.Length)
            {
                var mat = Matrix4x4.identity;
                for (int c = 0; c < 4; c++)
                {
                    for (int r = 0; r < 4; r++)
                    {
                        // glTF matrices are column-major, so element (r, c) is float c*4+r. The
                        // translation x, at r 0 and c 3, is float 12, which starts 48 bytes in.
                        mat[r, c] = BitConverter.ToSingle(binData, o + (c * 4 + r) * 4);
                    }
                }
                arr[i] = mat;
            }
        }
        return arr;
    }

    private static BoneWeight[] ConvertToBoneWeights(Vector4[] joints, Vector4[] weights)
    {
        if (joints == null || weights == null) return null;
        // Only the shorter length is converted, so a length mismatch cannot index past either
        // array.
        int count = Mathf.Min(joints.Length, weights.Length);
        var boneWeights = new BoneWeight[count];
        for (int i = 0; i < count; i++)
        {
            var joint = joints[i];
            var weight = weights[i];
            // Joint indices arrive as floats from ReadVec4Accessor and are rounded back to
            // integers, so 2.0 gives bone 2.
            boneWeights[i].boneIndex0 = Mathf.RoundToInt(joint.x);
            boneWeights[i].boneIndex1 = Mathf.RoundToInt(joint.y);
            boneWeights[i].boneIndex2 = Mathf.RoundToInt(joint.z);
            boneWeights[i].boneIndex3 = Mathf.RoundToInt(joint.w);
            boneWeights[i].weight0 = weight.x;
            boneWeights[i].weight1 = weight.y;
            boneWeights[i].weight2 = weight.z;
            boneWeights[i].weight3 = weight.w;
        }
        return boneWeights;
    }

    private static int[] ReadIndicesAccessor(GLTFAccessor accessor, GLTFBufferView[] bufferViews, byte[] binData)
    {
        if (accessor == null || accessor.bufferView < 0 || accessor.bufferView >= bufferViews.Length) return null;
        var bv = bufferViews[accessor.bufferView];
        int byteOffset = bv.byteOffset + accessor.byteOffset;
        int count = accessor.count;

        var arr = new int[count];
        // Any other component type leaves every index at zero.
        if (accessor.componentType == 5123) // UShort
        {
            int stride = bv.byteStride > 0 ? bv.byteStride : 2;
            for (int i = 0; i < count; i++)
            {
                int o = byteOffset + i * stride;
                if (o + 2 <= binData.Length) arr[i] = BitConverter.ToUInt16(binData, o);
            }
        }
        else if (accessor.componentType == 5125) // UInt
        {
            int stride = bv.byteStride > 0 ? bv.byteStride : 4;
            for (int i = 0; i < count; i++)
            {
                int o = byteOffset + i * stride;
                if (o + 4 <= binData.Length) arr[i] = BitConverter.ToInt32(binData, o);
            }
        }
        else if (accessor.componentType == 5121) // UByte
        {
            // Byte indices are read one byte per element.
            for (int i = 0; i < count; i++)
            {
                int o = byteOffset + i;
                if (o < binData.Length) arr[i] = binData[o];
            }
        }
        return arr;
    }

    // The forward triangles followed by the same triangles with reversed winding.
    private static int[] BothSides(int[] indices)
    {
        // The output is twice as long: the input as given, then every triangle again with its
        // second and third index swapped, so (0,1,2) becomes (0,2,1) and is also drawn from the
        // other side.
        var both = new int[indices.Length * 2];
        for (int i = 0; i < indices.Length; i++) both[i] = indices[i];
        for (int i = 0; i < indices.Length; i += 3)
        {
            int o = indices.Length + i;
            both[o]     = indices[i];
            both[o + 1] = indices[i + 2];
            both[o + 2] = indices[i + 1];
        }
        return both;
    }
}

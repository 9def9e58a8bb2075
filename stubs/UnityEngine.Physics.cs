// Stand-in for the Unity engine (UnityEngine): colliders, rigidbodies and physics queries. There is
// no simulation (bodies do not fall or collide); the queries are answered from the colliders' shapes:
// boxes and mesh bounds are tested exactly as oriented boxes, and the
// character controller as the box around its capsule. A TerrainCollider has no terrain data here
// and is never hit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider
        {
            get { return m_Collider; }
        }

        public float distance
        {
            get { return m_Distance; }
            set { m_Distance = value; }
        }
    }

    /// <summary>Layer names by number, a fixed table for the stand-in.</summary>
    public struct LayerMask
    {
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_net", "vehicle", "viewblock", "hitbox", "smoke", "character_ghost", "weapon",
            "blocker", "pathblocker", "character_noenv", "Hidden", "skybox", "", "", ""
        };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            return Array.IndexOf(s_names, layerName);
        }
    }

    public class Collider : Component
    {
        bool m_enabled = true;
        bool m_isTrigger;

        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        public bool isTrigger
        {
            get { return m_isTrigger; }
            set { m_isTrigger = value; }
        }

        /// <summary>Whether queries see this collider: enabled on an active object.</summary>
        internal bool Live
        {
            get { return m_enabled && !m_destroyed && gameObject != null && gameObject.activeInHierarchy; }
        }

        /// <summary>The collider as a box in its own transform's space; false when it has no shape.</summary>
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
            return false;
        }

        /// <summary>World-space box around the shape; empty when disabled or inactive, as in the engine.</summary>
        public virtual Bounds bounds
        {
            get
            {
                Vector3 c;
                Vector3 s;
                if (!Live || !LocalBox(out c, out s))
                {
                    return new Bounds();
                }
                return Renderer.TransformBounds(transform.localToWorldMatrix, new Bounds(c, s));
            }
        }

        /// <summary>The point of the shape nearest to position (position itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c;
            Vector3 s;
            if (!LocalBox(out c, out s))
            {
                return position;
            }
            Vector3 local = transform.InverseTransformPoint(position);
            Vector3 half = s * 0.5f;
            Vector3 clamped = new Vector3(
                Mathf.Clamp(local.x, c.x - half.x, c.x + half.x),
                Mathf.Clamp(local.y, c.y - half.y, c.y + half.y),
                Mathf.Clamp(local.z, c.z - half.z, c.z + half.z));
            return transform.TransformPoint(clamped);
        }

        internal virtual bool RayTest(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Vector3 c;
            Vector3 s;
            if (!LocalBox(out c, out s))
            {
                return false;
            }
            // The box test runs in local space, where the box is axis-aligned; the ray parameter
            // stays the world distance because the mapping is affine.
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            Vector3 lo = c - s * 0.5f;
            Vector3 hi = c + s * 0.5f;
            float tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i];
                float t2 = (hi[i] - o[i]) / d[i];
                float sign = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    sign = 1f;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    enterAxis = i;
                    enterSign = sign;
                }
                tExit = Math.Min(tExit, t2);
                if (tEnter > tExit)
                {
                    return false;
                }
            }
            if (enterAxis < 0 || tEnter < 0f || tEnter > maxDistance)
            {
                return false;
            }
            Vector3 localNormal = Vector3.zero;
            localNormal[enterAxis] = enterSign;
            // Normals go back to world space by the inverse transpose, i.e. the transpose of toLocal.
            Vector3 n = new Vector3(
                toLocal.m00 * localNormal.x + toLocal.m10 * localNormal.y + toLocal.m20 * localNormal.z,
                toLocal.m01 * localNormal.x + toLocal.m11 * localNormal.y + toLocal.m21 * localNormal.z,
                toLocal.m02 * localNormal.x + toLocal.m12 * localNormal.y + toLocal.m22 * localNormal.z);
            hit.m_Collider = this;
            hit.m_Distance = tEnter;
            hit.m_Point = ray.GetPoint(tEnter);
            hit.m_Normal = n.normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_center;
        Vector3 m_size = Vector3.one;
        // A new box fits the mesh on its object, as the engine does when the component is added;
        // the fit is made on first use, since the stand-in's components learn their object late.
        bool m_fitted;

        void Fit()
        {
            if (m_fitted)
            {
                return;
            }
            m_fitted = true;
            MeshFilter filter = gameObject != null ? gameObject.GetComponent<MeshFilter>() : null;
            if (filter != null && filter.sharedMesh != null)
            {
                Bounds b = filter.sharedMesh.bounds;
                m_center = b.center;
                m_size = b.size;
            }
        }

        public Vector3 center
        {
            get { Fit(); return m_center; }
            set { Fit(); m_center = value; }
        }

        public Vector3 size
        {
            get { Fit(); return m_size; }
            set { Fit(); m_size = value; }
        }

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            Fit();
            c = m_center;
            s = new Vector3(Math.Abs(m_size.x), Math.Abs(m_size.y), Math.Abs(m_size.z));
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh m_mesh;
        bool m_convex;

        public Mesh sharedMesh
        {
            get { return m_mesh; }
            set { m_mesh = value; }
        }

        public bool convex
        {
            get { return m_convex; }
            set { m_convex = value; }
        }

        // The mesh's bounding box stands for the mesh.
        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            if (m_mesh == null || m_mesh.vertexCount == 0)
            {
                c = Vector3.zero;
                s = Vector3.zero;
                return false;
            }
            c = m_mesh.bounds.center;
            s = m_mesh.bounds.size;
            return true;
        }
    }

    /// <summary>No terrain data exists in the stand-in, so this collider has no shape.</summary>
    public class TerrainCollider : Collider
    {
    }

    /// <summary>The player's capsule; here only its shape and enabled switch.</summary>
    public class CharacterController : Collider
    {
        Vector3 m_center;
        float m_radius = 0.5f;
        float m_height = 2f;

        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = m_center;
            s = new Vector3(m_radius * 2f, Math.Max(m_height, m_radius * 2f), m_radius * 2f);
            return true;
        }
    }

    /// <summary>
    /// A body's settings and velocity. Position and rotation are the transform's; Move* and the
    /// setters move the transform at once (no physics step runs here).
    /// </summary>
    public class Rigidbody : Component
    {
        bool m_isKinematic;
        bool m_useGravity = true;
        RigidbodyInterpolation m_interpolation = RigidbodyInterpolation.None;

        public bool isKinematic
        {
            get { return m_isKinematic; }
            set { m_isKinematic = value; }
        }

        public bool useGravity
        {
            get { return m_useGravity; }
            set { m_useGravity = value; }
        }

        public RigidbodyInterpolation interpolation
        {
            get { return m_interpolation; }
            set { m_interpolation = value; }
        }

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool queriesHitTriggers { get; set; } = true;

        static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if (!c.Live || (layerMask & (1 << c.gameObject.layer)) == 0)
            {
                return false;
            }
            if (c.isTrigger)
            {
                return q == QueryTriggerInteraction.Collide
                    || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            }
            return true;
        }

        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (ray.direction.sqrMagnitude == 0f)
            {
                return hits;
            }
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                RaycastHit hit;
                if (Passes(c, layerMask, q) && c.RayTest(ray, maxDistance, out hit))
                {
                    hits.Add(hit);
                }
            }
            return hits;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance)
        {
            return RaycastNonAlloc(new Ray(origin, direction), results, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        /// <summary>Fills results with hits in no particular order; hits beyond its length are dropped.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++)
            {
                results[i] = hits[i];
            }
            return n;
        }

        /// <summary>Every collider whose shape comes within radius of position.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!Passes(c, layerMask, queryTriggerInteraction))
                {
                    continue;
                }
                Vector3 cc;
                Vector3 cs;
                bool shaped = c.LocalBox(out cc, out cs);
                if (shaped && (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }
    }
}

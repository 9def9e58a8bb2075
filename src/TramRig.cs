using System.Text;
using UnityEngine;

namespace DvergrSkyTram;

/// <summary>
/// Reads where things are on the prefabs we are handed, so the rig can be placed and
/// held against the right bit of shape instead of a guessed number.
///
/// Each measurement reads one named part of an imported model, or the model as a
/// whole, in the model's own local space.
/// </summary>
public static class TramRig
{
    /// <summary>
    /// Finds a part of an imported model by name, on either renderer.
    ///
    /// Part names are not stable: Tripo renumbers them on a re-export, and a primitive
    /// model has none at all. So every caller gives us a name and can live without an
    /// answer.
    ///
    /// Searches the root and below it only - never above it, which would find the
    /// game's own objects with the same names.
    /// </summary>
    public static bool TryFindPart(GameObject root, string partName, out Transform part)
    {
        part = null;
        if (root == null || string.IsNullOrEmpty(partName)) { return false; }

        // Find matches only a direct child path, so the renderer searches below cover deeper
        // parts; the first name match wins.
        Transform direct = root.transform.Find(partName);
        if (direct != null) { part = direct; return true; }

        foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.gameObject.name == partName) { part = f.transform; return true; }
        }
        foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (r.gameObject.name == partName) { part = r.transform; return true; }
        }
        return false;
    }

    /// <summary>
    /// Measures an imported model's size and floor, entirely in its own local space,
    /// over every mesh and skinned mesh below it.
    ///
    /// A skinned mesh that reports empty bounds is measured from the meshes under it
    /// instead.
    /// </summary>
    public static Bounds MeasureLocalBounds(GameObject root, Transform model)
    {
        // A null model gives a default Bounds, whose centre and size are zero.
        Bounds result = new Bounds();
        bool any = false;
        if (model == null) { return result; }

        // The model's own transform goes on top of the chain, so the bounds are in the space of
        // the model's parent.
        Matrix4x4 modelM = Matrix4x4.TRS(model.localPosition, model.localRotation, model.localScale);
        foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) { continue; }
            Encapsulate(ref result, ref any, modelM * LocalRelativeTo(f.transform, model), f.sharedMesh.bounds);
        }
        foreach (SkinnedMeshRenderer r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (r.sharedMesh == null) { continue; }
            Bounds local = r.sharedMesh.bounds;
            // The fallback is measured in the renderer's own space, like the mesh bounds it stands
            // in for, so the local chain below places it.
            if (local.size.sqrMagnitude <= 0f) { local = BoundsOf(r.transform, true); }
            Encapsulate(ref result, ref any, modelM * LocalRelativeTo(r.transform, model), local);
        }
        // The any flag starts the bounds at the first mesh, so the origin is not pulled into the
        // result.
        if (!any) { return new Bounds(Vector3.zero, Vector3.zero); }
        return result;
    }

    /// <summary>
    /// Measures an imported model's size and floor, entirely in its own local space,
    /// counting only the meshes whose centre lies at or below <paramref name="maxCentreY"/>.
    ///
    /// Every transform between the model and the mesh being measured is applied on
    /// purpose, and the model's own <c>localPosition</c>, rotation and scale with it.
    /// </summary>
    public static Bounds MeasureLocalBoundsBelow(GameObject root, Transform model, float maxCentreY)
    {
        Bounds result = new Bounds();
        bool any = false;
        if (model == null) { return result; }

        Matrix4x4 modelM = Matrix4x4.TRS(model.localPosition, model.localRotation, model.localScale);
        foreach (MeshFilter f in model.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) { continue; }
            Matrix4x4 world = modelM * LocalRelativeTo(f.transform, model);
            // A mesh is kept or dropped by its transformed centre, so a tall mesh may reach above
            // maxCentreY.
            Vector3 centre = world.MultiplyPoint3x4(f.sharedMesh.bounds.center);
            if (centre.y > maxCentreY) { continue; }
            Encapsulate(ref result, ref any, world, f.sharedMesh.bounds);
        }
        if (!any) { return new Bounds(Vector3.zero, Vector3.zero); }
        return result;
    }

    public static bool MeasurePart(
        GameObject root,
        Transform model,
        string partName,
        out Bounds bounds,
        out Vector3 centre)
    {
        bounds = new Bounds();
        centre = Vector3.zero;

        Transform part;
        // model is not checked for null here, so a caller must pass one.
        if (!TryFindPart(model.gameObject, partName, out part)) { return false; }

        Matrix4x4 modelM   = Matrix4x4.TRS(model.localPosition, model.localRotation, model.localScale);

        Bounds result = new Bounds();
        bool any = false;
        foreach (MeshFilter f in part.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) { continue; }
            Encapsulate(ref result, ref any, modelM * LocalRelativeTo(f.transform, model), f.sharedMesh.bounds);
        }
        foreach (SkinnedMeshRenderer r in part.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (r.sharedMesh == null) { continue; }
            Encapsulate(ref result, ref any, modelM * LocalRelativeTo(r.transform, model), r.sharedMesh.bounds);
        }

        if (!any) { return false; }
        bounds = result;
        centre = result.center;

        return true;
    }

    /// <summary>
    /// The product of the transforms between a descendant and a named ancestor,
    /// down-to-up, recorded as matrices rather than assumed.
    ///
    /// Most imports keep every renderer at the root where the exporter put it, so
    /// this is the identity there. It has to be handled anyway: a part that did
    /// happen to be parented under the model recorded the mount as its own
    /// <c>localPosition</c>, which reads as the part's own size.
    /// </summary>
    private static Matrix4x4 LocalRelativeTo(Transform child, Transform ancestor)
    {
        Matrix4x4 m = Matrix4x4.identity;
        Transform t = child;
        int guard = 0;
        // The guard stops after 64 levels. If ancestor is not above child, the walk goes to the
        // scene root and includes every transform on the way.
        while (t != null && t != ancestor && guard++ < 64)
        {
            // Parent matrices go on the left, so the product maps the child's space into the
            // ancestor's.
            m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
            t = t.parent;
        }
        return m;
    }

    public static void ReportPart(
        string modelName,
        string role,
        string partName,
        Bounds bounds,
        Vector3 centre)
    {
        if (DvergrSkyTramPlugin.Log == null) { return; }
        DvergrSkyTramPlugin.Log.LogInfo(string.Format(
            "Sky-Tram: {0} {1} = {2}  centre ({3:0.000}, {4:0.000}, {5:0.000})  size {6:0.000} x {7:0.000} x {8:0.000}",
            modelName, role, partName,
            centre.x, centre.y, centre.z,
            bounds.size.x, bounds.size.y, bounds.size.z));
    }

    /// <summary>
    /// Says which part of the imported model is missing, and that it is the names rather
    /// than the rig that are wrong.
    ///
    /// Tripo renumbers a model's parts every time it is re-exported, so a missing part
    /// usually means the configured name is out of date.
    /// </summary>
    public static void ReportMissingPart(string modelName, string role, string partName)
    {
        if (DvergrSkyTramPlugin.Log == null) { return; }
        DvergrSkyTramPlugin.Log.LogWarning(
            "Sky-Tram: " + modelName + " has no part named '" + partName + "' for the " + role + ". " +
            "Check [" + role + "Part] in the config; Tripo renumbers parts when the model is re-exported.");
    }

    private static Bounds BoundsOf(Transform t, bool includeChildren)
    {
        Bounds b = new Bounds();
        bool any = false;
        if (includeChildren)
        {
            foreach (Transform child in t)
            {
                // Each child's result is ORed in, and the shared any flag is set by Encapsulate as
                // well.
                any |= EncapsulateChild(ref b, ref any, child);
            }
        }
        // The empty fallback is a zero-sized box at t's own origin.
        if (!any) { return new Bounds(Vector3.zero, Vector3.zero); }
        return b;
    }

    private static bool EncapsulateChild(ref Bounds b, ref bool any, Transform child)
    {
        bool found = false;
        foreach (MeshFilter f in child.GetComponentsInChildren<MeshFilter>(true))
        {
            if (f.sharedMesh == null) { continue; }
            Encapsulate(ref b, ref any, LocalRelativeTo(f.transform, child.parent), f.sharedMesh.bounds);
            found = true;
        }
        return found;
    }

    private static void Encapsulate(ref Bounds result, ref bool any, Matrix4x4 m, Bounds local)
    {
        Vector3 c = m.MultiplyPoint3x4(local.center);
        // Each extent axis is transformed and its absolute components summed, giving the box that
        // holds the rotated box. For example, a 1x1 extent turned 45° about y gives about 1.414 on
        // both x and z.
        Vector3 e = local.extents;
        Vector3 ex = m.MultiplyVector(new Vector3(e.x, 0f, 0f));
        Vector3 ey = m.MultiplyVector(new Vector3(0f, e.y, 0f));
        Vector3 ez = m.MultiplyVector(new Vector3(0f, 0f, e.z));
        Vector3 
            extent = new Vector3(
                    Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                    Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                    Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));

        if (!any) { result = new Bounds(c, extent * 2f); any = true; return; }
        result.Encapsulate(new Bounds(c, extent * 2f));
    }

    public static string DescribePrefab(GameObject prefab)
    {
        if (prefab == null) { return "prefab is null"; }
        int children = 0;
        foreach (Transform _ in prefab.transform) { children++; }
        MeshFilter[]            mfs  = prefab.GetComponentsInChildren<MeshFilter>(true);
        SkinnedMeshRenderer[]   smrs = prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        Renderer[]              rnds = prefab.GetComponentsInChildren<Renderer>(true);
        int enabledRenderers = 0;
        for (int i = 0; i < rnds.Length; i++)
        {
            if (rnds[i] != null && rnds[i].enabled) { enabledRenderers++; }
        }
        int meshedFilters = 0;
        for (int i = 0; i < mfs.Length; i++)
        {
            if (mfs[i] != null && mfs[i].sharedMesh != null) { meshedFilters++; }
        }
        int meshedSkinned = 0;
        for (int i = 0; i < smrs.Length; i++)
        {
            if (smrs[i] != null && smrs[i].sharedMesh != null) { meshedSkinned++; }
        }
        return string.Format(
            "children={0} meshFilters={1} (with mesh {2}) skinned={3} (with mesh {4}) renderers={5} enabled={6} root activeSelf={7} activeInHierarchy={8}",
            children,
            mfs.Length, meshedFilters,
            smrs.Length, meshedSkinned,
            rnds.Length, enabledRenderers,
            prefab.activeSelf,
            prefab.activeInHierarchy);
    }

    public static string Describe(Bounds bounds)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(string.Format("{0:0.0} x {1:0.0} x {2:0.0} m", bounds.size.x, bounds.size.y, bounds.size.z));
        sb.Append(string.Format(", base at y {0:0.00}", bounds.min.y));
        return sb.ToString();
    }
}

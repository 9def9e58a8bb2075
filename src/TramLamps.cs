/*
 * Hangs lanterns beneath up to four named parts of a ship's hull. They go under one child object,
 * "SkyTramLamps", whose presence marks the ship as done. For each part it finds, HangPoint picks a
 * spot on the underside of the part's mesh. Place then builds a lantern from the lantern prefab's
 * meshes alone, adds a warm point light, and Fit scales it to a fixed height with its top at that
 * spot.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace DvergrSkyTram;

public static class TramLamps
{
    private const string PrefabName = "item_lantern";
    /// <summary>
    /// Target lantern height in metres for Fit.
    /// </summary>
    private const float Height = 0.7f;

    /// <summary>
    /// Hull child names that get a lantern, matched exactly anywhere under the ship.
    /// </summary>
    private static readonly string[] Parts = new string[] { "tripo_part_57", "tripo_part_43", "tripo_part_37", "tripo_part_5" };

    /// <summary>
    /// Returns what HangInner returns, or true when an exception is caught and logged.
    /// </summary>
    internal static bool Hang( TramShip ship )
    {
        try { return HangInner( ship ); }
        catch ( System.Exception ex )
        {
            DvergrSkyTramPlugin.Log.LogError( "Sky-Tram: lantern hang failed: " + ex.Message );
            return true;
        }
    }

    /// <summary>
    /// Returns false while the ship, its ZDO, the local player or the lantern prefab is
    /// unavailable. Returns true once lanterns are hung, when the ship already has them, or when
    /// the hull has none of the parts.
    /// </summary>
    private static bool HangInner( TramShip ship )
    {
        if ( ship == null || ship.Zdo == null || Player.m_localPlayer == null ) return false;
        // An existing holder means this ship was already done, so a repeat call adds nothing.
        if ( ship.transform.Find( "SkyTramLamps" ) != null ) return true;

        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = ( scene != null ) ? scene.GetPrefab( PrefabName ) : null;
        if ( prefab == null ) return false;

        GameObject holder = new GameObject( "SkyTramLamps" );
        holder.transform.SetParent( ship.transform, false );

        int hung = 0;
        var hungFrom = new StringBuilder();
        for ( int i = 0; i < Parts.Length; i++ )
        {
            Transform part = Find( ship.transform, Parts[i] );
            if ( part == null ) continue;

            Vector3 hook;
            if ( !HangPoint( ship.transform, part, out hook ) ) continue;
            if ( !Place( holder.transform, prefab, hook ) ) continue;

            hung++;
            if ( hungFrom.Length > 0 ) hungFrom.Append( ", " );
            hungFrom.Append( Parts[i] );
        }

        // The empty holder is destroyed, so the marker check above won't match it on later calls.
        if ( hung == 0 )
        {
            Object.Destroy( holder );
            DvergrSkyTramPlugin.Log.LogInfo( "Sky-Tram: this hull has none of the lantern segments." );
            return true;
        }

        DvergrSkyTramPlugin.Log.LogInfo( "Sky-Tram: hung " + hung + " lantern(s) from " + hungFrom + "." );
        return true;
    }

    /// <summary>
    /// Builds a lantern only from the prefab's meshes and adds its own light. It stays inactive
    /// until it has its light, and is fitted once active, since an inactive renderer has empty
    /// bounds; nothing is drawn before the frame ends, so a half-built lantern is never seen.
    /// </summary>
    private static bool Place( Transform root, GameObject prefab, Vector3 hangPoint )
    {
        GameObject holder = new GameObject( "SkyTramLantern" );
        holder.SetActive( false );
        holder.transform.SetParent( root, false );
        holder.transform.localPosition = hangPoint;
        holder.transform.localRotation = Quaternion.identity;

        GameObject lamp = new GameObject( "Lantern" );
        lamp.transform.SetParent( holder.transform, false );
        CopyVisual( prefab.transform, lamp.transform );

        // A prefab with no mesh renderer would give an invisible lantern, so the lantern is
        // dropped and the part counts as not hung.
        if ( lamp.GetComponentInChildren<MeshRenderer>( true ) == null )
        {
            Object.Destroy( holder );
            return false;
        }

        Light lume = holder.AddComponent<Light>();
        lume.type = LightType.Point;
        lume.color = new Color( 1f, 0.72f, 0.4f, 1f );
        lume.range = 8f;
        lume.intensity = 1.2f;
        lume.shadows = LightShadows.None;

        holder.SetActive( true );
        Fit( holder.transform, lamp );
        return true;
    }

    /// <summary>
    /// Copies the mesh and materials of source and of each descendant onto a matching tree under
    /// dest, keeping local position, rotation and scale. No colliders, scripts or other components
    /// are copied.
    /// </summary>
    private static void CopyVisual( Transform source, Transform dest )
    {
        MeshFilter mf = source.GetComponent<MeshFilter>();
        MeshRenderer mr = source.GetComponent<MeshRenderer>();
        if ( mf != null && mf.sharedMesh != null && mr != null )
        {
            dest.gameObject.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
            MeshRenderer r = dest.gameObject.AddComponent<MeshRenderer>();
            r.sharedMaterials = mr.sharedMaterials;
        }

        for ( int i = 0; i < source.childCount; i++ )
        {
            Transform child = source.GetChild( i );
            if ( child == null ) continue;

            GameObject next = new GameObject( child.name );
            next.transform.SetParent( dest, false );
            next.transform.localPosition = child.localPosition;
            next.transform.localRotation = child.localRotation;
            next.transform.localScale = child.localScale;
            CopyVisual( child, next.transform );
        }
    }

    /// <summary>
    /// Scales the lamp so its combined renderer bounds are Height tall; for example, 1.4 m tall
    /// gives scale 0.5 for 0.7 m. Heights outside 0.05 to 20 m are left unscaled. Then it shifts
    /// the lamp so the top centre of its bounds sits at the holder's origin, which is the hang
    /// point.
    /// </summary>
    private static void Fit( Transform holder, GameObject lamp )
    {
        Renderer[] seen = lamp.GetComponentsInChildren<Renderer>( true );
        if ( seen == null || seen.Length == 0 ) return;

        Bounds all = seen[0].bounds;
        for ( int i = 1; i < seen.Length; i++ )
        { if ( seen[i] != null ) all.Encapsulate( seen[i].bounds ); }

        float tall = all.size.y;
        if ( tall > 0.05f && tall < 20f ) lamp.transform.localScale = Vector3.one * ( Height / tall );

        // Bounds are measured again because the scaling changed them.
        seen = lamp.GetComponentsInChildren<Renderer>( true );
        all = seen[0].bounds;
        for ( int i = 1; i < seen.Length; i++ )
        { if ( seen[i] != null ) all.Encapsulate( seen[i].bounds ); }

        // World-space bounds are brought into holder space so the shifts are in the lamp's parent
        // frame.
        Vector3 crown = holder.InverseTransformPoint( new Vector3( all.center.x, all.max.y, all.center.z ) );
        lamp.transform.localPosition -= new Vector3( 0f, crown.y, 0f );

        Vector3 axis = holder.InverseTransformPoint( all.center );
        lamp.transform.localPosition -= new Vector3( axis.x, 0f, axis.z );
    }

    /// <summary>
    /// Takes every vertex of the part's first mesh into ship space and averages those in the lowest
    /// quarter of its height. For a mesh spanning y 0 to 4 the cut is at 1, so vertices at y 1 or
    /// lower are averaged. Fails when the mesh isn't readable on the CPU.
    /// </summary>
    private static bool HangPoint( Transform ship, Transform part, out Vector3 local )
    {
        local = Vector3.zero;

        MeshFilter mf = part.GetComponentInChildren<MeshFilter>( true );
        Mesh mesh = ( mf != null ) ? mf.sharedMesh : null;
        if ( mesh == null || !mesh.isReadable ) return false;

        Vector3[] points = mesh.vertices;
        if ( points == null || points.Length == 0 ) return false;

        float low = float.MaxValue;
        float high = float.MinValue;
        Vector3[] inShip = new Vector3[points.Length];
        for ( int i = 0; i < points.Length; i++ )
        {
            Vector3 here = ship.InverseTransformPoint( mf.transform.TransformPoint( points[i] ) );
            inShip[i] = here;
            if ( here.y < low ) low = here.y;
            if ( here.y > high ) high = here.y;
        }

        float hem = low + ( high - low ) * 0.25f;

        Vector3 sum = Vector3.zero;
        int seen = 0;
        for ( int i = 0; i < inShip.Length; i++ )
        {
            if ( inShip[i].y > hem ) continue;
            sum += inShip[i];
            seen++;
        }
        if ( seen == 0 ) return false;

        local = sum / seen;
        return true;
    }

    /// <summary>
    /// Searches every descendant, inactive ones included, and returns the first with that exact
    /// name.
    /// </summary>
    private static Transform Find( Transform root, string name )
    {
        Transform[] all = root.GetComponentsInChildren<Transform>( true );
        for ( int i = 0; i < all.Length; i++ )
            if ( all[i] != null && all[i].name == name ) return all[i];
        return null;
    }
}

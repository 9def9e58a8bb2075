// Stand-in for the game's own assembly: the network and world-data layer (ZDOID, ZDO, ZDOVars,
// ZDOMan, ZNet, ZNetPeer, ZNetView, ZNetScene, ZRoutedRpc, ZPackage, ZSyncTransform,
// StringExtensionMethods) and the stand-in-only host start-up `StandIn.Net`.
//
// The process is always one listening host: every ZDO lives in this process, routed calls to the
// host are delivered synchronously; there are no remote peers, so a call addressed to another
// peer goes nowhere.
//
// Objects are NOT created automatically for ZDOs near the player. The plug-in handles ZDOs
// without a live object itself (it moves unloaded ships by their ZDO, reads unloaded nodes from
// the ZDO directory and brings saved ships back with TramPiece.SpawnExisting), and within one
// stand-in session nothing is ever unloaded, so no such pass is needed. ZNetScene.CreateObject is
// there for a caller (or a test) that wants to load a ZDO by hand.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>String hashing that gives the same number on every run and every machine.</summary>
public static class StringExtensionMethods
{
    // string.GetHashCode is randomised per process, and prefab hashes are stored in ZDOs, so a
    // fixed hash is needed. This is FNV-1a over the UTF-16 code units.
    public static int GetStableHashCode(this string str)
    {
        if (str == null)
        {
            return 0;
        }
        uint hash = 2166136261u;
        for (int i = 0; i < str.Length; i++)
        {
            hash ^= str[i];
            hash *= 16777619u;
        }
        return (int)hash;
    }
}

/// <summary>The id of one world object: the peer that made it and a number from that peer.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID
    {
        get { return m_userID; }
    }

    public uint ID
    {
        get { return m_id; }
    }

    public bool IsNone()
    {
        return m_userID == 0L && m_id == 0u;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.m_userID == b.m_userID && a.m_id == b.m_id;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public bool Equals(ZDOID other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && this == other;
    }

    public override int GetHashCode()
    {
        return m_userID.GetHashCode() ^ ((int)m_id * 397);
    }

    public override string ToString()
    {
        return m_userID + ":" + m_id;
    }
}

/// <summary>
/// The saved data of one world object: position, rotation, prefab, owner and typed values by key.
/// Keys are the stable hash of their name, so the string and int forms of a call reach the same
/// value. Each value type has its own table, as a key written as an int is not read as a float.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;

    // The directory holding this ZDO; null once it has been destroyed.
    internal ZDOMan m_man;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;

    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, float> m_floats;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, Vector3> m_vec3s;
    private Dictionary<int, ZDOID> m_zdoids;
    private Dictionary<int, byte[]> m_bytes;

    internal ZDO(ZDOMan man, ZDOID id, Vector3 position)
    {
        m_man = man;
        m_uid = id;
        m_position = position;
    }

    /// <summary>Whether the ZDO is kept in the save when nothing holds it loaded.</summary>
    public bool Persistent { get; set; }

    public bool IsValid()
    {
        return m_man != null;
    }

    // ---- transform and identity -------------------------------------------------------

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 position)
    {
        m_position = position;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rotation)
    {
        m_rotation = rotation;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        if (prefab == m_prefab)
        {
            return;
        }
        int old = m_prefab;
        m_prefab = prefab;
        // The directory lists ZDOs by prefab for the iterative lookup, so it must hear of the move.
        if (m_man != null)
        {
            m_man.MovePrefab(this, old);
        }
    }

    // ---- ownership --------------------------------------------------------------------

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner()
    {
        return m_owner != 0L && m_man != null && m_owner == m_man.GetMyID();
    }

    // ---- typed values -----------------------------------------------------------------

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, int value) => Put(ref m_ints, hash, value);
    public void Set(int hash, long value) => Put(ref m_longs, hash, value);
    public void Set(int hash, float value) => Put(ref m_floats, hash, value);

    public void Set(int hash, string value) => Put(ref m_strings, hash, value ?? string.Empty);
    public void Set(int hash, Vector3 value) => Put(ref m_vec3s, hash, value);
    public void Set(int hash, ZDOID value) => Put(ref m_zdoids, hash, value);

    public void Set(int hash, byte[] value)
    {
        // A null array clears the key, so a later read gets the caller's default.
        if (value == null)
        {
            Drop(m_bytes, hash);
            return;
        }
        // Copied so a caller that reuses its buffer does not change the saved data.
        Put(ref m_bytes, hash, (byte[])value.Clone());
    }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => Read(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Read(m_longs, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Read(m_floats, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Read(m_strings, hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(m_vec3s, hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Read(m_zdoids, hash, ZDOID.None);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        byte[] data = Read(m_bytes, hash, null);
        return data != null ? (byte[])data.Clone() : defaultValue;
    }

    public void RemoveVec3(string name) => Drop(m_vec3s, name.GetStableHashCode());
    public void RemoveZDOID(string name) => Drop(m_zdoids, name.GetStableHashCode());

    private static void Put<T>(ref Dictionary<int, T> table, int hash, T value)
    {
        // Tables are made on first write; most ZDOs use only two or three value types.
        if (table == null)
        {
            table = new Dictionary<int, T>();
        }
        table[hash] = value;
    }

    private static T Read<T>(Dictionary<int, T> table, int hash, T defaultValue)
    {
        T value;
        return table != null && table.TryGetValue(hash, out value) ? value : defaultValue;
    }

    private static void Drop<T>(Dictionary<int, T> table, int hash)
    {
        if (table != null)
        {
            table.Remove(hash);
        }
    }

    public override string ToString()
    {
        return "ZDO " + m_uid;
    }
}

/// <summary>Key hashes of the values the game itself writes on ZDOs.</summary>
public static class ZDOVars
{
    // The player ID of whoever built a piece; 0 when no player placed it.
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>The directory of every ZDO in the world, by id and by prefab.</summary>
public class ZDOMan
{
    // The iterative prefab lookup hands back this many matches per call.
    private const int BatchSize = 32;

    public static ZDOMan instance { get; internal set; }

    private readonly long m_sessionID;
    private uint m_nextUid;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<int, List<ZDO>> m_objectsByPrefab = new Dictionary<int, List<ZDO>>();

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    /// <summary>This peer's uid, which new ZDOs carry in their id and as their owner.</summary>
    public long GetMyID()
    {
        return m_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(m_sessionID, ++m_nextUid);
        ZDO zdo = new ZDO(this, id, position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID.Add(id, zdo);
        // The prefab is set after the ZDO is listed, so SetPrefab files it under its prefab.
        ListUnder(zdo, 0);
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    /// <summary>
    /// Makes a ZDO under the id it already has, as the game does for one that another peer made
    /// or an earlier session saved: its user part is that peer's or session's, not this one's.
    /// </summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        ZDO zdo = new ZDO(this, uid, position);
        m_objectsByID.Add(uid, zdo);
        ListUnder(zdo, 0);
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    /// <summary>
    /// Removes the ZDO from the world. A live object standing for it is destroyed too (at the end
    /// of the frame), as an object whose world data is gone is removed from the scene.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_man != this)
        {
            return;
        }
        ZNetScene scene = ZNetScene.instance;
        if (scene != null)
        {
            ZNetView view = scene.Unregister(zdo);
            if (view != null)
            {
                Object.Destroy(view.gameObject);
            }
        }
        m_objectsByID.Remove(zdo.m_uid);
        List<ZDO> list;
        if (m_objectsByPrefab.TryGetValue(zdo.GetPrefab(), out list))
        {
            list.Remove(zdo);
        }
        zdo.m_man = null;
    }

    /// <summary>
    /// Adds to `zdos` the next batch of ZDOs of `prefab` in the order they were made, and moves
    /// `index` past them: it holds the id to go on from, so a ZDO destroyed between two calls
    /// shifts nothing that is still to come, as the game's walk over its world areas does.
    /// Returns true on the call that finishes the scan (the batch that reached the end, or at once
    /// when there is nothing left), and true again when asked after that.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        List<ZDO> list;
        if (string.IsNullOrEmpty(prefab) || !m_objectsByPrefab.TryGetValue(prefab.GetStableHashCode(), out list))
        {
            return true;
        }
        uint from = (uint)Math.Max(0, index);
        List<ZDO> left = list.Where(z => z.m_uid.ID >= from).OrderBy(z => z.m_uid.ID).ToList();
        int take = Math.Min(left.Count, BatchSize);
        zdos.AddRange(left.Take(take));
        if (take > 0)
        {
            index = (int)left[take - 1].m_uid.ID + 1;
        }
        return take == left.Count;
    }

    internal void MovePrefab(ZDO zdo, int oldPrefab)
    {
        List<ZDO> list;
        if (m_objectsByPrefab.TryGetValue(oldPrefab, out list))
        {
            list.Remove(zdo);
        }
        ListUnder(zdo, zdo.GetPrefab());
    }

    private void ListUnder(ZDO zdo, int prefab)
    {
        List<ZDO> list;
        if (!m_objectsByPrefab.TryGetValue(prefab, out list))
        {
            list = new List<ZDO>();
            m_objectsByPrefab.Add(prefab, list);
        }
        list.Add(zdo);
    }
}

/// <summary>Another peer in the session, as the host sees it.</summary>
public class ZNetPeer
{
    public long m_uid;

    // The player character's ID, which differs from the peer uid.
    public long m_playerID;
}

/// <summary>The session: whether this process is the server, its uid, peers and clock.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private static long s_uid;

    private bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>This peer's uid (the host's, here).</summary>
    public static long GetUID()
    {
        return s_uid;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    /// <summary>Seconds of world time, which here runs with the frame clock.</summary>
    public double GetTimeSeconds()
    {
        return Time.time;
    }

    /// <summary>The connected peer with this uid; null for this process's own uid or an unknown one.</summary>
    public ZNetPeer GetPeer(long uid)
    {
        for (int i = 0; i < m_peers.Count; i++)
        {
            if (m_peers[i].m_uid == uid)
            {
                return m_peers[i];
            }
        }
        return null;
    }

    /// <summary>The server's peer, as a client sees it. The host has no peer for itself.</summary>
    public ZNetPeer GetServerPeer()
    {
        return null;
    }

    internal void Begin(long uid)
    {
        instance = this;
        s_uid = uid;
        m_isServer = true;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            s_uid = 0L;
        }
    }
}

/// <summary>
/// Ties a GameObject to its ZDO. Awake makes a new ZDO for the object's prefab at its position,
/// or takes the saved one handed over through m_useInitZDO/m_initZDO, and lists the object in
/// ZNetScene. Destroying the object leaves the ZDO in the world (as unloading does); removing
/// both is ZNetScene.Destroy.
/// </summary>
public class ZNetView : MonoBehaviour
{
    // Set around an Instantiate to have the new object take an existing ZDO instead of a new one.
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;

    // Private and not serialized, so an Instantiate copy starts with none and Awake makes its own.
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            // Taken by the first view that wakes, so a second view in the same object cannot
            // share it.
            m_initZDO = null;
        }
        else
        {
            ZDOMan man = ZDOMan.instance;
            // Without a world there is nothing to attach to; the view stays invalid.
            if (man == null)
            {
                return;
            }
            m_zdo = man.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent;
        }
        ZNetScene scene = ZNetScene.instance;
        if (scene != null)
        {
            scene.Register(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene != null && m_zdo != null)
        {
            scene.Unregister(m_zdo, this);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        if (!IsValid() || m_zdo.IsOwner())
        {
            return;
        }
        m_zdo.SetOwner(m_zdo.m_man.GetMyID());
    }

    /// <summary>The prefab this object was made from: its name without the "(Clone)" suffix.</summary>
    private string GetPrefabName()
    {
        string name = gameObject.name;
        int cut = name.IndexOf('(');
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }

    /// <summary>Lets go of the ZDO without touching it, so the object can go while the ZDO stays.</summary>
    private void ResetZDO()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene != null && m_zdo != null)
        {
            scene.Unregister(m_zdo, this);
        }
        m_zdo = null;
    }
}

/// <summary>The prefabs the world can spawn, by name hash, and the live object of each ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    // Private in the game and reached by reflection in src; internal so the stand-in can read it.
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public GameObject GetPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        GameObject prefab;
        return m_namedPrefabs.TryGetValue(hash, out prefab) ? prefab : null;
    }

    /// <summary>Stand-in only: adds a prefab to both m_prefabs and m_namedPrefabs.</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            return;
        }
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>The live object of a ZDO, or null when it has none here.</summary>
    public GameObject FindInstance(ZDO zdo)
    {
        ZNetView view;
        if (zdo == null || !m_instances.TryGetValue(zdo, out view))
        {
            return null;
        }
        // A view destroyed without OnDestroy running yet compares equal to null.
        return view != null ? view.gameObject : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDOMan man = ZDOMan.instance;
        return man != null ? FindInstance(man.GetZDO(id)) : null;
    }

    /// <summary>
    /// Whether the zone of a point is loaded with its objects. The stand-in makes each object as
    /// it is placed and streams nothing in or out, so an area is ready where the game keeps zones
    /// loaded: the local player's 64 m zone and two more on every side.
    /// </summary>
    public bool IsAreaReady(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }
        Vector3 here = player.transform.position;
        return Math.Abs(Zone(point.x) - Zone(here.x)) <= 2 && Math.Abs(Zone(point.z) - Zone(here.z)) <= 2;
    }

    private static int Zone(float coordinate)
    {
        return (int)Math.Floor((coordinate + 32f) / 64f);
    }

    /// <summary>Removes an object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            Unregister(zdo, view);
            if (zdo.m_man != null)
            {
                zdo.m_man.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    /// <summary>
    /// Makes the live object of a ZDO from its prefab, handing the ZDO to the new ZNetView. Null
    /// when the prefab is not known. The stand-in never calls this on its own (see the file head).
    /// </summary>
    public GameObject CreateObject(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return null;
        }
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
        {
            return null;
        }
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        try
        {
            return Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
    }

    internal void Register(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    // Only the view that is listed is taken out, so a stale view cannot unlist a newer one.
    internal void Unregister(ZDO zdo, ZNetView view)
    {
        ZNetView listed;
        if (m_instances.TryGetValue(zdo, out listed) && ReferenceEquals(listed, view))
        {
            m_instances.Remove(zdo);
        }
    }

    internal ZNetView Unregister(ZDO zdo)
    {
        ZNetView listed;
        if (m_instances.TryGetValue(zdo, out listed))
        {
            m_instances.Remove(zdo);
            return listed;
        }
        return null;
    }

    internal void Begin()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>
/// Keeps a ZDO's position and rotation in step with its object: the owner writes its transform
/// into the ZDO, any other peer takes the transform from the ZDO.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void LateUpdate()
    {
        // Looked up here rather than in Awake, as the ZNetView may be added after this component.
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            zdo.SetPosition(transform.position);
            zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
        }
    }
}

/// <summary>
/// Calls by name between peers. On this host a call for the host or for everybody is delivered at
/// once to the handler registered here, with the host's uid as the sender; a call for another
/// peer goes nowhere. Arguments travel through a ZPackage, as on the wire,
/// and must have exactly the types the handler was registered with.
/// </summary>
public class ZRoutedRpc
{
    // The target meaning every peer, this one included.
    public const long Everybody = 0L;

    public static ZRoutedRpc instance { get; internal set; }

    private sealed class Handler
    {
        public Type[] Types;
        public Action<long, ZPackage> Call;
    }

    private readonly Dictionary<string, Handler> m_functions = new Dictionary<string, Handler>();

    public void Register<T>(string name, Action<long, T> f)
    {
        Add(name, new[] { typeof(T) }, (s, p) => f(s, ZPackage.Read<T>(p)));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        Add(name, new[] { typeof(T), typeof(U) }, (s, p) =>
        {
            T t = ZPackage.Read<T>(p);
            U u = ZPackage.Read<U>(p);
            f(s, t, u);
        });
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        Add(name, new[] { typeof(T), typeof(U), typeof(V) }, (s, p) =>
        {
            T t = ZPackage.Read<T>(p);
            U u = ZPackage.Read<U>(p);
            V v = ZPackage.Read<V>(p);
            f(s, t, u, v);
        });
    }

    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f)
    {
        Add(name, new[] { typeof(T), typeof(U), typeof(V), typeof(B), typeof(K) }, (s, p) =>
        {
            T t = ZPackage.Read<T>(p);
            U u = ZPackage.Read<U>(p);
            V v = ZPackage.Read<V>(p);
            B b = ZPackage.Read<B>(p);
            K k = ZPackage.Read<K>(p);
            f(s, t, u, v, b, k);
        });
    }

    /// <summary>Calls `method` on everybody.</summary>
    public void InvokeRoutedRPC(string method, params object[] parameters)
    {
        InvokeRoutedRPC(Everybody, method, parameters);
    }

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        if (parameters == null)
        {
            parameters = new object[0];
        }
        long self = ZNet.GetUID();
        // A call for a uid that is neither this process nor everybody never runs here.
        if (target != Everybody && target != self)
        {
            return;
        }

        Handler handler;
        if (method == null || !m_functions.TryGetValue(method, out handler))
        {
            System.Console.Error.WriteLine("ZRoutedRpc: no handler registered for " + method + "; call dropped.");
            return;
        }
        try
        {
            handler.Call(self, Pack(method, handler.Types, parameters));
        }
        catch (Exception e)
        {
            // In the game the receiving peer unpacks and runs the call from its network loop, so
            // neither a bad argument nor a failing handler reaches the caller; both are logged and
            // kept for tests instead.
            StandIn.Frames.Errors.Add(e);
            if (StandIn.Frames.Rethrow)
            {
                throw;
            }
            System.Console.Error.WriteLine("ZRoutedRpc." + method + ": " + e);
        }
    }

    private void Add(string name, Type[] types, Action<long, ZPackage> call)
    {
        // A second registration of a name replaces the first, so re-initialising is harmless.
        m_functions[name] = new Handler { Types = types, Call = call };
    }

    // Writes the arguments as the wire would, refusing any that the handler would read as
    // something else.
    private static ZPackage Pack(string method, Type[] types, object[] parameters)
    {
        if (parameters.Length != types.Length)
        {
            throw new ArgumentException("ZRoutedRpc." + method + " takes " + types.Length
                + " argument(s) but was called with " + parameters.Length + ".");
        }
        ZPackage package = new ZPackage();
        for (int i = 0; i < parameters.Length; i++)
        {
            object value = parameters[i];
            bool nullable = types[i] == typeof(string) || types[i] == typeof(byte[]);
            if (value == null ? !nullable : value.GetType() != types[i])
            {
                throw new ArgumentException("ZRoutedRpc." + method + ": argument " + (i + 1) + " is "
                    + (value == null ? "null" : value.GetType().Name) + " but the handler reads " + types[i].Name + ".");
            }
            package.WriteObject(value, types[i]);
        }
        package.SetPos(0);
        return package;
    }
}

/// <summary>A byte buffer that values are written into and read back from in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null)
        {
            m_stream.Write(data, 0, data.Length);
        }
        // Reading starts at the beginning of the data handed in.
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? string.Empty);

    public void Write(byte[] data)
    {
        byte[] bytes = data ?? new byte[0];
        m_writer.Write(bytes.Length);
        m_writer.Write(bytes);
    }

    public void Write(ZPackage package)
    {
        Write(package != null ? package.GetArray() : null);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(Vector2i v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        byte[] bytes = m_reader.ReadBytes(length);
        if (bytes.Length != length)
        {
            throw new EndOfStreamException("ZPackage: byte array runs past the end of the package.");
        }
        return bytes;
    }

    public ZPackage ReadPackage()
    {
        return new ZPackage(ReadByteArray());
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    /// <summary>Everything written, from the start.</summary>
    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    // The routed calls write and read one value of a known type through these tables.
    private static readonly Dictionary<Type, Action<ZPackage, object>> s_writers = new Dictionary<Type, Action<ZPackage, object>>
    {
        { typeof(int), (p, v) => p.Write((int)v) },
        { typeof(uint), (p, v) => p.Write((uint)v) },
        { typeof(long), (p, v) => p.Write((long)v) },
        { typeof(ulong), (p, v) => p.Write((ulong)v) },
        { typeof(float), (p, v) => p.Write((float)v) },
        { typeof(double), (p, v) => p.Write((double)v) },
        { typeof(bool), (p, v) => p.Write((bool)v) },
        { typeof(byte), (p, v) => p.Write((byte)v) },
        { typeof(string), (p, v) => p.Write((string)v) },
        { typeof(byte[]), (p, v) => p.Write((byte[])v) },
        { typeof(Vector3), (p, v) => p.Write((Vector3)v) },
        { typeof(Quaternion), (p, v) => p.Write((Quaternion)v) },
        { typeof(Vector2i), (p, v) => p.Write((Vector2i)v) },
        { typeof(ZDOID), (p, v) => p.Write((ZDOID)v) },
        { typeof(ZPackage), (p, v) => p.Write((ZPackage)v) },
    };

    private static readonly Dictionary<Type, Func<ZPackage, object>> s_readers = new Dictionary<Type, Func<ZPackage, object>>
    {
        { typeof(int), p => p.ReadInt() },
        { typeof(uint), p => p.ReadUInt() },
        { typeof(long), p => p.ReadLong() },
        { typeof(ulong), p => p.ReadULong() },
        { typeof(float), p => p.ReadSingle() },
        { typeof(double), p => p.ReadDouble() },
        { typeof(bool), p => p.ReadBool() },
        { typeof(byte), p => p.ReadByte() },
        { typeof(string), p => p.ReadString() },
        { typeof(byte[]), p => p.ReadByteArray() },
        { typeof(Vector3), p => p.ReadVector3() },
        { typeof(Quaternion), p => p.ReadQuaternion() },
        { typeof(Vector2i), p => p.ReadVector2i() },
        { typeof(ZDOID), p => p.ReadZDOID() },
        { typeof(ZPackage), p => p.ReadPackage() },
    };

    internal void WriteObject(object value, Type type)
    {
        Action<ZPackage, object> write;
        if (!s_writers.TryGetValue(type, out write))
        {
            throw new NotSupportedException("ZPackage cannot carry a " + type.Name + ".");
        }
        write(this, value);
    }

    internal static T Read<T>(ZPackage p)
    {
        Func<ZPackage, object> read;
        if (!s_readers.TryGetValue(typeof(T), out read))
        {
            throw new NotSupportedException("ZPackage cannot carry a " + typeof(T).Name + ".");
        }
        return (T)read(p);
    }
}

namespace StandIn
{
    /// <summary>
    /// Stand-in only: starts and stops the game's network side as one listening host.
    /// </summary>
    public static class Net
    {
        /// <summary>The host's peer uid when StartHost is given none.</summary>
        public const long DefaultHostUid = 100000001L;

        private static GameObject s_root;

        /// <summary>
        /// Creates ZNet (server, with the given uid), ZDOMan, ZRoutedRpc, ZNetScene (no prefabs
        /// yet), ZoneSystem and WorldGenerator. A host already running is stopped first.
        /// </summary>
        public static void StartHost(long uid = DefaultHostUid)
        {
            if (uid == 0L)
            {
                throw new ArgumentException("A host uid cannot be 0, which means no owner.", nameof(uid));
            }
            Stop();
            ZDOMan.instance = new ZDOMan(uid);
            ZRoutedRpc.instance = new ZRoutedRpc();
            WorldGenerator.instance = new WorldGenerator();

            s_root = new GameObject("_NetScene");
            Object.DontDestroyOnLoad(s_root);
            s_root.AddComponent<ZNet>().Begin(uid);
            s_root.AddComponent<ZNetScene>().Begin();
            s_root.AddComponent<ZoneSystem>().Begin();
        }

        /// <summary>Tears the host down. Live ZNetViews lose their ZDOs with the directory.</summary>
        public static void Stop()
        {
            if (s_root != null)
            {
                Object.DestroyImmediate(s_root);
            }
            s_root = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
            WorldGenerator.instance = null;
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
    }
}

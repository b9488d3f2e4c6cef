// Stand-in for the game's network objects: ZDOID, ZDO (an object's shared state, with one owner peer),
// ZNetView (a client's view of a ZDO), ZNetScene (prefabs by name, and a view for an existing ZDO) and
// ZSyncTransform (moves a view that is not the owner to its ZDO's position).
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public uint ID;

    public static ZDOID None { get { return default(ZDOID); } }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return a.ID != b.ID; }
    public override bool Equals(object obj) { return obj is ZDOID && ((ZDOID)obj).ID == ID; }
    public override int GetHashCode() { return (int)ID; }
    public override string ToString() { return ID.ToString(); }
}

/// <summary>An object's shared state. Every client's view of the object holds the same ZDO.</summary>
public class ZDO
{
    static uint s_nextId;
    readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    readonly Dictionary<string, ZDOID> m_ids = new Dictionary<string, ZDOID>();
    Vector3 m_position;

    public readonly ZDOID m_uid;
    public readonly string m_prefab;
    /// <summary>The peer that owns it.</summary>
    public int m_owner;

    public ZDO(string prefab, Vector3 position, int owner)
    {
        m_uid = new ZDOID { ID = ++s_nextId };
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    public void Set(string name, ZDOID id) { m_ids[name] = id; }
    public void Set(string name, float value) { m_floats[name] = value; }
    public void Set(string name, int value) { m_ints[name] = value; }
    public ZDOID GetZDOID(string name) { ZDOID v; return m_ids.TryGetValue(name, out v) ? v : ZDOID.None; }
    public float GetFloat(string name) { float v; return m_floats.TryGetValue(name, out v) ? v : 0f; }
    public int GetInt(string name) { int v; return m_ints.TryGetValue(name, out v) ? v : 0; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Vector3 GetPosition() { return m_position; }
}

/// <summary>A client's view of a ZDO: it makes a new ZDO owned by its peer on Awake, unless the scene
/// hands it an existing one.</summary>
public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO(name.Replace("(Clone)", ""), transform.position, gameObject.peer);
        m_initZDO = null;
    }

    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.m_owner == gameObject.peer; }
    public ZDO GetZDO() { return m_zdo; }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = gameObject.peer; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject p in m_prefabs) if (p && p.name == name) return p;
        return null;
    }

    /// <summary>Makes this peer's view of an object that exists as a ZDO, as for one another client made.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        return Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
    }
}

public class ZSyncTransform : MonoBehaviour
{
    ZNetView m_nview;

    void Awake() { m_nview = GetComponent<ZNetView>(); }

    void Update()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) transform.position = m_nview.GetZDO().GetPosition();
    }
}

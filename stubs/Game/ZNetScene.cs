// Stand-in for the game's ZNetScene: the networked prefabs by name hash and the live instances by ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    // Builds m_namedPrefabs from m_prefabs (a patch target; the host raises it at start).
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Zones of 64 m: each frame the owner's objects write where they are into their ZDOs; an object
    // more than one zone from the player's zone is then unloaded (its ZDO stays), and made again from
    // its ZDO, under its old name, once its zone is near the player.
    readonly Dictionary<ZDOID, string> m_unloaded = new Dictionary<ZDOID, string>();

    static int Zone(float v) => Mathf.FloorToInt((v + 32f) / 64f);

    static bool InActiveArea(Vector3 p, Vector3 player) =>
        Mathf.Abs(Zone(p.x) - Zone(player.x)) <= 1 && Mathf.Abs(Zone(p.z) - Zone(player.z)) <= 1;

    void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        bool zones = player != null && ZDOMan.instance != null;
        Vector3 at = zones ? player.transform.position : Vector3.zero;
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
        {
            if (view == null || view.GetZDO() == null) continue;
            ZDO zdo = view.GetZDO();
            if (view.IsOwner())
            {
                zdo.SetPosition(view.transform.position);
                zdo.SetRotation(view.transform.rotation);
            }
            if (!zones || view.GetComponent<Player>() != null || InActiveArea(view.transform.position, at)) continue;
            m_instances.Remove(zdo.m_uid);
            m_unloaded[zdo.m_uid] = view.gameObject.name;
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
        if (!zones) return;
        foreach (KeyValuePair<ZDOID, string> gone in new List<KeyValuePair<ZDOID, string>>(m_unloaded))
        {
            ZDO zdo = ZDOMan.instance.GetZDO(gone.Key);
            if (zdo != null && !InActiveArea(zdo.GetPosition(), at)) continue;
            m_unloaded.Remove(gone.Key);
            GameObject prefab = zdo != null ? GetPrefab(zdo.GetPrefab()) : null;
            if (prefab == null) continue;
            ZNetView.s_useZDO = zdo;
            GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_useZDO = null;
            go.name = gone.Value;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        if (id.IsNone() || !m_instances.TryGetValue(id, out ZNetView view) || view == null) return null;
        return view.gameObject;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    internal void RemoveInstance(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo.m_uid, out ZNetView view) && (object)view != null && view.GetZDO() == zdo)
            m_instances.Remove(zdo.m_uid);
    }

    // Removes the object and its ZDO.
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo.m_uid);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
            view.ResetZDO();
        }
        UnityEngine.Object.Destroy(go);
    }
}

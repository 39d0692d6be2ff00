// Stand-in for the game's world database (ZDOMan, ZDO, ZDOID, ZDOVars): typed values keyed by stable hash, all local.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDO
{
    public ZDOID m_uid;
    int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true;

    readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> vecs = new Dictionary<int, Vector3>();

    public ZDO(ZDOID id, Vector3 position, int prefab, long owner)
    {
        m_uid = id;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    // The pair of hashes that hold a ZDOID (user id and id, both stored as longs).
    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    /// <summary>
    /// Each setter only stores the value in its table. The game's ZDO also raises its data revision
    /// on a change, so the change is sent to peers; this stub keeps no revision and sends nothing.
    /// </summary>
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => strings[hash] = value;
    public void Set(int hash, Vector3 value) => vecs[hash] = value;

    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    public override string ToString() => "ZDO " + m_uid;
}

// All ZDOs of the world; this peer is the only one, so every ZDO is here.
public class ZDOMan
{
    public static ZDOMan instance;

    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    uint nextId = 1;

    public ZDOMan() { instance = this; }

    public long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), nextId++), position, prefabHash, GetSessionID());
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // The ZDOs of one prefab, loaded or not.
    internal List<ZDO> WithPrefab(int prefabHash) => new List<ZDO>(objects.Values).FindAll(z => z.GetPrefab() == prefabHash);

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        objects.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }
}

// The hashes of the game's own ZDO keys.
public static class ZDOVars
{
    public static readonly int s_attachJointHash = "attachJoint".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
}

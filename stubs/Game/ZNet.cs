// Stand-in for the game's network (ZNet, ZNetPeer, ISocket, World): one player hosting the world "Meadow", no peers.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
}

public class World
{
    public string m_worldName;

    public World(string name) { m_worldName = name; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // This peer's id; ZDOs made here carry it.
    public const long LocalUID = 1234567890L;
    // World time (seconds) when the world starts; it runs with Time.time.
    public const double StartTime = 2000.0;

    static World s_world;
    public static World World => s_world;

    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    void Awake()
    {
        instance = this;
        s_world = new World("Meadow");
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static long GetUID() => LocalUID;
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public bool IsAdmin(string hostName) => true;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public double GetTimeSeconds() => StartTime + Time.time;
    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));
}

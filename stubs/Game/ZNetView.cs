// Stand-in for the game's networked objects and RPCs (ZNetView, ZRoutedRpc, ZPackage): RPCs run locally and at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

/// <summary>
/// A ZPackage handed to an RPC reaches the handler as a copy of its bytes, read from the start.
/// RpcCall finds the handler by name and does nothing for an unknown name, throws when the argument
/// count differs, converts convertible arguments to the handler's parameter types, and rethrows the
/// handler's own exception unwrapped. Calls aimed at any other peer id are dropped. ZNetView takes
/// a pending s_useZDO when ZNetScene remakes it, otherwise makes a new ZDO, and only while a ZDOMan
/// exists.
/// </summary>
public class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(float data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public float ReadSingle() => m_reader.ReadSingle();
}

// Calls a registered handler at once with the sender first; a ZPackage is delivered as a fresh copy to read.
static class RpcCall
{
    internal static void Invoke(Dictionary<string, Delegate> handlers, string method, long sender, object[] parameters)
    {
        if (!handlers.TryGetValue(method, out Delegate handler)) return;
        Type[] types = Array.ConvertAll(handler.GetType().GetMethod("Invoke").GetParameters(), p => p.ParameterType);
        parameters = parameters ?? Array.Empty<object>();
        if (parameters.Length != types.Length - 1)
            throw new ArgumentException($"RPC {method}: {parameters.Length} arguments, handler takes {types.Length - 1}");
        var args = new object[types.Length];
        args[0] = sender;
        for (int i = 0; i < parameters.Length; i++)
        {
            object p = parameters[i];
            Type t = types[i + 1];
            if (p is ZPackage pkg) p = new ZPackage(pkg.GetArray());
            else if (p != null && !t.IsInstanceOfType(p) && p is IConvertible) p = Convert.ChangeType(p, t);
            args[i + 1] = p;
        }
        try { handler.DynamicInvoke(args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    // To everybody or to this peer: run here at once. Other targets do not exist.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
            RpcCall.Invoke(m_functions, methodName, ZNet.GetUID(), parameters);
    }

    // To the server, which is this peer.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        RpcCall.Invoke(m_functions, methodName, ZNet.GetUID(), parameters);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    ZDO m_zdo;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    // The ZDO that an object made again from the world's records takes (see ZNetScene's zones).
    internal static ZDO s_useZDO;

    // Makes this object's ZDO (prefab hash by name) at its position and makes it findable in ZNetScene.
    void Awake()
    {
        if (ZDOMan.instance == null) return;
        if (s_useZDO != null)
        {
            m_zdo = s_useZDO;
            s_useZDO = null;
            if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZNet.GetUID());
    }
    internal void ResetZDO() => m_zdo = null;

    // Removes the object and its ZDO from the world.
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => m_functions[name] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = f;

    public void InvokeRPC(string method, params object[] parameters) =>
        RpcCall.Invoke(m_functions, method, ZNet.GetUID(), parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID == Everybody || targetID == ZNet.GetUID())
            RpcCall.Invoke(m_functions, method, ZNet.GetUID(), parameters);
    }
}

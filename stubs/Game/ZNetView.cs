// Stand-in for the game: ZNetView, ties a GameObject to its ZDO; single player, so the local player owns it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static ZDO m_initZDO;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    ZDO zdo;
    readonly Dictionary<string, Delegate> rpcs = new Dictionary<string, Delegate>();

    void Awake()
    {
        zdo = m_initZDO;
        m_initZDO = null;
        if (zdo == null)
        {
            if (ZDOMan.instance == null) new ZDOMan();
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            zdo.Persistent = m_persistent;
            zdo.Distant = m_distant;
            zdo.Type = m_type;
            zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(zdo, this);
    }

    void OnDestroy() { if (zdo != null) ZNetScene.instance?.RemoveInstance(zdo); }

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null && zdo.IsValid();
    public bool IsOwner() => zdo != null && zdo.GetOwner() == ZDOMan.GetSessionID();
    public bool HasOwner() => zdo != null && zdo.HasOwner();
    public void ClaimOwnership() { if (zdo != null) zdo.SetOwner(ZDOMan.GetSessionID()); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetZDO() { zdo = null; }

    public void Destroy()
    {
        ZDOMan.instance?.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(gameObject);
    }

    public void Register(string name, Action<long> f) => rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => rpcs[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => rpcs[name] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => rpcs[name] = f;
    public void Unregister(string name) => rpcs.Remove(name);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZDOMan.GetSessionID(), method, parameters);
    /// <summary>
    /// The target id is ignored and the handler runs at once on this object with the local session
    /// id as sender; the game's ZNetView routes RPCs over the network.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!rpcs.TryGetValue(method, out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        f.DynamicInvoke(args);
    }
}

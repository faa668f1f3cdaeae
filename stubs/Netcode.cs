// Stand-in for Unity Netcode for GameObjects, which is not rebuilt here: this machine is always the host,
// and with no RPC code generator a ServerRpc or ClientRpc method simply runs its body here.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public class ServerRpcAttribute : Attribute
{
    public bool RequireOwnership { get; set; } = true;
}

public class ClientRpcAttribute : Attribute { }

public class NetworkBehaviour : MonoBehaviour
{
    public bool IsServer => NetworkManager.Singleton != null;
    public bool IsSpawned => GetComponent<NetworkObject>()?.IsSpawned == true;
    public virtual void OnDestroy() { }
}

// The id of a prefab's NetworkObject is set when the prefab is made, and copies keep it.
public class NetworkObject : MonoBehaviour
{
    static uint lastId;
    internal uint GlobalObjectIdHash;
    public bool IsSpawned { get; private set; }

    void Awake() => GlobalObjectIdHash = ++lastId;

    public void Spawn()
    {
        if (!NetworkManager.Singleton.prefabs.Contains(GlobalObjectIdHash))
        {
            throw new InvalidOperationException($"{name} is not a registered network prefab");
        }
        IsSpawned = true;
    }
}

public class NetworkManager : MonoBehaviour
{
    internal readonly HashSet<uint> prefabs = new HashSet<uint>();
    public static NetworkManager Singleton;

    void Awake() => Singleton = this;

    public void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab.GetComponent<NetworkObject>().GlobalObjectIdHash);
}

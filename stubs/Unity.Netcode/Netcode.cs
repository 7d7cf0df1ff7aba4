// Stand-in for Unity Netcode for GameObjects: one peer per process that is host or client, its
// spawned objects by network id, and the spawn and despawn callbacks of network behaviours.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour {
    public const ulong ServerClientId = 0;

    public static NetworkManager Singleton { get; private set; }

    public bool IsServer { get; private set; }

    public bool IsHost { get; private set; }

    public bool IsClient { get; private set; }

    public bool IsListening { get; private set; }

    public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = new();

    public NetworkSpawnManager SpawnManager { get; } = new();

    private void Awake() => Singleton = this;

    public bool StartHost() {
        IsServer = IsHost = IsClient = IsListening = true;
        ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
        return true;
    }

    public bool StartClient() {
        IsClient = IsListening = true;
        return true;
    }

    /// <summary>Leaves the session: every spawned object is destroyed.</summary>
    public void Shutdown() {
        foreach (NetworkObject networkObject in SpawnManager.SpawnedObjects.Values.ToArray()) {
            if (networkObject != null) {
                networkObject.Despawn();
            }
        }
        SpawnManager.SpawnedObjects.Clear();
        ConnectedClients.Clear();
        IsServer = IsHost = IsClient = IsListening = false;
    }
}

public sealed class NetworkClient {
    public ulong ClientId { get; set; }
}

public sealed class NetworkSpawnManager {
    internal ulong nextId = 1;

    public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
}

public sealed class NetworkObject : MonoBehaviour {
    public ulong NetworkObjectId { get; private set; }

    public bool IsSpawned { get; private set; }

    /// <summary>
    /// Takes the next free id, or the given one so that a client's copy of an object has the
    /// host's id, then calls OnNetworkSpawn on its behaviours.
    /// </summary>
    public void Spawn(ulong? networkObjectId = null) {
        NetworkSpawnManager spawnManager = NetworkManager.Singleton.SpawnManager;
        ulong id = networkObjectId ?? spawnManager.nextId;
        while (networkObjectId == null && spawnManager.SpawnedObjects.ContainsKey(id)) {
            id++;
        }
        spawnManager.nextId = System.Math.Max(spawnManager.nextId, id + 1);
        NetworkObjectId = id;
        spawnManager.SpawnedObjects[id] = this;
        IsSpawned = true;
        foreach (NetworkBehaviour behaviour in Behaviours()) {
            behaviour.OnNetworkSpawn();
        }
    }

    public void Despawn() {
        NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        IsSpawned = false;
        foreach (NetworkBehaviour behaviour in Behaviours()) {
            behaviour.OnNetworkDespawn();
        }
        Destroy(gameObject);
    }

    private NetworkBehaviour[] Behaviours() =>
        GetComponentsInChildren<NetworkBehaviour>(true).Where(behaviour => behaviour.NetworkObject == this).ToArray();
}

public class NetworkBehaviour : MonoBehaviour {
    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();

    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;

    public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

    public bool IsServer => NetworkManager.Singleton.IsServer;

    public virtual void OnNetworkSpawn() { }

    public virtual void OnNetworkDespawn() { }
}

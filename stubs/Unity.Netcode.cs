// Stand-in for Unity Netcode for GameObjects, for one peer in one process: a NetworkManager whose every
// host or client start brings a new CustomMessagingManager, named messages delivered on that same
// manager, and network objects with an id, an owner and a spawned state. No transport, no other peers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        // The host is the server's own client, id 0.
        public void StartHost() => Start(server: true, clientId: 0);

        // The first client that a host admits gets id 1.
        public void StartClient() => Start(server: false, clientId: 1);

        private void Start(bool server, ulong clientId)
        {
            Singleton = this;
            IsServer = server;
            IsClient = true;
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(clientId);
        }
    }

    public class CustomMessagingManager
    {
        private readonly Dictionary<string, Action<ulong, object>> _handlers = new Dictionary<string, Action<ulong, object>>();
        private readonly ulong _localClientId;

        public CustomMessagingManager(ulong localClientId)
        {
            _localClientId = localClientId;
        }

        public void RegisterNamedMessageHandler(string name, Action<ulong, object> handler) => _handlers[name] = handler;

        // Delivered with the sender's client id; with no handler registered under the name it is lost.
        public void SendNamedMessage(string name, object payload)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(_localClientId, payload);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong _lastNetworkObjectId;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn()
        {
            NetworkObjectId = ++_lastNetworkObjectId;
            IsSpawned = true;
        }

        public void Despawn() => IsSpawned = false;

        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton?.IsServer ?? false;
        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton?.LocalClientId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
    }
}

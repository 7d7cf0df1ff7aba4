// Stand-in for HatLib, the maker's library, written from the plug-in's calls: round events raised by
// the host's part, and named messages between peers. There is one peer per process, so the network
// is the host's part: sent messages wait in Outbox, and Deliver hands one to this peer's handler.
using System;
using System.Collections;
using System.Collections.Generic;
using Dawn;
using Unity.Netcode;
using UnityEngine;

namespace HatLib {
    public static class RoundEvents {
        public static Action<StartOfRound>? OnRoundStart;
        public static Action<StartOfRound>? OnShipItemsLoaded;
        public static Action<StartOfRound>? OnShipUnlockablesSynced;
        public static Action<StartOfRound>? OnLocalDisconnect;
        public static Action<StartOfRound>? OnDestroy;
        public static Action? OnGameSaved;
    }

    /// <summary>A sent message: to the server, to one client, or to every client when ClientId is null.</summary>
    public sealed record HatMessage(NamespacedKey Key, bool ToServer, ulong? ClientId, string Data);

    public static class HatNet {
        private static readonly Dictionary<NamespacedKey, Action<ulong, string>> clientHandlers = new();
        private static readonly Dictionary<NamespacedKey, Action<ulong, string>> serverHandlers = new();

        public static Queue<HatMessage> Outbox { get; } = new();

        public static void AddClientHandler(NamespacedKey key, Action<ulong, string> handler) => clientHandlers[key] = handler;

        public static void AddServerHandler(NamespacedKey key, Action<ulong, string> handler) => serverHandlers[key] = handler;

        public static bool SendToServer(NamespacedKey key, string data) => Send(new HatMessage(key, true, null, data));

        public static bool SendToClient(NamespacedKey key, ulong clientId, string data) => Send(new HatMessage(key, false, clientId, data));

        public static bool SendToClients(NamespacedKey key, string data) => Send(new HatMessage(key, false, null, data));

        private static bool Send(HatMessage message) {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) {
                return false;
            }
            Outbox.Enqueue(message);
            return true;
        }

        /// <summary>Hands a message that reached this peer to its handler, with the sender's id.</summary>
        public static void Deliver(HatMessage message, ulong senderId) {
            Dictionary<NamespacedKey, Action<ulong, string>> handlers = message.ToServer ? serverHandlers : clientHandlers;
            if (handlers.TryGetValue(message.Key, out Action<ulong, string>? handler)) {
                handler(senderId, message.Data);
            }
        }
    }
}

namespace HatLib.Tools {
    public static class GrabbablePlacement {
        /// <summary>
        /// Parents the item, sets its world pose and its fall targets so that it stays there; false
        /// for a missing or destroyed item.
        /// </summary>
        public static bool Place(GrabbableObject item, Transform parent, Vector3 worldPosition, Quaternion worldRotation) {
            if (item == null) {
                return false;
            }
            item.transform.SetParent(parent);
            item.transform.SetPositionAndRotation(worldPosition, worldRotation);
            item.targetFloorPosition = item.transform.localPosition;
            item.startFallingPosition = item.transform.localPosition;
            return true;
        }
    }

    public static class NetworkObjectWaits {
        /// <summary>
        /// Waits until the network object is spawned and has a T, then settleFrames more frames, then
        /// calls back; gives up after the timeout.
        /// </summary>
        public static Coroutine WhenReady<T>(this MonoBehaviour owner, ulong networkObjectId, Action<T> callback, float timeoutSeconds, int settleFrames) where T : Component =>
            owner.StartCoroutine(WaitUntilReady(networkObjectId, callback, timeoutSeconds, settleFrames));

        private static IEnumerator WaitUntilReady<T>(ulong networkObjectId, Action<T> callback, float timeoutSeconds, int settleFrames) where T : Component {
            float giveUpAt = Time.realtimeSinceStartup + timeoutSeconds;
            T component;
            while (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject networkObject)
                   || networkObject == null || (component = networkObject.GetComponent<T>()) == null) {
                if (Time.realtimeSinceStartup >= giveUpAt) {
                    yield break;
                }
                yield return null;
            }
            for (int frame = 0; frame < settleFrames; frame++) {
                yield return null;
            }
            if (component != null) {
                callback(component);
            }
        }
    }
}

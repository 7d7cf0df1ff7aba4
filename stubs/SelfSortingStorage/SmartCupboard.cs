// Stand-in for SelfSortingStorage's smart cupboard: the items placed in it, its place positions, and
// the reload that puts each placed item back onto its place. The plug-in patches the marked methods,
// so they are never inlined.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

namespace SelfSortingStorage.Cupboard;

public class SmartCupboard : NetworkBehaviour {
    /// <summary>Placed items by the index of their place position.</summary>
    public Dictionary<int, GrabbableObject> placedItems = new();
    public Transform[] placePositions = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkSpawn() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkDespawn() { }

    /// <summary>Puts each placed item onto its place position, a few frames apart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator ReloadPlacedItems() {
        foreach ((int index, GrabbableObject item) in placedItems) {
            for (int frame = 0; frame < 5; frame++) {
                yield return null;
            }
            if (item != null) {
                item.transform.SetParent(placePositions[index]);
                item.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
        }
    }
}

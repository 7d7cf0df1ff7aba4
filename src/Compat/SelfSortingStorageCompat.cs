using HarmonyLib;
using SelfSortingStorage.Cupboard;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BasedItemSaving.Compat;

/// <summary>
/// Distinguishes Self Sorting Storage Smart Cupboard ownership from ordinary furniture restoration.
/// </summary>
internal static class SelfSortingStorageCompat
{
    // SelfSortingStorage is an optional dependency; keep its types out of the callers' bodies.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool OwnsPosition(GrabbableObject item)
    {
        // No registered cupboard, or the item is held.
        if (_cupboard == null || item.isHeld || item.heldByPlayerOnServer || item.playerHeldBy != null || item.isHeldByEnemy)
            return false;
        // The cast is safe because _cupboard is only ever assigned a SmartCupboard instance.
        var cupboard = (SmartCupboard) _cupboard;
        // An item counts as owned either when the cupboard lists it or when it sits directly under
        // one of its place positions.
        if (cupboard.placedItems.ContainsValue(item))
            return true;
        var parent = item.transform.parent;
        foreach (var position in cupboard.placePositions)
            if (position != null && parent == position)
                return true;
        return false;
    }

    /// <summary>
    /// Only the most recently spawned cupboard is tracked; spawning a new one replaces the
    /// reference and drops any stale reload state.
    /// </summary>
    [HarmonyPatch(typeof(SmartCupboard), "OnNetworkSpawn")]
    [HarmonyPostfix]
    static void OnNetworkSpawnPostfix(SmartCupboard __instance)
    {
        _cupboard = __instance;
        reloads.Clear();
    }

    [HarmonyPatch(typeof(SmartCupboard), "OnNetworkDespawn")]
    [HarmonyPostfix]
    static void OnNetworkDespawnPostfix(SmartCupboard __instance)
    {
        // Only clear our own registration.
        if (_cupboard != __instance)
            return;
        _cupboard = null;
        reloads.Clear();
    }

    /// <summary>
    /// Wraps the original coroutine so its run can be tracked: it is registered while enumerating
    /// and removed when it finishes or is stopped.
    /// </summary>
    [HarmonyPatch(typeof(SmartCupboard), "ReloadPlacedItems")]
    [HarmonyPostfix]
    static IEnumerator ReloadPlacedItemsPostfix(IEnumerator values)
    {
        reloads.Add(values);
        try
        {
            while (values.MoveNext())
                yield return values.Current;
        }
        finally
        {
            // The finally block also runs when the coroutine is stopped early and the wrapper is
            // disposed, so the set never keeps a finished reload.
            reloads.Remove(values);
            if (values is System.IDisposable disposable)
                disposable.Dispose();
        }
    }

    private static Component? _cupboard;
    // Reloads of placed items that are currently running.
    private static readonly HashSet<IEnumerator> reloads = new HashSet<IEnumerator>();
    /// <summary>
    /// True only while a cupboard is registered and at least one reload coroutine is still running.
    /// </summary>
    internal static bool Reloading
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => _cupboard != null && reloads.Count > 0;
    }
}

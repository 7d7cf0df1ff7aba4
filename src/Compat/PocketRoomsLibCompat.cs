using MelM.PocketLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BasedItemSaving.Compat;

/// <summary>
/// Looks up registered room bounds.
/// </summary>
internal static class PocketRoomsLibCompat
{
    /// <summary>
    /// Finds an active registered room collider whose bounds contain this world position.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Collider? SavingColliderAt(Vector3 position)
    {
        // Returns the first match in registration order, so overlapping rooms resolve to whichever
        // was registered first. Null, disabled or inactive colliders are skipped.
        foreach (Collider bounds in MelShipBoundsCheck.roomBounds)
            if (bounds != null && bounds.enabled && bounds.gameObject.activeInHierarchy && bounds.bounds.Contains(position))
                return bounds;
        return null;
    }
}

// Stand-in for PocketRoomsLib's room registry: the colliders of the registered rooms.
using System.Collections.Generic;
using UnityEngine;

namespace MelM.PocketLib;

public static class MelShipBoundsCheck {
    public static List<Collider> roomBounds { get; } = new();
}

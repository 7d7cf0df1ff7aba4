// Stand-in for DawnLib's internals (namespace Dawn.Internal): its item saving setting, the ship items
// and saving bounds it tracks, and the placed furniture.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Unity.Netcode;
using UnityEngine;

namespace Dawn.Internal;

public static class DawnConfig {
    /// <summary>Bound in DawnLib's own config file in the config folder, read anew on each access.</summary>
    public static ConfigEntry<bool> DisableDawnItemSaving =>
        new ConfigFile(Path.Combine(Paths.ConfigPath, "com.github.teamxiaolan.dawnlib.cfg"), false)
            .Bind("Item Saving", "Disable Item Saving", false, "Turns off DawnLib's item saving and the extra save data of every item");
}

public static class ItemSaveDataHandler {
    /// <summary>The spawned items in the ship.</summary>
    public static GrabbableObject[] AllShipItems => NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values
        .Select(networkObject => networkObject.GetComponent<GrabbableObject>())
        .Where(item => item != null && item.isInElevator)
        .ToArray();

    /// <summary>Extra saving bounds that content registers.</summary>
    public static List<Collider> ValidItemSpawningColliders { get; } = new();
}

public static class UnlockableSaveDataHandler {
    public static List<PlaceableShipObject> placeableShipObjects { get; } = new();
}

/*
 * Keeps a list of surface types registered per owner, plus two item sets consulted when deciding
 * what to save. Register adds one entry per owner and type pair. TryGet scans the entries in
 * registration order and returns the first type the surface is an instance of. IsIgnored reports
 * an item as ignored when it is in either set, while Ignore and Allow change only IgnoredItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BasedItemSaving.API;

// Immutable registration of a surface type by its owner.
public readonly struct PlaceableObjectsSurfaceRegistrationAPI
{
    public PlaceableObjectsSurfaceRegistrationAPI(string ownerGuid, Type surfaceType, bool allowAutomaticSaving)
    {
        OwnerGuid = ownerGuid;
        SurfaceType = surfaceType;
        AllowAutomaticSaving = allowAutomaticSaving;
    }

    public string OwnerGuid { get; }
    public Type SurfaceType { get; }
    public bool AllowAutomaticSaving { get; }
}

/// <summary>
/// Registers surface types and tracks items that are excluded from saving.
/// </summary>
public static class PlaceableObjectsSurfaceRegistry
{
    private static readonly List<PlaceableObjectsSurfaceRegistrationAPI> registrations = new List<PlaceableObjectsSurfaceRegistrationAPI>();
    internal static readonly HashSet<GrabbableObject> IgnoredItems =
        new HashSet<GrabbableObject>();
    internal static readonly HashSet<GrabbableObject> BasedItems =
        new HashSet<GrabbableObject>();

    public static void Register<TSurface>(string ownerGuid, bool allowAutomaticSaving) where TSurface : PlaceableObjectsSurface
    {
        var surfaceType = typeof(TSurface);
        // A repeat call for the same owner and type keeps the first entry and its saving flag, but
        // another owner may register the same type.
        if (!registrations.Any(entry => entry.OwnerGuid == ownerGuid && entry.SurfaceType == surfaceType))
            registrations.Add(new PlaceableObjectsSurfaceRegistrationAPI(ownerGuid, surfaceType, allowAutomaticSaving));
    }

    // FirstOrDefault returns a default struct when nothing matches, so SurfaceType is tested.
    public static bool TryGet(PlaceableObjectsSurface surface, out PlaceableObjectsSurfaceRegistrationAPI registration)
    {
        // If a base type is registered before a derived one, a derived surface matches the base
        // entry.
        registration = registrations.FirstOrDefault(entry => entry.SurfaceType.IsInstanceOfType(surface));
        return registration.SurfaceType != null;
    }

    public static void Ignore(GrabbableObject item) => IgnoredItems.Add(item);

    public static void Allow(GrabbableObject item) => IgnoredItems.Remove(item);

    public static bool IsIgnored(GrabbableObject item) =>
        item != null && (IgnoredItems.Contains(item) || BasedItems.Contains(item));
}

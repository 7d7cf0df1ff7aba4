// Stand-in for DawnLib (namespace Dawn): namespaced keys, the info registered for items and
// unlockables, and the item save events that the host's part raises for each ship item.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

namespace Dawn;

/// <summary>A "namespace:key" pair; equal when both parts are equal.</summary>
public class NamespacedKey : IEquatable<NamespacedKey> {
    private protected NamespacedKey(string @namespace, string key) {
        Namespace = @namespace;
        Key = key;
    }

    public string Namespace { get; }

    public string Key { get; }

    public static NamespacedKey From(string @namespace, string key) => new(@namespace, key);

    /// <summary>
    /// Accepts one colon between a namespace and a key that are not empty and hold only lower-case
    /// letters, digits and "_-." (the key also "/").
    /// </summary>
    public static bool TryParse(string text, out NamespacedKey key) {
        key = null!;
        string[] parts = text.Split(':');
        if (parts.Length != 2 || !Valid(parts[0], "_-.") || !Valid(parts[1], "_-./")) {
            return false;
        }
        key = new NamespacedKey(parts[0], parts[1]);
        return true;
    }

    private static bool Valid(string part, string symbols) =>
        part.Length > 0 && part.All(character => character is >= 'a' and <= 'z' or >= '0' and <= '9' || symbols.Contains(character));

    public NamespacedKey<T> AsTyped<T>() => new(Namespace, Key);

    public bool Equals(NamespacedKey? other) => other is not null && Namespace == other.Namespace && Key == other.Key;

    public override bool Equals(object? obj) => Equals(obj as NamespacedKey);

    public override int GetHashCode() => HashCode.Combine(Namespace, Key);

    public override string ToString() => $"{Namespace}:{Key}";
}

public sealed class NamespacedKey<T> : NamespacedKey {
    internal NamespacedKey(string @namespace, string key) : base(@namespace, key) { }
}

public sealed class DawnItemInfo {
    internal DawnItemInfo(NamespacedKey key) => Key = key;

    internal NamespacedKey Key { get; }
}

public sealed class DawnUnlockableItemInfo {
    internal DawnUnlockableItemInfo(NamespacedKey key) => TypedKey = key.AsTyped<DawnUnlockableItemInfo>();

    public NamespacedKey<DawnUnlockableItemInfo> TypedKey { get; }
}

/// <summary>Content registration, and the info registered for each item or unlockable.</summary>
public static class DawnContent {
    private static readonly ConditionalWeakTable<object, object> infos = new();

    public static DawnItemInfo Register(Item item, NamespacedKey key) {
        var info = new DawnItemInfo(key);
        infos.AddOrUpdate(item, info);
        return info;
    }

    public static DawnUnlockableItemInfo Register(UnlockableItem unlockable, NamespacedKey key) {
        var info = new DawnUnlockableItemInfo(key);
        infos.AddOrUpdate(unlockable, info);
        return info;
    }

    public static DawnItemInfo GetDawnInfo(this Item item) => infos.TryGetValue(item, out object? info) ? (DawnItemInfo)info : null;

    public static DawnUnlockableItemInfo GetDawnInfo(this UnlockableItem unlockable) =>
        infos.TryGetValue(unlockable, out object? info) ? (DawnUnlockableItemInfo)info : null;
}

/// <summary>Raised by the host's part for each ship item that is saved or loaded.</summary>
public static class DawnItemSaveEvents {
    public static Action<GrabbableObject, JObject>? OnCollectExtraSaveData;
    public static Action<GrabbableObject, JObject>? OnLoadExtraSaveData;
}

// Stand-in for Unity's UnityEngine.Object, GameObject, Component and Behaviour: names, components,
// active state, destruction, and Unity's rule that a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object {
    private static int nextInstanceId;
    private readonly int instanceId = ++nextInstanceId;
    private string objectName = string.Empty;

    internal bool destroyed;

    public virtual string name {
        get => objectName;
        set => objectName = value;
    }

    public int GetInstanceID() => instanceId;

    /// <summary>Destroys at once; Unity waits for the end of the frame, which no caller here relies on.</summary>
    public static void Destroy(Object obj) {
        if (obj is GameObject gameObject) {
            gameObject.DestroyHierarchy();
        }
        else if (obj is not null) {
            obj.destroyed = true;
        }
    }

    private static bool IsNull(Object? obj) => obj is null || obj.destroyed;

    public static bool operator ==(Object? a, Object? b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public static implicit operator bool(Object? obj) => !IsNull(obj);

    public override bool Equals(object? other) => other is Object obj ? this == obj : other is null && IsNull(this);

    public override int GetHashCode() => instanceId;
}

public sealed class GameObject : Object {
    private readonly List<Component> components = new();

    public GameObject(string name = "GameObject") {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    public bool activeSelf { get; private set; } = true;

    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>Creates the component even with a non-public constructor and calls its Awake at once.</summary>
    public Component AddComponent(Type type) {
        var component = (Component)Activator.CreateInstance(type, nonPublic: true)!;
        component.gameObject = this;
        components.Add(component);
        // Only the nearest declared Awake runs, and it runs even on an inactive object. Unity
        // holds Awake back until the object is active and follows it with OnEnable, which this
        // stub never calls.
        for (Type? declaring = type; declaring != null; declaring = declaring.BaseType) {
            MethodInfo? awake = declaring.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (awake != null) {
                awake.Invoke(component, null);
                break;
            }
        }
        return component;
    }

    public T GetComponent<T>() => components.Where(component => !component.destroyed).OfType<T>().FirstOrDefault()!;

    internal IEnumerable<T> ComponentsInChildren<T>(bool includeInactive) {
        if (!includeInactive && !activeInHierarchy) {
            yield break;
        }
        foreach (T component in components.Where(component => !component.destroyed).OfType<T>()) {
            yield return component;
        }
        for (int index = 0; index < transform.childCount; index++) {
            foreach (T component in transform.GetChild(index).gameObject.ComponentsInChildren<T>(includeInactive)) {
                yield return component;
            }
        }
    }

    internal void DestroyHierarchy() {
        for (int index = transform.childCount - 1; index >= 0; index--) {
            transform.GetChild(index).gameObject.DestroyHierarchy();
        }
        foreach (Component component in components) {
            component.destroyed = true;
        }
        transform.Detach();
        destroyed = true;
    }
}

public class Component : Object {
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    public override string name {
        get => gameObject.name;
        set => gameObject.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public bool TryGetComponent<T>(out T component) {
        component = GetComponent<T>();
        return component != null;
    }

    /// <summary>
    /// Inactive parents are searched too here, whereas Unity's GetComponentInParent without
    /// includeInactive returns only components on active GameObjects.
    /// </summary>
    public T GetComponentInParent<T>() {
        for (Transform? current = transform; current is not null; current = current.parent) {
            T component = current.gameObject.GetComponent<T>();
            if (component != null) {
                return component;
            }
        }
        return default!;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.ComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.ComponentsInChildren<T>(includeInactive).ToArray();
}

public class Behaviour : Component {
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

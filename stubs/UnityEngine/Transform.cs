// Stand-in for Unity's Transform: a real hierarchy of local poses with the world math over the whole
// chain of parents.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Transform : Component {
    private readonly List<Transform> children = new();
    private Transform? parentTransform;

    private Transform() { }

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    /// <summary>Setting it keeps the world pose.</summary>
    public Transform? parent {
        get => parentTransform;
        set => SetParent(value);
    }

    public Vector3 position {
        get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation {
        get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 eulerAngles => rotation.eulerAngles;

    public Vector3 localEulerAngles {
        get => localRotation.eulerAngles;
        set => localRotation = Quaternion.Euler(value);
    }

    public Vector3 up => rotation * Vector3.up;

    public int childCount => children.Count;

    /// <summary>
    /// Only the world position and rotation are kept, whereas Unity's SetParent also changes
    /// localScale to keep the world scale.
    /// </summary>
    public void SetParent(Transform? value) {
        Vector3 worldPosition = position;
        Quaternion worldRotation = rotation;
        Detach();
        parentTransform = value;
        value?.children.Add(this);
        position = worldPosition;
        rotation = worldRotation;
    }

    internal void Detach() {
        parentTransform?.children.Remove(this);
        parentTransform = null;
    }

    public Transform GetChild(int index) => children[index];

    /// <summary>
    /// A root always gives 0 here, whereas Unity gives its index among the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

    /// <summary>True for the transform itself and for any transform below the given one.</summary>
    public bool IsChildOf(Transform parent) {
        for (Transform? current = this; current is not null; current = current.parentTransform) {
            if (current == parent) {
                return true;
            }
        }
        return false;
    }

    public Vector3 TransformPoint(Vector3 point) {
        Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform is null ? inParent : parentTransform.TransformPoint(inParent);
    }

    public Vector3 InverseTransformPoint(Vector3 point) {
        Vector3 inParent = parentTransform is null ? point : parentTransform.InverseTransformPoint(point);
        Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
        return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
    }

    /// <summary>Applies the scale and rotation of the whole chain, not the positions.</summary>
    public Vector3 TransformVector(Vector3 vector) {
        Vector3 inParent = localRotation * Vector3.Scale(localScale, vector);
        return parentTransform is null ? inParent : parentTransform.TransformVector(inParent);
    }

    public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) {
        position = this.position;
        rotation = this.rotation;
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
        this.position = position;
        this.rotation = rotation;
    }

    public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) {
        this.localPosition = localPosition;
        this.localRotation = localRotation;
    }
}

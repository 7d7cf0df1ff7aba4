// Stand-in for Unity's Bounds, Collider and BoxCollider: world-axis bounds around a box local to its
// transform, and the closest point on it.
using System;

namespace UnityEngine;

public struct Bounds {
    public Bounds(Vector3 center, Vector3 size) {
        this.center = center;
        this.size = size;
    }

    public Vector3 center { get; set; }

    public Vector3 size { get; set; }

    public Vector3 min => center - size / 2f;

    public Vector3 max => center + size / 2f;

    public bool Contains(Vector3 point) =>
        point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y && point.z >= min.z && point.z <= max.z;
}

public abstract class Collider : Component {
    public bool enabled { get; set; } = true;

    public abstract Bounds bounds { get; }

    public abstract Vector3 ClosestPoint(Vector3 position);
}

public class BoxCollider : Collider {
    public Vector3 center { get; set; }

    public Vector3 size { get; set; } = Vector3.one;

    /// <summary>The world-axis box around the eight corners of the collider.</summary>
    public override Bounds bounds {
        get {
            Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 max = -min;
            for (int corner = 0; corner < 8; corner++) {
                Vector3 local = center + Vector3.Scale(size / 2f, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                Vector3 world = transform.TransformPoint(local);
                min = new Vector3(Math.Min(min.x, world.x), Math.Min(min.y, world.y), Math.Min(min.z, world.z));
                max = new Vector3(Math.Max(max.x, world.x), Math.Max(max.y, world.y), Math.Max(max.z, world.z));
            }
            return new Bounds((min + max) / 2f, max - min);
        }
    }

    /// <summary>The point itself when it lies inside, else the nearest point on the box.</summary>
    public override Vector3 ClosestPoint(Vector3 position) {
        Vector3 local = transform.InverseTransformPoint(position);
        Vector3 half = size / 2f;
        Vector3 clamped = new(
            Math.Clamp(local.x, center.x - half.x, center.x + half.x),
            Math.Clamp(local.y, center.y - half.y, center.y + half.y),
            Math.Clamp(local.z, center.z - half.z, center.z + half.z));
        return clamped.Equals(local) ? position : transform.TransformPoint(clamped);
    }
}

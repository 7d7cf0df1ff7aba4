// Stand-in for Unity's Vector3 and Quaternion: public float fields, Unity's approximate equality,
// Unity's Euler order (Z, then X, then Y) and invariant "(1.000, 2.000, 3.000)" formatting.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector3 : IEquatable<Vector3>, IFormattable {
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z) {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 right => new(1f, 0f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;

    public float magnitude => MathF.Sqrt(sqrMagnitude);

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    /// <summary>Approximate, as in Unity: the squared distance is under 1e-10.</summary>
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

    public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
    public override bool Equals(object? other) => other is Vector3 vector && Equals(vector);
    public override int GetHashCode() => HashCode.Combine(x, y, z);

    public override string ToString() => ToString("F2");
    public string ToString(string? format) => ToString(format, null);
    /// <summary>
    /// The format provider is ignored and the invariant culture is always used. Unity's Vector3 and
    /// Quaternion use a given provider and fall back to the invariant culture only when it is null.
    /// </summary>
    public string ToString(string? format, IFormatProvider? formatProvider) =>
        $"({x.ToString(format, CultureInfo.InvariantCulture)}, {y.ToString(format, CultureInfo.InvariantCulture)}, {z.ToString(format, CultureInfo.InvariantCulture)})";
}

public struct Quaternion : IEquatable<Quaternion>, IFormattable {
    private const float DegreesToRadians = MathF.PI / 180f;
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w) {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>Rotates around Z, then X, then Y, in degrees.</summary>
    public static Quaternion Euler(float x, float y, float z) {
        Quaternion around(float degrees, Vector3 axis) {
            float half = degrees * DegreesToRadians / 2f;
            float sin = MathF.Sin(half);
            return new Quaternion(axis.x * sin, axis.y * sin, axis.z * sin, MathF.Cos(half));
        }
        return around(y, Vector3.up) * around(x, Vector3.right) * around(z, Vector3.forward);
    }

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public static Quaternion Inverse(Quaternion rotation) {
        float lengthSquared = Dot(rotation, rotation);
        return new Quaternion(-rotation.x / lengthSquared, -rotation.y / lengthSquared, -rotation.z / lengthSquared, rotation.w / lengthSquared);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    /// <summary>Degrees in 0..360, in Unity's Z, X, Y order.</summary>
    public Vector3 eulerAngles {
        get {
            float sinX = Math.Clamp(2f * (w * x - y * z), -1f, 1f);
            float angleX = MathF.Asin(sinX);
            float angleY;
            float angleZ;
            if (MathF.Abs(sinX) < 0.99999f) {
                angleY = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                angleZ = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
            }
            else {
                angleY = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                angleZ = 0f;
            }
            static float degrees(float radians) {
                float value = radians / DegreesToRadians % 360f;
                return value < 0f ? value + 360f : value + 0f;
            }
            return new Vector3(degrees(angleX), degrees(angleY), degrees(angleZ));
        }
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion rotation, Vector3 point) {
        var axis = new Vector3(rotation.x, rotation.y, rotation.z);
        Vector3 twice = Vector3.Cross(axis, point) * 2f;
        return point + twice * rotation.w + Vector3.Cross(axis, twice);
    }

    /// <summary>Approximate, as in Unity: the dot product is near 1.</summary>
    public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

    public bool Equals(Quaternion other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
    public override bool Equals(object? other) => other is Quaternion rotation && Equals(rotation);
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);

    public override string ToString() => ToString("F5");
    public string ToString(string? format) => ToString(format, null);
    public string ToString(string? format, IFormatProvider? formatProvider) =>
        $"({x.ToString(format, CultureInfo.InvariantCulture)}, {y.ToString(format, CultureInfo.InvariantCulture)}, {z.ToString(format, CultureInfo.InvariantCulture)}, {w.ToString(format, CultureInfo.InvariantCulture)})";
}

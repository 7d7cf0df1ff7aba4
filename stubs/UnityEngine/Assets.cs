// Stand-in for Unity's Mathf, Animator, meshes, materials, renderers and ScriptableObject: plain
// data, and an animator whose state plays over a set clip length on the simulated clock.
using System;

namespace UnityEngine;

public static class Mathf {
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

    public static bool Approximately(float a, float b) =>
        MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), float.Epsilon * 8f);
}

public class Animator : Behaviour {
    private float startedAt;

    public float speed { get; set; } = 1f;

    /// <summary>Seconds the current state takes to play once; set by the host's part.</summary>
    public float clipLength { get; set; } = 1f;

    private void Awake() => startedAt = Time.time;

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new((Time.time - startedAt) / clipLength);
}

public readonly struct AnimatorStateInfo {
    internal AnimatorStateInfo(float normalizedTime) => this.normalizedTime = normalizedTime;

    public float normalizedTime { get; }
}

public class ScriptableObject : Object { }

public sealed class Mesh : Object { }

public sealed class Material : Object { }

public sealed class MeshFilter : Component {
    public Mesh sharedMesh { get; set; }
}

public sealed class MeshRenderer : Component {
    public Material sharedMaterial { get; set; }
}

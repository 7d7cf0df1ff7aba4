// Stand-in for Unity's MonoBehaviour, coroutines, yield instructions and clock, with the frame pump
// that the host's part calls in place of the engine's player loop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class MonoBehaviour : Behaviour {
    /// <summary>Runs the routine to its first yield at once, as Unity does.</summary>
    public Coroutine StartCoroutine(IEnumerator routine) {
        var coroutine = new Coroutine(this, routine);
        if (coroutine.Step()) {
            Frames.running.Add(coroutine);
        }
        return coroutine;
    }

    public void StopCoroutine(Coroutine coroutine) {
        if (coroutine != null) {
            coroutine.stopped = true;
        }
    }
}

public sealed class Coroutine {
    private readonly MonoBehaviour owner;
    private readonly Stack<IEnumerator> routines = new();
    private float resumeTime = float.NegativeInfinity;
    private float resumeRealtime = float.NegativeInfinity;
    internal bool stopped;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
        this.owner = owner;
        routines.Push(routine);
    }

    /// <summary>Moves the routine on by one frame; false once it has finished or was stopped.</summary>
    internal bool Step() {
        if (stopped || owner == null) {
            return false;
        }
        if (Time.time < resumeTime || Time.realtimeSinceStartup < resumeRealtime) {
            return true;
        }
        while (routines.Count > 0) {
            IEnumerator routine = routines.Peek();
            if (!routine.MoveNext()) {
                routines.Pop();
                continue;
            }
            switch (routine.Current) {
                case WaitForSeconds wait:
                    resumeTime = Time.time + wait.seconds;
                    return true;
                case WaitForSecondsRealtime wait:
                    resumeRealtime = Time.realtimeSinceStartup + wait.seconds;
                    return true;
                case IEnumerator nested:
                    routines.Push(nested);
                    continue;
                default:
                    return true;
            }
        }
        return false;
    }
}

public sealed class WaitForSeconds {
    internal readonly float seconds;

    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public sealed class WaitForSecondsRealtime {
    internal readonly float seconds;

    public WaitForSecondsRealtime(float seconds) => this.seconds = seconds;
}

/// <summary>A simulated clock that only the frame pump moves.</summary>
public static class Time {
    public static float time { get; internal set; }

    public static float realtimeSinceStartup { get; internal set; }
}

/// <summary>
/// The engine's player loop, run by the host's part: each frame advances the clock and steps every
/// running coroutine once.
/// </summary>
public static class Frames {
    public const float DeltaTime = 0.02f;
    internal static readonly List<Coroutine> running = new();

    public static void Step() {
        Time.time += DeltaTime;
        Time.realtimeSinceStartup += DeltaTime;
        foreach (Coroutine coroutine in running.ToArray()) {
            if (!coroutine.Step()) {
                running.Remove(coroutine);
            }
        }
    }

    public static void Run(float seconds) {
        for (float elapsed = 0f; elapsed < seconds; elapsed += DeltaTime) {
            Step();
        }
    }

    /// <summary>Drops every coroutine, as when the game process ends.</summary>
    public static void StopAll() => running.Clear();
}

// Stand-in for the game's ParticleMist: mist volumes that block sight through them.
using System.Collections.Generic;
using UnityEngine;

public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;

    // Stand-in only: mist volumes as spheres the host adds.
    public readonly List<(Vector3 center, float radius)> m_volumes = new List<(Vector3 center, float radius)>();

    static ParticleMist() { StandInEngine.WorldReset += () => instance = null; }

    private void Awake() => instance = this;

    public void AddMistVolume(Vector3 center, float radius) => m_volumes.Add((center, radius));

    // True when the line from a to b passes through any mist volume.
    public static bool IsMistBlocked(Vector3 a, Vector3 b)
    {
        if (instance == null) return false;
        Vector3 ab = b - a;
        float lenSq = ab.sqrMagnitude;
        foreach (var (center, radius) in instance.m_volumes)
        {
            float t = lenSq > 0f ? Mathf.Clamp01(Vector3.Dot(center - a, ab) / lenSq) : 0f;
            if ((a + ab * t - center).sqrMagnitude <= radius * radius) return true;
        }
        return false;
    }
}

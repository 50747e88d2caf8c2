using System;
using UnityEngine;

namespace VikingAI.Telemetry
{
    [Flags]
    public enum DebugDrawMode
    {
        Off = 0,
        Grid = 1 << 0,
        Flow = 1 << 1,
        Steering = 1 << 2,
        Tokens = 1 << 3,
        Affordances = 1 << 4,
        Senses = 1 << 5,
        All = Grid | Flow | Steering | Tokens | Affordances | Senses
    }

    /// <summary>
    /// A world-space line queued for this frame's GL pass.
    /// </summary>
    public struct DebugLineSegment
    {
        public Vector3 Start;
        public Vector3 End;
        public Color Color;
    }

    /// <summary>
    /// A world-space label queued for this frame's OnGUI pass.
    /// </summary>
    public struct DebugWorldLabel
    {
        public Vector3 WorldPos;
        public string Text;
        public Color Color;
    }
}

/*
 * Shared navigation types: surface flags, the per-cell record the solver reads, and the contract
 * each traversal rule implements.
 */
using System;
using UnityEngine;
using VikingAI.Profiles;

namespace VikingAI.Navigation
{
    /// <summary>
    /// Bit flags, so one cell can combine several surface kinds.
    /// </summary>
    [Flags]
    public enum NavSurfaceFlags
    {
        None = 0,
        Walkable = 1 << 0,
        Water = 1 << 1,
        WoodFloor = 1 << 2,
        CobblestoneFloor = 1 << 3,
        TarFloor = 1 << 4,
        Doorway = 1 << 5,
        Ladder = 1 << 6,
        SteepSlope = 1 << 7,
        Hazard = 1 << 8,
        SiegeBreachLine = 1 << 9,
        Destructible = 1 << 10,
        Structure = 1 << 11
    }

    /// <summary>
    /// One grid cell; the Is properties each test a single bit of Flags.
    /// </summary>
    public struct NavCell
    {
        public float FloorY;
        public float CeilingClearance;
        public float TrueClearanceRadius;
        public ushort StructuralHp;
        public NavSurfaceFlags Flags;

        public bool IsWalkable => (Flags & NavSurfaceFlags.Walkable) != 0;
        public bool IsWater => (Flags & NavSurfaceFlags.Water) != 0;
        public bool IsDoorway => (Flags & NavSurfaceFlags.Doorway) != 0;
        public bool IsDestructible => (Flags & NavSurfaceFlags.Destructible) != 0;
    }

    /// <summary>
    /// Decides whether an agent may step from one cell to the next and, if so, the multiplier
    /// applied to the step's length.
    /// </summary>
    public interface INavTraversalRule
    {
        string Id { get; }
        bool TryEvaluateEdge(Character agent, AgentBehaviorProfile profile, in NavCell from, in NavCell to, float horizontalDistance, out float costMultiplier);
    }
}

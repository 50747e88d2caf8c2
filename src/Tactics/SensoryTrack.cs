using UnityEngine;
using VikingAI.Simulation;

namespace VikingAI.Tactics
{
    /// <summary>
    /// Per-target sensory tracking track state for a guard.
    /// </summary>
    public sealed class SensoryTrack
    {
        public Character Target;
        public float DetectionLevel;
        public DetectionStage Stage;
        public Vector3 LastKnownPos;
        public float LastStimulusTime;
        /// <summary>
        /// Fields are plain data with no checks; owners update them in place.
        /// </summary>
        public float SearchTimeRemaining;
    }
}

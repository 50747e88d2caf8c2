/*
 * Steering and door handling for moving agents. ContextSteeringMap keeps one interest score and
 * one danger score per horizontal ray. Callers clear it, add directional interest and danger, and
 * then ResolveBestVector turns interest minus danger into a direction. DoorTraversalController
 * opens closed, keyless doors that an agent approaches and, when the profile and the door allow
 * it, queues them to close again. UpdatePendingAutoCloses must run repeatedly to drain that queue,
 * and both methods share one per-door timestamp table that spaces out toggles on the same door.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingAI.Configuration;

namespace VikingAI.Locomotion
{
    /// <summary>
    /// 16-ray context map holding interest (desired path alignment) and danger (hazards)
    /// in 22.5° increments around the full 360°.
    /// </summary>
    public sealed class ContextSteeringMap
    {
        public const int RayCount = 16;
        public readonly float[] Interest = new float[RayCount];
        public readonly float[] Danger = new float[RayCount];

        /// <summary>
        /// Unit rays on the XZ plane, shared by every map: index 0 points along +Z and index 4
        /// along +X, and each step turns 22.5 degrees clockwise as seen from above.
        /// </summary>
        public static readonly Vector3[] Directions;

        static ContextSteeringMap()
        {
            Directions = new Vector3[RayCount];
            for (int i = 0; i < RayCount; i++)
            {
                float angleRad = i * 22.5f * Mathf.Deg2Rad;
                Directions[i] = new Vector3(Mathf.Sin(angleRad), 0f, Mathf.Cos(angleRad));
            }
        }

        public void Clear()
        {
            for (int i = 0; i < RayCount; i++)
            {
                Interest[i] = 0f;
                Danger[i] = 0f;
            }
        }

        /// <summary>
        /// A near-zero horizontal direction is ignored. Each ray whose dot with the flattened
        /// direction exceeds falloffDot gets a value that rises linearly from 0 at falloffDot to
        /// weight at an exact match. A ray only ever rises, so repeated calls keep the strongest
        /// value per ray. With falloffDot -0.2, a ray at 90 degrees gets 0.2/1.2 of the weight,
        /// about 0.17.
        /// </summary>
        public void AddDirectionalInterest(Vector3 desiredDir, float weight, float falloffDot = 0f)
        {
            desiredDir.y = 0f;
            if (desiredDir.sqrMagnitude < 0.0001f) return;
            desiredDir.Normalize();

            for (int i = 0; i < RayCount; i++)
            {
                float dot = Vector3.Dot(Directions[i], desiredDir);
                if (dot > falloffDot)
                {
                    float val = (dot - falloffDot) / (1f - falloffDot) * weight;
                    if (val > Interest[i]) Interest[i] = val;
                }
            }
        }

        /// <summary>
        /// Same scaling as interest, applied to danger. With the default spread of 0.35, a ray 22.5
        /// degrees off the hazard gets (0.924 - 0.35) / 0.65, about 0.88 of dangerStrength. A
        /// near-zero horizontal hazard direction adds nothing.
        /// </summary>
        public void AddDirectionalDanger(Vector3 hazardDir, float dangerStrength, float spreadCos = 0.35f)
        {
            hazardDir.y = 0f;
            if (hazardDir.sqrMagnitude < 0.0001f) return;
            hazardDir.Normalize();

            for (int i = 0; i < RayCount; i++)
            {
                float dot = Vector3.Dot(Directions[i], hazardDir);
                if (dot > spreadCos)
                {
                    float val = (dot - spreadCos) / (1.0f - spreadCos) * dangerStrength;
                    if (val > Danger[i]) Danger[i] = val;
                }
            }
        }

        /// <summary>
        /// Each ray scores interest minus danger, floored at zero, and the highest score wins. Ties
        /// go to the lower index, and if no score passes 0.001 the fallback is returned unchanged.
        /// The winner is blended with its two neighbours at 35 percent of their scores to smooth
        /// the 22.5-degree steps: score 1 on ray 0 with 0.5 on ray 1 adds 0.175 of ray 1, tilting
        /// the result slightly toward +X. The fallback's vertical component is copied in before
        /// normalising.
        /// </summary>
        public Vector3 ResolveBestVector(Vector3 fallbackDir)
        {
            int bestIdx = -1;
            float maxScore = 0.001f;
            float[] resolved = new float[RayCount];

            for (int i = 0; i < RayCount; i++)
            {
                float score = Mathf.Max(0f, Interest[i] - Danger[i]);
                resolved[i] = score;
                if (score > maxScore)
                {
                    maxScore = score;
                    bestIdx = i;
                }
            }

            if (bestIdx < 0) return fallbackDir;

            int leftIdx = (bestIdx - 1 + RayCount) % RayCount;
            int rightIdx = (bestIdx + 1) % RayCount;

            float lScore = resolved[leftIdx];
            float rScore = resolved[rightIdx];

            Vector3 blended = Directions[bestIdx] * maxScore +
                              Directions[leftIdx] * (lScore * 0.35f) +
                              Directions[rightIdx] * (rScore * 0.35f);

            blended.y = fallbackDir.y;
            return blended.sqrMagnitude > 0.001f ? blended.normalized : fallbackDir;
        }
    }

    /// <summary>
    /// Opens closed doors in an agent's way and closes them again once the agent has passed.
    /// </summary>
    public static class DoorTraversalController
    {
        /// <summary>
        /// Reads the door's network view from its private m_nview field through Harmony, since both
        /// the door state and the UseDoor RPC go through that view.
        /// </summary>
        private static readonly AccessTools.FieldRef<Door, ZNetView> _doorNView =
            AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");

        /// <summary>
        /// Scratch list refilled by each registry query; its contents are only meaningful within
        /// one CheckAndActuateDoors call.
        /// </summary>
        private static readonly List<Door> _nearbyDoors = new List<Door>(8);
        private static readonly List<PendingDoorClose> _pendingCloses = new List<PendingDoorClose>(16);
        /// <summary>
        /// Time of the last open or close issued for each door, checked against a 1.5 s cooldown so
        /// opening and auto-closing do not toggle the same door back and forth.
        /// </summary>
        private static readonly Dictionary<Door, float> _lastToggleTime = new Dictionary<Door, float>(16);

        private struct PendingDoorClose
        {
            public Door Door;
            public Character Opener;
            public float OpenedAtTime;
        }

        /// <summary>
        /// A door is opened only if it needs no key, has a valid network view and ZDO, is closed
        /// (state 0), lies within 2.2 m on the flat plane, is not behind the agent's motion, and is
        /// out of its cooldown. Several doors can open in one call.
        /// </summary>
        public static void CheckAndActuateDoors(Character agent, AgentBehaviorProfile profile, Vector3 moveDir)
        {
            if (!ModConfig.ModEnabled.Value) return;
            if (!profile.CanOpenDoors) return;

            float now = Time.time;
            Vector3 agentPos = agent.transform.position;

            _nearbyDoors.Clear();
            PieceRegistry.QueryDoorsInRadius(agentPos, 2.4f, _nearbyDoors);

            for (int i = 0; i < _nearbyDoors.Count; i++)
            {
                var door = _nearbyDoors[i];
                if (door == null || door.m_keyItem != null) continue;

                var doorNView = _doorNView(door);
                if (doorNView == null || !doorNView.IsValid()) continue;

                // Check closed state via ZDO
                var zdo = doorNView.GetZDO();
                if (zdo == null) continue;

                int state = zdo.GetInt(ZDOVars.s_state, 0);
                if (state != 0) continue; // Skip if already opened

                // Check horizontal proximity (within 2.2m)
                Vector3 toDoor = door.transform.position - agentPos;
                toDoor.y = 0f;
                // 4.84 is 2.2 squared, so the 2.4 m registry query is narrowed to 2.2 m
                // horizontally.
                if (toDoor.sqrMagnitude > 4.84f) continue;

                // Check if agent aligns with doorway (not barging sideways into frame)
                if (moveDir.sqrMagnitude > 0.01f)
                {
                    // A dot of 0.1 lets through doors up to about 84 degrees off the move
                    // direction. With no meaningful move direction the check is skipped.
                    float alignment = Vector3.Dot(moveDir.normalized, toDoor.normalized);
                    if (alignment < 0.1f) continue;
                }

                // Hysteresis cooldown: prevent rapid toggle oscillation (1.5s)
                if (_lastToggleTime.TryGetValue(door, out float lastTime))
                {
                    if (now - lastTime < 1.5f) continue;
                }

                // Invoke native door RPC
                _lastToggleTime[door] = now;

                Vector3 toAgent = (agentPos - door.transform.position).normalized;
                // True when the agent stands on the side opposite the door's forward axis; this
                // flag is the argument passed to UseDoor.
                bool reverseOpen = Vector3.Dot(door.transform.forward, toAgent) < 0f;

                doorNView.InvokeRPC("UseDoor", new object[] { reverseOpen });

                // Queue auto-close
                if (profile.AutoCloseDoors && !door.m_canNotBeClosed)
                {
                    QueueAutoClose(door, agent, now);
                }
            }
        }

        /// <summary>
        /// Must be called regularly. The queue is walked backwards so RemoveAt keeps the indices
        /// still to visit valid. An entry waits at least DoorAutoCloseDelay seconds. After that it
        /// closes once the opener is null, dead or 2.2 m or more from the door, and unconditionally
        /// at the delay plus 4 s. Destroyed doors are dropped without action.
        /// </summary>
        public static void UpdatePendingAutoCloses()
        {
            if (_pendingCloses.Count == 0) return;

            float now = Time.time;
            float configDelay = ModConfig.DoorAutoCloseDelay.Value;

            for (int i = _pendingCloses.Count - 1; i >= 0; i--)
            {
                var pending = _pendingCloses[i];
                if (pending.Door == null)
                {
                    _pendingCloses.RemoveAt(i);
                    continue;
                }

                float elapsed = now - pending.OpenedAtTime;

                if (elapsed < configDelay)
                    continue;

                // Wait until agent exits door radius or 4.0s safety timeout
                if (pending.Opener != null && !pending.Opener.IsDead())
                {
                    // Measured in 3D, unlike the flat check used when opening, so a height
                    // difference also counts toward leaving the doorway.
                    float distSqr = (pending.Opener.transform.position - pending.Door.transform.position).sqrMagnitude;
                    if (distSqr < 4.84f && elapsed < configDelay + 4.0f)
                        continue; // Agent is still in the doorway
                }

                // Actuate close
                var doorNView = _doorNView(pending.Door);
                if (doorNView != null && doorNView.IsValid())
                {
                    var zdo = doorNView.GetZDO();
                    // Only a door that is still open gets the close call (UseDoor with false). A
                    // door that is already shut is just removed from the queue.
                    if (zdo != null && zdo.GetInt(ZDOVars.s_state, 0) != 0)
                    {
                        // Invoke the door RPC to close the open door
                        doorNView.InvokeRPC("UseDoor", new object[] { false });
                        _lastToggleTime[pending.Door] = now; // Block immediate reopen
                    }
                }

                _pendingCloses.RemoveAt(i);
            }
        }

        /// <summary>
        /// Keeps at most one entry per door. Re-opening a queued door replaces its opener and
        /// restarts its timer rather than adding a second entry.
        /// </summary>
        private static void QueueAutoClose(Door door, Character opener, float now)
        {
            for (int i = 0; i < _pendingCloses.Count; i++)
            {
                if (_pendingCloses[i].Door == door)
                {
                    _pendingCloses[i] = new PendingDoorClose
                    {
                        Door = door,
                        Opener = opener,
                        OpenedAtTime = now
                    };
                    return;
                }
            }

            _pendingCloses.Add(new PendingDoorClose
            {
                Door = door,
                Opener = opener,
                OpenedAtTime = now
            });
        }
    }
}

/*
 * Opens closed, keyless doors that lie ahead of a moving agent and closes them again after a
 * configurable delay. CheckAndActuateDoors scans nearby doors and hands suitable ones to OpenDoor,
 * which sends the door's UseDoor RPC, stamps a per-door toggle time and may queue an auto-close
 * entry; UpdatePendingAutoCloses must then be called regularly to drain that queue. Opening and
 * closing share the toggle-time dictionary, so this code never acts on the same door twice within
 * 1.5 seconds. IsPathBlockedByStructure and TryFindTransitDoor keep no state: the ray test treats
 * open doors as passable, and the door search scores each door by the distance through it to a
 * target.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.Profiles;

namespace VikingAI.Locomotion
{
    public static class DoorTraversalController
    {
        /// <summary>
        /// Reads Door's private m_nview field, which is the only route here to a door's networked
        /// state.
        /// </summary>
        private static readonly AccessTools.FieldRef<Door, ZNetView> _doorNView = AccessTools.FieldRefAccess<Door, ZNetView>("m_nview");
        
        /// <summary>
        /// Reusable buffers that are cleared before each use; because they are static, these
        /// methods must not be run for two agents at the same time.
        /// </summary>
        private static readonly List<Door> _nearbyDoors = new List<Door>(8);
        private static readonly List<PendingDoorClose> _pendingCloses = new List<PendingDoorClose>(16);
        /// <summary>
        /// Holds the last time this code opened or closed each door. Once there are more than 32
        /// entries, entries for destroyed doors or entries older than 60 seconds are pruned.
        /// </summary>
        private static readonly Dictionary<Door, float> _lastToggleTime = new Dictionary<Door, float>(16);
        private static readonly List<Character> _doorwayOccupants = new List<Character>(4);
        private static readonly List<Door> _cleanupKeys = new List<Door>(8);

        /// <summary>
        /// The opener is never null when an entry is queued, because OpenDoor dereferences it, but
        /// it can be destroyed later.
        /// </summary>
        private struct PendingDoorClose
        {
            public Door Door;
            public Character Opener;
            public float OpenedAtTime;
        }

        /// <summary>
        /// With a zero or tiny moveDir the direction filter is skipped, so every closed door within
        /// reach is opened.
        /// </summary>
        public static void CheckAndActuateDoors(Character agent, AgentBehaviorProfile profile, Vector3 moveDir)
        {
            if (!ModConfig.ModEnabled.Value || !profile.CanOpenDoors)
                return;

            float time = Time.time;
            Vector3 pos = agent.transform.position;

            _nearbyDoors.Clear();
            // The 3.8 m query only gathers candidates; the real gate is the 2.5 m flat check
            // further down.
            PieceRegistry.QueryDoorsInRadius(pos, 3.8f, _nearbyDoors);
            for (int i = 0; i < _nearbyDoors.Count; i++)
            {
                Door door = _nearbyDoors[i];
                if (door == null || door.m_keyItem != null)
                    continue;

                ZNetView nv = _doorNView(door);
                if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
                    continue;

                // State 0 means closed; any other state means open.
                if (nv.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
                    continue;

                Vector3 doorPos = door.transform.position;
                // Measuring to the collider's closest point lets a wide door count when the agent
                // approaches one edge, far from the pivot.
                Collider col = door.GetComponentInChildren<Collider>();
                if (col != null)
                    doorPos = col.ClosestPoint(pos);

                Vector3 toDoorFlat = doorPos - pos;
                toDoorFlat.y = 0f;

                // 6.25 is 2.5 squared, so only doors within 2.5 m on the ground plane pass.
                if (toDoorFlat.sqrMagnitude > 6.25f)
                    continue;

                // A dot product below 0.1 means the door is more than about 84 degrees off the
                // move direction, so doors beside or behind the agent are ignored.
                if (moveDir.sqrMagnitude > 0.01f && Vector3.Dot(moveDir.normalized, toDoorFlat.normalized) < 0.1f)
                    continue;

                // The cooldown keeps an agent from reopening a door that this code has just
                // auto-closed.
                if (_lastToggleTime.TryGetValue(door, out float lastTime) && time - lastTime < 1.5f)
                    continue;

                OpenDoor(door, agent, profile);
            }

            if (_lastToggleTime.Count > 32)
            {
                _cleanupKeys.Clear();
                foreach (var kvp in _lastToggleTime)
                {
                    // A destroyed door compares equal to null, so its stale key is removed here as
                    // well.
                    if (kvp.Key == null || time - kvp.Value > 60f)
                        _cleanupKeys.Add(kvp.Key);
                }
                for (int i = 0; i < _cleanupKeys.Count; i++)
                    _lastToggleTime.Remove(_cleanupKeys[i]);
            }
        }

        public static void UpdatePendingAutoCloses()
        {
            if (_pendingCloses.Count == 0)
                return;

            float time = Time.time;
            float delay = ModConfig.DoorAutoCloseDelay.Value;

            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = _pendingCloses.Count - 1; i >= 0; i--)
            {
                PendingDoorClose close = _pendingCloses[i];
                if (close.Door == null)
                {
                    _pendingCloses.RemoveAt(i);
                    continue;
                }

                if (time - close.OpenedAtTime < delay)
                    continue;

                // A living opener within about 2.24 m (the square root of 5) holds the door for up
                // to 4 extra seconds. For example, with a delay of 3 the door closes no earlier
                // than 3 s and no later than 7 s on this account.
                if (close.Opener != null && !close.Opener.IsDead())
                {
                    Vector3 flat = close.Opener.transform.position - close.Door.transform.position;
                    flat.y = 0f;
                    if (flat.sqrMagnitude < 5f && time - close.OpenedAtTime < delay + 4f)
                        continue;
                }

                _doorwayOccupants.Clear();
                // Any character within 1.8 m, including the opener and players, holds the door
                // until delay plus 5 seconds. After that the door closes regardless.
                SpatialCharacterGrid.QueryRadius(close.Door.transform.position, 1.8f, _doorwayOccupants, null);
                if (_doorwayOccupants.Count > 0 && time - close.OpenedAtTime < delay + 5f)
                    continue;

                ZNetView nv = _doorNView(close.Door);
                // The RPC is sent only if the door is still open, since something else may already
                // have closed it. The entry is dropped in either case.
                if (nv != null && nv.IsValid() && nv.GetZDO() != null && nv.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
                {
                    nv.InvokeRPC("UseDoor", new object[] { false });
                    _lastToggleTime[close.Door] = time;
                }
                _pendingCloses.RemoveAt(i);
            }
        }

        private static void QueueAutoClose(Door door, Character opener, float now)
        {
            for (int i = 0; i < _pendingCloses.Count; i++)
            {
                if (_pendingCloses[i].Door == door)
                {
                    _pendingCloses[i] = new PendingDoorClose { Door = door, Opener = opener, OpenedAtTime = now };
                    return;
                }
            }
            _pendingCloses.Add(new PendingDoorClose { Door = door, Opener = opener, OpenedAtTime = now });
        }

        /// <summary>
        /// Returns true if the door was already open or the RPC was sent, and false for null doors,
        /// keyed doors or a missing network view. The opener must not be null. Without a profile,
        /// no auto-close is queued.
        /// </summary>
        public static bool OpenDoor(Door door, Character opener, AgentBehaviorProfile profile = null)
        {
            if (door == null || door.m_keyItem != null)
                return false;

            ZNetView nv = _doorNView(door);
            if (nv == null || !nv.IsValid() || nv.GetZDO() == null)
                return false;

            ZDO zdo = nv.GetZDO();
            if (zdo.GetInt(ZDOVars.s_state, 0) != 0)
                return true; // Already open

            float time = Time.time;
            _lastToggleTime[door] = time;

            Vector3 toOpener = (opener.transform.position - door.transform.position).normalized;
            // A negative dot product means the opener stands behind the door's forward axis. For
            // example, with the door facing +Z and the opener at z = -1 the dot is -1, so
            // openForward is true.
            bool openForward = Vector3.Dot(door.transform.forward, toOpener) < 0f;

            nv.InvokeRPC("UseDoor", new object[] { openForward });

            // Doors opened by agents are watched here for auto-close.
            if (profile != null && profile.AutoCloseDoors && !door.m_canNotBeClosed)
                QueueAutoClose(door, opener, time);

            return true;
        }

        /// <summary>
        /// Casts a ray from 1 m above fromPos to the target and reports the first piece, Default or
        /// static_solid hit as blocking. Targets closer than 0.6 m are never blocked, and hit is
        /// then left at its default.
        /// </summary>
        public static bool IsPathBlockedByStructure(Vector3 fromPos, Vector3 targetPos, out RaycastHit hit)
        {
            Vector3 dir = targetPos - fromPos;
            float dist = dir.magnitude;
            if (dist < 0.6f)
            {
                hit = default;
                return false;
            }

            Vector3 dirNorm = dir / dist;
            Vector3 origin = fromPos + Vector3.up * 1.0f;

            int mask = LayerMask.GetMask("piece", "Default", "static_solid");
            if (Physics.Raycast(origin, dirNorm, out hit, dist, mask))
            {
                if (hit.collider != null)
                {
                    Door door = hit.collider.GetComponentInParent<Door>();
                    if (door != null)
                    {
                        ZNetView nv = _doorNView(door);
                        if (nv != null && nv.IsValid())
                        {
                            // A missing ZDO yields a null state, which compares unequal to 0, so
                            // such a door also counts as passable. An invalid view falls through
                            // to blocked.
                            int? state = nv.GetZDO()?.GetInt(ZDOVars.s_state, 0);
                            if (state != 0)
                                return false; // Open doors allow pass-through
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks every registered keyless door whose pivot lies within searchRadius and returns
        /// the one with the lowest score. The score is the 3D distance to the nearer side point
        /// plus the flat distance from the far side point to the target, multiplied by 0.6 when the
        /// entrance is unobstructed. For example, 4 m + 6 m = 10, which becomes 6 if the entrance
        /// is reachable. Returns false with zeroed outputs when no door qualifies.
        /// </summary>
        public static bool TryFindTransitDoor(Vector3 fromPos, Vector3 targetPos, float searchRadius, out Door bestDoor, out Vector3 bestEntrance, out Vector3 bestExit)
        {
            bestDoor = null;
            bestEntrance = Vector3.zero;
            bestExit = Vector3.zero;
            float bestScore = float.MaxValue;

            float searchSqr = searchRadius * searchRadius;
            foreach (var door in PieceRegistry.Doors)
            {
                if (door == null || door.m_keyItem != null) continue; // Skip locked doors

                Vector3 doorCenter = door.transform.position;
                if ((doorCenter - fromPos).sqrMagnitude > searchSqr) continue;

                Vector3 forward = door.transform.forward;
                // The side points sit 1.5 m in front of and behind the door along its forward
                // axis.
                Vector3 sidePos1 = doorCenter + forward * 1.5f;
                Vector3 sidePos2 = doorCenter - forward * 1.5f;

                float d1 = (sidePos1 - fromPos).sqrMagnitude;
                float d2 = (sidePos2 - fromPos).sqrMagnitude;

                // The nearer side becomes the entrance; on a tie sidePos1 is chosen.
                Vector3 entrance = d1 <= d2 ? sidePos1 : sidePos2;
                Vector3 exit = d1 <= d2 ? sidePos2 : sidePos1;

                float distFromEntrance = Mathf.Sqrt(Mathf.Min(d1, d2));
                float distExitToTarget = Utils.DistanceXZ(exit, targetPos);
                float totalScore = distFromEntrance + distExitToTarget;

                // Bonus for doors whose entrance is directly reachable
                if (!IsPathBlockedByStructure(fromPos, entrance, out _))
                    totalScore *= 0.6f;

                if (totalScore < bestScore)
                {
                    bestScore = totalScore;
                    bestDoor = door;
                    bestEntrance = entrance;
                    bestExit = exit;
                }
            }

            return bestDoor != null;
        }
    }
}

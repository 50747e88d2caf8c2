/*
 * Simulates NPC agents whose game objects are not loaded by working directly on their ZDO data,
 * and carries following agents along when a player teleports. VirtualAgentDirector keeps a set of
 * tracked agent ZDOs, which is filled by spawning, by Character.Start, or by scanning every ZDO
 * after the world loads. UpdateDirector runs the registered tasks on tracked ZDOs that have no
 * loaded instance, and it stamps a last-simulated world time on each ZDO. When an instance later
 * starts, the time elapsed since that stamp goes to the catch-up method of each matching task.
 * PatrolVirtualTask is the default task: it circles an anchor while the agent is unloaded and
 * heals the agent on load.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.Profiles;

namespace VikingAI.Simulation;

/// <summary>无 Character 实例时在 ZDO 层面执行的虚拟巡逻任务</summary>
public sealed class PatrolVirtualTask : IVirtualAgentTask
{
    public string Id => "VikingAI.VirtualPatrol";
    public NpcRoleFlags RequiredRole => NpcRoleFlags.Guard;

    /// <summary>
    /// This key hashes the same string as VirtualAgentDirector.ZdoKeyPatrolAnchor, so the patrol
    /// reads the anchor that spawning and TrackNpcZdo store.
    /// </summary>
    private static readonly int _zdoPatrolCenter = "VAI_v1_PatrolPos".GetStableHashCode();
    private static readonly int _zdoPatrolPhase  = "VAI_v1_PatrolPhase".GetStableHashCode();

    public void TickUnloadedZdo(ZDO agentZdo, NpcRoleFlags roles, float dtSeconds)
    {
        // Only the owner writes position and phase, so a ZDO is never advanced by more than one
        // peer.
        if (!agentZdo.IsValid() || !agentZdo.IsOwner()) return;

        // 绕锚点沿圆形巡逻
        Vector3 center = agentZdo.GetVec3(_zdoPatrolCenter, Vector3.zero);
        // A zero vector means no anchor is stored: the current position becomes the anchor.
        if (center == Vector3.zero) agentZdo.Set(_zdoPatrolCenter, center = agentZdo.GetPosition());
        float phase = agentZdo.GetFloat(_zdoPatrolPhase, 0f);
        // Phase advances 0.25 radians per simulated second, so one lap takes about 25 seconds; a
        // 2-second tick adds 0.5.
        phase += dtSeconds * 0.25f;
        agentZdo.Set(_zdoPatrolPhase, phase);

        // The position is rebuilt from the anchor each tick instead of moved step by step, so
        // errors never build up. At phase 0 the agent sits 6 m along +z from the anchor, and its
        // height stays at the anchor's height.
        float radius = 6f;
        float x = Mathf.Sin(phase) * radius;
        float z = Mathf.Cos(phase) * radius;
        Vector3 newPos = new Vector3(center.x + x, center.y, center.z + z);
        agentZdo.SetPosition(newPos);
    }

    /// <summary>
    /// The heal is applied once, for 25% of max health, however long the agent was offline. For
    /// example, an agent with 200 max health that was away for 45 s gains 50 health. Absences of 30
    /// s or less do nothing.
    /// </summary>
    public void ApplyCatchUpOnLoad(Character agent, AgentBehaviorProfile profile, double elapsedOfflineSeconds)
    {
        // 离线超过 30s 且未满血时恢复 25% 最大生命值
        if (elapsedOfflineSeconds > 30.0 && !agent.IsDead() && agent.GetHealthPercentage() < 1.0f)
        {
            agent.Heal(agent.GetMaxHealth() * 0.25f);
        }
    }
}

/// <summary>未加载区域中 NPC ZDO 的虚拟模拟调度，以及跟随者随玩家传送</summary>
    [HarmonyPatch]
    public static class VirtualAgentDirector
    {
        /// <summary>
        /// Holds ZNet world-time ticks; 0 means the ZDO was never stamped, and catch-up is skipped
        /// in that case.
        /// </summary>
        public static readonly int ZdoKeyLastSimTicks = "VAI_v1_LastTicks".GetStableHashCode();
        public static readonly int ZdoKeyPatrolAnchor = "VAI_v1_PatrolPos".GetStableHashCode();

        /// <summary>
        /// Tasks run on a ZDO when any bit of their RequiredRole overlaps the roles stored on it.
        /// </summary>
        private static readonly List<IVirtualAgentTask> _tasks = new List<IVirtualAgentTask>
        {
            new PatrolVirtualTask() // 默认巡逻任务
        };

        /// <summary>
        /// A HashSet, so tracking the same ZDO again from spawn, Start or restore leaves one entry.
        /// </summary>
        private static readonly HashSet<ZDO> _trackedNpcZdos = new HashSet<ZDO>();
        /// <summary>
        /// A buffer reused by every teleport postfix to avoid allocating per call.
        /// </summary>
        private static readonly List<Character> _portalFollowersTemp = new List<Character>(8);
        /// <summary>
        /// Collects frame time until a full virtual-tick interval has passed.
        /// </summary>
        private static float _virtualTickTimer;

        public static void RegisterTask(IVirtualAgentTask task)
        {
            if (task == null) return;
            // A task with an existing Id replaces the older one, and the new task moves to the end
            // of the tick order.
            _tasks.RemoveAll(t => t.Id == task.Id);
            _tasks.Add(task);
        }

        /// <summary>
        /// 直接创建持久化的 NPC ZDO，而不实例化 GameObject。
        /// </summary>
        public static ZDO SpawnVirtualAgentZdo(string prefabName, Vector3 position, Quaternion rotation, NpcRoleFlags roles, bool isCustomNpc = true)
        {
            if (ZDOMan.instance == null || string.IsNullOrEmpty(prefabName)) return null;
            
            int prefabHash = prefabName.GetStableHashCode();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            if (zdo == null) return null;

            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(rotation);
            zdo.Persistent = true;
            zdo.Set(AgentProfileRegistry.ZdoKeyCustomNpc, isCustomNpc);
            zdo.Set(AgentProfileRegistry.ZdoKeyRoleFlags, (int)roles);
            // The spawn position doubles as the patrol anchor, so PatrolVirtualTask never has to
            // fall back to the current position.
            zdo.Set(ZdoKeyPatrolAnchor, position);
            if (ZNet.instance != null)
            {
                zdo.Set(ZdoKeyLastSimTicks, ZNet.instance.GetTime().Ticks);
            }
            
            if (isCustomNpc)
            {
                // The seed mixes both ZDO id fields with the process tick count. unchecked keeps
                // the long-to-int cast from throwing in a checked context.
                int seed = unchecked((int)(zdo.m_uid.ID ^ zdo.m_uid.UserID) ^ Environment.TickCount);
                VikingAI.NPC.Prefabs.HumanoidPrefabBuilder.ApplyDeterministicAppearanceToZdo(zdo, seed);
            }
            
            // Tracked at once, so UpdateDirector can simulate the agent before any instance of it
            // exists.
            _trackedNpcZdos.Add(zdo);
            return zdo;
        }

        /// <summary>追踪已加载的 ZDO 对象（用于初始化恢复）。</summary>
        public static void TrackZdoDirectly(ZDO zdo)
        {
            if (zdo != null && zdo.IsValid()) _trackedNpcZdos.Add(zdo);
        }

        /// <summary>
        /// 世界加载后每恢复一个 Agent ZDO 时触发。
        /// </summary>
        public static event Action<ZDO> OnAgentRestored;

        /// <summary>
        /// The set is cleared first so ZDOs from a previous world are dropped. Any ZDO with nonzero
        /// role flags counts as an agent. The method returns how many agents it found.
        /// </summary>
        public static int RestoreTrackedAgents()
        {
            _trackedNpcZdos.Clear();
            if (ZDOMan.instance == null) return 0;
            
            int count = 0;
            foreach (var zdo in _zdoObjectsById(ZDOMan.instance).Values)
            {
                if (zdo != null && zdo.GetInt(AgentProfileRegistry.ZdoKeyRoleFlags, 0) != 0)
                {
                    _trackedNpcZdos.Add(zdo);
                    count++;
                    
                    // Each handler failure is logged and the scan continues, so one bad subscriber
                    // does not leave the remaining agents untracked or unannounced.
                    try
                    {
                        OnAgentRestored?.Invoke(zdo);
                    }
                    catch (Exception ex)
                    {
                        VikingAIPlugin.Log.LogError($"[VirtualAgentDirector] OnAgentRestored handler failed: {ex}");
                    }
                }
            }
            VikingAIPlugin.Log.LogInfo($"[VirtualAgentDirector] Restored {count} persisted agent ZDO(s) after world load.");
            return count;
        }

        /// <summary>
        /// Runs after ZNet.ServerLoadWorld, so every persisted agent is back in the tracked set.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
        [HarmonyPostfix]
        private static void ZNet_ServerLoadWorld_Postfix()
        {
            if (!ModConfig.ModEnabled.Value) return;
            RestoreTrackedAgents();
        }

        /// <summary>
        /// 将虚拟 ZDO NPC 的坐标沿地形向目标匀速移动；已抵达时返回 true。
        /// </summary>
        public static bool MoveZdoAlongTerrain(ZDO zdo, Vector3 targetPos, float speedMetersPerSec, float dtSeconds, float arrivalRadius = 3f)
        {
            // Returns false both for "not arrived" and for ZDOs this peer cannot move.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return false;

            Vector3 currentPos = zdo.GetPosition();
            Vector3 diff = targetPos - currentPos;
            // Distance and direction are measured on the horizontal plane only; height is set
            // separately below.
            diff.y = 0f;

            float distance = diff.magnitude;
            if (distance <= arrivalRadius) return true; // 已抵达

            Vector3 dir = diff / distance;
            // The step never passes the target. For example, with distance 10, speed 2 and dt 1.5,
            // the step is 3 and the method returns whether 7 ≤ the arrival radius.
            float step = Mathf.Min(distance, speedMetersPerSec * dtSeconds);
            Vector3 nextPos = currentPos + dir * step;
            
            // 吸附地形高度
            if (WorldGenerator.instance != null)
            {
                float terrainH = WorldGenerator.instance.GetHeight(nextPos.x, nextPos.z);
                // Terrain heights below 30 are raised to 30.
                nextPos.y = Mathf.Max(30f, terrainH);
            }
            else
            {
                // Without a world generator, height is blended by the fraction of horizontal
                // distance covered in this step.
                nextPos.y = Mathf.Lerp(currentPos.y, targetPos.y, step / distance);
            }

            zdo.SetPosition(nextPos);
            if (dir.sqrMagnitude > 0.01f)
            {
                zdo.SetRotation(Quaternion.LookRotation(dir, Vector3.up));
            }
            // Reports arrival based on the distance left after this step, so the caller can stop
            // one tick earlier.
            return (distance - step) <= arrivalRadius;
        }

        /// <summary>
        /// Registers a loaded NPC and, if this peer owns it, seeds the anchor and role data that
        /// unloaded simulation needs.
        /// </summary>
        public static void TrackNpcZdo(Character npc, AgentBehaviorProfile profile)
        {
            if (npc == null) return;
            ZNetView nview = AgentProfileRegistry.GetNView(npc);
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            _trackedNpcZdos.Add(zdo);
            
            // 初始化锚定点
            if (nview.IsOwner())
            {
                Vector3 anchor = zdo.GetVec3(ZdoKeyPatrolAnchor, Vector3.zero);
                if (anchor == Vector3.zero)
                {
                    zdo.Set(ZdoKeyPatrolAnchor, npc.transform.position);
                }
                // The director reads roles from the ZDO while the instance is unloaded.
                if (zdo.GetInt(AgentProfileRegistry.ZdoKeyRoleFlags, 0) == 0) zdo.Set(AgentProfileRegistry.ZdoKeyRoleFlags, (int)profile.Roles);
            }
        }

        /// <summary>
        /// Call this every frame with frame time. Virtual ticks fire at most once per interval, and
        /// the interval is held at 0.25 s or more.
        /// </summary>
        public static void UpdateDirector(float dt)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableUnloadedZoneSimulation.Value) return;

            float interval = Mathf.Max(0.25f, ModConfig.VirtualTickIntervalSeconds.Value);
            _virtualTickTimer += dt;
            if (_virtualTickTimer < interval)
            {
                return;
            }

            // Tasks receive the whole accumulated time, which can slightly exceed the interval.
            float elapsed = _virtualTickTimer;
            _virtualTickTimer = 0f;

            // The timer has already been reset, so time that passes while the network is not ready
            // is discarded.
            if (ZNetScene.instance == null || ZNet.instance == null) return;

            long worldTicksNow = ZNet.instance.GetTime().Ticks;
            // Invalid entries are only flagged, because the set cannot be changed while it is
            // being enumerated; they are removed after the loop.
            var toRemove = false;

            foreach (var zdo in _trackedNpcZdos)
            {
                if (zdo == null || !zdo.IsValid()) { toRemove = true; continue; }

                // 对应的实例已加载时由实例自身驱动，只更新时间戳
                GameObject inst = ZNetScene.instance.FindInstance(zdo);
                if (inst != null)
                {
                    // Loaded agents are only stamped, so catch-up on the next Start measures the
                    // time since they were last loaded or simulated.
                    if (zdo.IsOwner()) zdo.Set(ZdoKeyLastSimTicks, worldTicksNow);
                    continue;
                }

                NpcRoleFlags roles = (NpcRoleFlags)zdo.GetInt(AgentProfileRegistry.ZdoKeyRoleFlags, 0);
                if (roles == NpcRoleFlags.None) continue;

                foreach (var task in _tasks)
                {
                    if ((roles & task.RequiredRole) != 0)
                    {
                        task.TickUnloadedZdo(zdo, roles, elapsed);
                    }
                }

                if (zdo.IsOwner()) zdo.Set(ZdoKeyLastSimTicks, worldTicksNow);
            }

            if (toRemove)
            {
                _trackedNpcZdos.RemoveWhere(z => z == null || !z.IsValid());
            }
        }

        /// <summary>
        /// Players are skipped, as are non-custom characters with no roles.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Start")]
        [HarmonyPostfix]
        private static void Character_Start_Postfix(Character __instance)
        {
            if (!ModConfig.ModEnabled.Value || __instance == null || __instance.IsPlayer()) return;
            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(__instance);
            if (!profile.IsCustomNpc && profile.Roles == NpcRoleFlags.None) return;

            TrackNpcZdo(__instance, profile);

            if (!ModConfig.EnableUnloadedZoneSimulation.Value || ZNet.instance == null) return;
            ZNetView nview = AgentProfileRegistry.GetNView(__instance);
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();

            // 实例化时按离线时长执行各任务的补偿
            long lastTicks = zdo.GetLong(ZdoKeyLastSimTicks, 0L);
            long currentTicks = ZNet.instance.GetTime().Ticks;

            // Catch-up needs an existing stamp and forward-moving time. A 10-second gap passes the
            // 2-second threshold, but it still will not heal through PatrolVirtualTask, which
            // needs more than 30 s.
            if (lastTicks > 0L && currentTicks > lastTicks)
            {
                double offlineSeconds = TimeSpan.FromTicks(currentTicks - lastTicks).TotalSeconds;
                if (offlineSeconds >= 2.0)
                {
                    foreach (var task in _tasks)
                    {
                        if ((profile.Roles & task.RequiredRole) != 0)
                        {
                            task.ApplyCatchUpOnLoad(__instance, profile, offlineSeconds);
                        }
                    }
                }
            }

            // Re-stamping prevents the same gap from being applied again on a later Start.
            if (nview.IsOwner()) zdo.Set(ZdoKeyLastSimTicks, currentTicks);
        }

        /// <summary>
        /// 玩家传送成功后，将附近跟随该玩家的 Agent 一并移动到目的地附近。
        /// </summary>
        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPostfix]
        private static void Player_TeleportTo_Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
        {
            // Only acts when the teleport reported success.
            if (!__result || !ModConfig.ModEnabled.Value || !ModConfig.EnableFollowerPortalTransit.Value) return;
            if (__instance == null) return;

            _portalFollowersTemp.Clear();
            // Searches within 20 m and excludes the player itself.
            SpatialCharacterGrid.QueryRadius(__instance.transform.position, 20f, _portalFollowersTemp, __instance);

            int index = 0;
            for (int i = 0; i < _portalFollowersTemp.Count; i++)
            {
                Character ch = _portalFollowersTemp[i];
                if (ch == null || ch.IsDead() || ch.IsPlayer()) continue;

                // Only MonsterAI characters whose follow target is this player move with the
                // player.
                if (ch.GetBaseAI() is not MonsterAI mai || mai.GetFollowTarget() != __instance.gameObject) continue;

                AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(ch);
                if (!profile.CanTraversePortals) continue;

                ZNetView nview = AgentProfileRegistry.GetNView(ch);
                if (nview == null || !nview.IsValid()) continue;

                if (!nview.IsOwner())
                {
                    // Ownership is claimed so that the ZDO position write below is accepted.
                    nview.ClaimOwnership();
                }

                // Followers fan out at 1.8 m and 0.25 m up, starting at 150° and adding 30° each.
                // Index 0 lands at x 0.9, z −1.56, which is behind and to the right in the rotated
                // frame; index 1 lands directly behind.
                float offAngle = (150f + index * 30f) * Mathf.Deg2Rad;
                Vector3 localOffset = new Vector3(Mathf.Sin(offAngle) * 1.8f, 0.25f, Mathf.Cos(offAngle) * 1.8f);
                Vector3 targetPos = pos + rot * localOffset;
                
                // The ZDO and the transform are both set, so the network state and the local
                // object agree right away.
                nview.GetZDO().SetPosition(targetPos);
                ch.transform.position = targetPos;
                ch.transform.rotation = rot;
                index++;
            }
        }


        /// <summary>
        /// Reads ZDOMan's m_objectsByID dictionary so RestoreTrackedAgents can walk every ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> _zdoObjectsById =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    }

/*
 * Reroutes the movement commands of non-flying AI characters through per-character behavior
 * profiles. The MoveTowards prefix opens doors and passes the direction through the steering
 * pipeline. When a look direction is set, or is derived from a nearby combat target, it drives the
 * character body directly and skips the game's method. The MoveTo postfix jumps toward a raised
 * next path point, and the Follow prefix either steps aside for players or walks to a formation
 * slot through the reflected MoveTo. All three read private BaseAI fields through cached
 * references and add nothing while the mod is disabled.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Locomotion;
using VikingAI.Profiles;

namespace VikingAI.Patches
{
    /// <summary>
    /// Harmony interceptors for <see cref="BaseAI"/> locomotion commands.
    /// Dispatches physical direction inputs through the SteeringPipeline,
    /// allowing door actuation, ledge jumping, combat strafing, follower formations and player yielding.
    /// </summary>
    [HarmonyPatch]
    public static class LocomotionPatches
    {
        /// <summary>
        /// Built once, so each patch call reads private BaseAI fields without repeating the
        /// reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> _aiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> _aiPath = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, float> _aiJumpTimer = AccessTools.FieldRefAccess<BaseAI, float>("m_jumpTimer");
        /// <summary>
        /// Resolved by name; the Follow prefix checks it for null and falls back to the original
        /// Follow when the lookup found nothing.
        /// </summary>
        private static readonly MethodInfo _moveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo");

        /// <summary>
        /// Optional look direction override used by combat callers to guarantee facing
        /// the target regardless of movement direction.
        /// </summary>
        public static Vector3? ActiveLookDirOverride { get; set; }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
        [HarmonyPrefix]
        private static bool BaseAI_MoveTowards_Prefix(BaseAI __instance, ref Vector3 dir, bool run, bool __runOriginal)
        {
            // An earlier prefix already chose to skip the original, so this one keeps it skipped
            // and does no work of its own.
            if (!__runOriginal) return false;
            if (!ModConfig.ModEnabled.Value) return true;

            Character ch = _aiCharacter(__instance);
            // Flying and serpent-movement agents keep the original steering untouched.
            if (ch == null || ch.IsFlying() || __instance.m_serpentMovement)
            {
                return true;
            }

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(ch);

            // 1. Door traversal interception
            if (profile.CanOpenDoors)
            {
                // Doors are checked against the unsteered direction, so the door on the requested
                // path is actuated even if steering later bends the move vector.
                DoorTraversalController.CheckAndActuateDoors(ch, profile, dir.normalized);
            }

            Vector3 steeringVec = dir.normalized;
            if (ModConfig.EnableContextSteering.Value)
            {
                // Without context steering the agent still moves along the normalized input,
                // because dir is replaced with steeringVec further down in every remaining case.
                steeringVec = SteeringPipeline.Evaluate(ch, profile, steeringVec);
            }

            // 2. Combat strafe — split move direction from look direction so flicker never
            // reorients the body away from the target; locomotion uses the steered direction
            // while facing stays locked on the target.
            Vector3? lookOverride = ActiveLookDirOverride;
            // A caller-set override always wins, and the target-derived direction is computed only
            // when none is set. Because the property is static, a value left set applies to every
            // agent's MoveTowards call.
            if (!lookOverride.HasValue && profile.StrafeInCombat)
            {
                if (__instance is MonsterAI monster)
                {
                    Character target = monster.GetTargetCreature();
                    if (target != null)
                    {
                        Vector3 toEnemy = target.transform.position - ch.transform.position;
                        toEnemy.y = 0f;
                        // Facing is locked only for targets between 0.2 m and 12 m away
                        // horizontally (squared 0.04 to 144). A target 5 m away gives 25 and
                        // qualifies; one standing on the agent gives a near-zero vector and is
                        // ignored.
                        if (toEnemy.sqrMagnitude > 0.04f && toEnemy.sqrMagnitude <= 12f * 12f)
                        {
                            lookOverride = toEnemy.normalized;
                        }
                    }
                }
            }

            if (lookOverride.HasValue)
            {
                // Force LookTowards + body motion and skip the vanilla call
                // so its stop check cannot freeze movement mid-combat.
                __instance.LookTowards(lookOverride.Value);
                ch.SetMoveDir(steeringVec);
                ch.SetRun(run);

                // Because the original is skipped, periodic jumping is handled here. Once the
                // timer reaches m_jumpInterval it is reset to zero before the jump, so the next
                // jump waits a full interval.
                if (__instance.m_jumpInterval > 0f)
                {
                    float jumpTimer = _aiJumpTimer(__instance);
                    if (jumpTimer >= __instance.m_jumpInterval)
                    {
                        _aiJumpTimer(__instance) = 0f;
                        ch.Jump(false);
                    }
                }
                return false;
            }

            // Writing back through the ref parameter makes the original MoveTowards run with the
            // steered, normalized direction.
            dir = steeringVec;
            return true;
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
        [HarmonyPostfix]
        private static void BaseAI_MoveTo_Postfix(BaseAI __instance)
        {
            if (!ModConfig.ModEnabled.Value) return;

            Character ch = _aiCharacter(__instance);
            if (ch == null || ch.IsFlying())
            {
                return;
            }

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(ch);
            // Profiles with ledge jumping switched off carry a height of 0, which this threshold
            // treats as disabled.
            if (profile.MaxJumpUpHeight <= 0.01f) return;

            List<Vector3> path = _aiPath(__instance);
            if (path == null || path.Count == 0)
            {
                return;
            }

            // Only the first remaining path point is examined, so a ledge further ahead is handled
            // once it becomes the first point.
            Vector3 nextPoint = path[0];
            Vector3 currentPos = ch.transform.position;
            float upHeight = nextPoint.y - currentPos.y;
            float distXZ = Utils.DistanceXZ(nextPoint, currentPos);

            // The agent jumps only for a rise above 0.55 m and up to the profile limit, within 1.9
            // m horizontally, while grounded. With a 1.5 m limit, a point 1.0 m higher and 1.2 m
            // away triggers a jump; a 0.4 m step or a point 3 m away does not.
            if (upHeight > 0.55f && upHeight <= profile.MaxJumpUpHeight && distXZ < 1.9f && ch.IsOnGround())
            {
                ch.Jump(false);
            }
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Follow))]
        [HarmonyPrefix]
        private static bool BaseAI_Follow_Prefix(BaseAI __instance, GameObject go, float dt, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!ModConfig.ModEnabled.Value || go == null) return true;

            Character ch = _aiCharacter(__instance);
            if (ch == null) return true;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(ch);

            // Yielding to a player takes priority over following and formations for this tick.
            if (SteeringPipeline.TryGetPlayerYieldStep(ch, profile, out Vector3 yieldDir))
            {
                __instance.MoveTowards(yieldDir, false);
                return false;
            }

            if (ModConfig.EnableFollowerFormations.Value && profile.UseFormationFollowing)
            {
                if (_moveToMethod != null)
                {
                    Vector3 slotPos = SteeringPipeline.ComputeFollowerSlotPosition(ch, go);

                    float distToSlot = Utils.DistanceXZ(slotPos, ch.transform.position);
                    // Pathfinding is requested when the leader is more than 9.5 m away in 3D or
                    // the slot is more than 7.5 m away horizontally; otherwise false goes in that
                    // argument.
                    bool pathfindNeeded = Vector3.Distance(go.transform.position, ch.transform.position) > 9f + 0.5f ||
                                          distToSlot > 7.5f;

                    // Within 1.15 m of the slot the agent stops instead of circling it. Beyond
                    // that distance it walks toward the slot.
                    if (distToSlot < 1.15f)
                    {
                        __instance.StopMoving();
                    }
                    else
                    {
                        // The argument array must match MoveTo's parameter order. The original
                        // Follow is skipped whether the agent stopped or moved.
                        _moveToMethod.Invoke(__instance, new object[] { dt, slotPos, 0.5f, pathfindNeeded });
                    }

                    return false;
                }
            }

            return true;
        }
    }
}

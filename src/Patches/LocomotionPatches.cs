/*
 * Changes how the game's AI moves its characters. The MoveTowards prefix is the per-frame step. It
 * sets walk or run indoors, spots a custom humanoid that is making no progress and steers it
 * sideways with a jump, opens doors, and passes the direction through context steering. When a
 * look direction is set, it moves and faces separately and skips the original. The MoveTo postfix
 * jumps up ledges toward the next waypoint. The Follow prefix replaces plain following with
 * yielding to players and moving to formation slots. Stuck-detection state for each character
 * lives in a weak table keyed by the character.
 */
using HarmonyLib;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.Locomotion;
using VikingAI.Profiles;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace VikingAI.Patches
{
    [HarmonyPatch]
    public static class LocomotionPatches
    {
        private static readonly AccessTools.FieldRef<BaseAI, Character> _aiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        /// <summary>
        /// m_path is the waypoint list. The MoveTo postfix reads it, and the unstick step clears
        /// it.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, List<UnityEngine.Vector3>> _aiPath = AccessTools.FieldRefAccess<BaseAI, List<UnityEngine.Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, float> _aiJumpTimer = AccessTools.FieldRefAccess<BaseAI, float>("m_jumpTimer");

        /// <summary>
        /// Set from outside to make MoveTowards face this direction while moving in another. When
        /// it is null, a strafing profile faces its combat target instead.
        /// </summary>
        public static UnityEngine.Vector3? ActiveLookDirOverride { get; set; }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
        [HarmonyPrefix]
        static bool BaseAI_MoveTowards_Prefix(
            BaseAI __instance,
            ref UnityEngine.Vector3 dir,
            ref bool run,
            bool __runOriginal)
        {
            // Another prefix has already cancelled the original. Returning false keeps it
            // cancelled and skips all of this patch's work.
            if (!__runOriginal) return false;
            if (!ModConfig.ModEnabled.Value) return true;

            Character self = _aiCharacter(__instance);
            if (self == null) return true;
            // Flying and serpent-style movers keep the game's behaviour entirely.
            if (self.IsFlying() || __instance.m_serpentMovement) return true;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(self);

            if (profile.IsCustomNpc)
            {
                if (profile.WalkIndoors)
                {
                    // Walks when inside an interior or under a roof, probed half a metre above the
                    // feet. The exception is a MonsterAI that has a target, which can still run
                    // during indoor fights.
                    if (!(__instance is MonsterAI monsterAi && monsterAi.GetTargetCreature() != null) &&
                        (self.InInterior() || Cover.IsUnderRoof(self.transform.position + UnityEngine.Vector3.up * 0.5f)))
                    {
                        run = false;
                        self.SetRun(false);
                        self.SetWalk(true);
                    }
                    else
                    {
                        // Clears walk outdoors so that the flag set indoors does not stay on.
                        self.SetWalk(false);
                    }
                }
            }

            UnityEngine.Vector3 finalDir = dir.normalized;

            // Stuck handling applies only to custom humanoids with jump force, because the
            // sidestep includes a jump.
            if (profile.IsCustomNpc && self is Humanoid && self.m_jumpForce > 0f)
            {
                if (!_trackers.TryGetValue(self, out LocomotionTracker tracker))
                {
                    tracker = new LocomotionTracker { LastPos = self.transform.position, LastCheckTime = UnityEngine.Time.time };
                    _trackers.Add(self, tracker);
                }

                float now = UnityEngine.Time.time;
                // While a sidestep is active, the stored sideways direction replaces the requested
                // one and running is turned off. This lasts until 1.4 s of frame time has counted
                // down.
                if (tracker.UnstickDuration > 0f)
                {
                    tracker.UnstickDuration -= UnityEngine.Time.deltaTime;
                    finalDir = tracker.UnstickDir;
                    run = false;
                }
                else if (now - tracker.LastCheckTime >= 0.4f)
                {
                    float elapsed = now - tracker.LastCheckTime;
                    tracker.LastCheckTime = now;

                    float distSinceLast = Utils.DistanceXZ(self.transform.position, tracker.LastPos);
                    tracker.LastPos = self.transform.position;

                    // Stuck means the AI is asking to move (direction length over 0.2) but has
                    // covered less than 0.08 m horizontally since the last sample. For example,
                    // three such samples of 0.4 s each reach the 1.2 s threshold.
                    if (dir.sqrMagnitude > 0.04f && distSinceLast < 0.08f)
                    {
                        tracker.StuckDuration += elapsed;
                        if (tracker.StuckDuration >= 1.2f)
                        {
                            UnityEngine.Vector3 eye = self.transform.position + UnityEngine.Vector3.up * 0.8f;
                            UnityEngine.Vector3 rightDir = UnityEngine.Quaternion.Euler(0, 85f, 0) * finalDir;
                            UnityEngine.Vector3 leftDir = UnityEngine.Quaternion.Euler(0, -85f, 0) * finalDir;

                            int mask = UnityEngine.LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
                            // Casts rays 1.8 m long at 85 degrees to each side, from 0.8 m above
                            // the feet, against building pieces, static geometry and terrain.
                            bool hitR = UnityEngine.Physics.Raycast(eye, rightDir, out UnityEngine.RaycastHit hitInfoR, 1.8f, mask);
                            bool hitL = UnityEngine.Physics.Raycast(eye, leftDir, out UnityEngine.RaycastHit hitInfoL, 1.8f, mask);

                            // A miss counts as 2, which is longer than any possible hit, so an
                            // open side beats a blocked one.
                            float distR = hitR ? hitInfoR.distance : 2f;
                            float distL = hitL ? hitInfoL.distance : 2f;

                            // The side with more room wins, and a tie goes to the right.
                            tracker.UnstickDir = (distR >= distL) ? rightDir : leftDir;
                            tracker.UnstickDuration = 1.4f;
                            tracker.StuckDuration = 0f;

                            List<UnityEngine.Vector3> path = _aiPath(__instance);
                            // Drops the old waypoints along with the stuck state. Until a new path
                            // exists, the MoveTo postfix sees an empty list and skips ledge jumps.
                            path?.Clear();

                            if (self.IsOnGround()) self.Jump(false);

                            finalDir = tracker.UnstickDir;
                        }
                    }
                    else
                    {
                        tracker.StuckDuration = 0f;
                    }
                }
            }

            // The door check receives the direction after any sidestep override, not the original
            // request.
            if (profile.CanOpenDoors)
            {
                DoorTraversalController.CheckAndActuateDoors(self, profile, finalDir);
            }

            if (ModConfig.EnableContextSteering.Value)
            {
                // Context steering is the last change made to the direction, and its result is
                // what gets applied below.
                finalDir = SteeringPipeline.Evaluate(self, profile, finalDir);
            }

            UnityEngine.Vector3? lookOverride = ActiveLookDirOverride;
            // A strafing profile with no outside override faces a MonsterAI target that is between
            // 0.2 and 12 m away horizontally, while still moving along finalDir.
            if (lookOverride == null && profile.StrafeInCombat)
            {
                if (__instance is MonsterAI monsterAi)
                {
                    Character target = monsterAi.GetTargetCreature();
                    if (target != null)
                    {
                        UnityEngine.Vector3 diff = target.transform.position - self.transform.position;
                        diff.y = 0;
                        if (diff.sqrMagnitude > 0.04f && diff.sqrMagnitude <= 12f * 12f)
                        {
                            lookOverride = diff.normalized;
                        }
                    }
                }
            }

            // With a look override the original method is skipped. The character faces one way and
            // moves another, so the interval jump is done here against the game's jump timer.
            if (lookOverride != null)
            {
                __instance.LookTowards(lookOverride.Value);
                self.SetMoveDir(finalDir);
                self.SetRun(run);

                if (__instance.m_jumpInterval > 0f && self.m_jumpForce > 0f)
                {
                    if (_aiJumpTimer(__instance) >= __instance.m_jumpInterval)
                    {
                        _aiJumpTimer(__instance) = 0f;
                        self.Jump(false);
                    }
                }
                return false;
            }

            // Without an override, the adjusted and normalized direction is passed to the original
            // method.
            dir = finalDir;
            return true;
        }

        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        [HarmonyPostfix]
        static void BaseAI_MoveTo_Postfix(BaseAI __instance)
        {
            if (!ModConfig.ModEnabled.Value) return;
            Character self = _aiCharacter(__instance);
            // Ledge jumps start only from the ground, and only for custom humanoids that have jump
            // force and a jump height above 0.01.
            if (self == null || self.IsFlying() || !self.IsOnGround()) return;
            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(self);
            if (!profile.IsCustomNpc || !(self is Humanoid))
                return;
            if (self.m_jumpForce <= 0f || profile.MaxJumpUpHeight <= 0.01f)
                return;

            List<UnityEngine.Vector3> path = _aiPath(__instance);
            if (path == null || path.Count == 0) return;

            UnityEngine.Vector3 nextWp = path[0];
            UnityEngine.Vector3 selfPos = self.transform.position;
            float upDelta = nextWp.y - selfPos.y;
            float horizDist = Utils.DistanceXZ(nextWp, selfPos);

            // Jumps when the next waypoint is more than 0.55 m and at most MaxJumpUpHeight higher,
            // and less than 1.9 m away horizontally. With the companion's 1.5, a 1.0 m step 1.2 m
            // ahead triggers a jump, while a 0.4 m step does not.
            if (upDelta > 0.55f && upDelta <= profile.MaxJumpUpHeight && horizDist < 1.9f)
            {
                self.Jump(false);
            }
        }

        [HarmonyPatch(typeof(BaseAI), "Follow")]
        [HarmonyPrefix]
        static bool BaseAI_Follow_Prefix(
            BaseAI __instance,
            UnityEngine.GameObject go,
            float dt,
            bool __runOriginal)
        {
            if (!__runOriginal) return false;
            if (!ModConfig.ModEnabled.Value || go == null) return true;

            Character self = _aiCharacter(__instance);
            if (self == null) return true;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(self);

            // Yielding to a nearby player comes before following. The yield step walks rather than
            // runs and skips the original Follow.
            if (SteeringPipeline.TryGetPlayerYieldStep(self, profile, out UnityEngine.Vector3 yieldDir))
            {
                __instance.MoveTowards(yieldDir, false);
                return false;
            }

            // Formation following needs the global config, the profile flag and a resolved MoveTo
            // delegate. Otherwise the game's own Follow runs.
            if (ModConfig.EnableFollowerFormations.Value && profile.UseFormationFollowing && AIMethodDelegates.MoveTo != null)
            {
                UnityEngine.Vector3 desiredSlot = SteeringPipeline.ComputeFollowerSlotPosition(self, go);
                float distToSlot = Utils.DistanceXZ(desiredSlot, self.transform.position);
                float distToLeader = UnityEngine.Vector3.Distance(go.transform.position, self.transform.position);

                // Runs when more than 9.5 from the leader or more than 7.5 from the slot. For
                // example, 8 from the leader with the slot 3 away means walking.
                bool isRunning = distToLeader > 9.5f || distToSlot > 7.5f;

                // The 1.15 stop radius is wider than the 0.5 arrival distance passed to MoveTo, so
                // a follower that has stopped does not start again for small drift.
                if (distToSlot < 1.15f)
                {
                    __instance.StopMoving();
                }
                else
                {
                    AIMethodDelegates.MoveTo.Invoke(__instance, dt, desiredSlot, 0.5f, isRunning);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stuck state for one character: position and time of the last 0.4 s sample, how long it
        /// has been stuck, and the remaining sidestep time and direction.
        /// </summary>
        private sealed class LocomotionTracker
        {
            public UnityEngine.Vector3 LastPos;
            public float LastCheckTime;
            public float StuckDuration;
            public float UnstickDuration;
            public UnityEngine.Vector3 UnstickDir;
        }

        /// <summary>
        /// The keys are weak, so a tracker is dropped once its character is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, LocomotionTracker> _trackers = new ConditionalWeakTable<Character, LocomotionTracker>();
    }
}

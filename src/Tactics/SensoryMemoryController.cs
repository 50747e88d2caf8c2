/*
 * Gives AI agents a graded detection memory. Each BaseAI has a track holding a 0–1 detection
 * level, a stage derived from that level, a target, a last known position and a search timer.
 * Visual and auditory checks and damage or sound notifications raise the level through
 * ApplyStimulus. When a track first reaches Engaged, ApplyStimulus queues a call for help in a
 * fixed-size ring. TickAgentMemory drains one queued call per invocation, which pulls nearby
 * allies up to Alerted; it also decays the level after a quiet spell and counts down the search
 * timer. InvestigateBrainModule reads the same tracks: it faces or walks to the last known
 * position while the stage is Suspicious or Alerted.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingAI.Configuration;
using VikingAI.Core;
using VikingAI.Profiles;
using VikingAI.Telemetry;

namespace VikingAI.Tactics;

/// <summary>BaseAI 弱引用 → SensoryTrack。</summary>
    public static class SensoryMemoryController
    {
        /// <summary>
        /// A weak table, so each track lives only as long as its BaseAI.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, SensoryTrack> _tracks = new ConditionalWeakTable<BaseAI, SensoryTrack>();
        /// <summary>
        /// A ring of 32 pending ally calls, tracked by head, tail and count; once full, new calls
        /// are dropped.
        /// </summary>
        private static readonly PendingAllyCall[] _allyCallRing = new PendingAllyCall[32];
        private static int _ringHead;
        private static int _ringTail;
        private static int _ringCount;

        private static readonly List<Character> _allyQueryTemp = new List<Character>(16);

        private static readonly AccessTools.FieldRef<BaseAI, Character> _aiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        /// <summary>
        /// Null when BaseAI has no m_viewBlockMask field; GetViewBlockMask then uses its own mask.
        /// </summary>
        private static readonly AccessTools.FieldRef<int> _viewBlockMask = AccessTools.Field(typeof(BaseAI), "m_viewBlockMask") != null
            ? AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(BaseAI), "m_viewBlockMask"))
            : null;

        private static int _fallbackViewBlockMask;

        /// <summary>
        /// Prefers the game's mask when it is nonzero. Otherwise it builds a layer mask from named
        /// layers and caches it, using 0 to mean "not built yet".
        /// </summary>
        private static int GetViewBlockMask()
        {
            if (_viewBlockMask != null)
            {
                int mask = _viewBlockMask.Invoke();
                if (mask != 0)
                {
                    return mask;
                }
            }

            if (_fallbackViewBlockMask == 0)
            {
                _fallbackViewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
            }

            return _fallbackViewBlockMask;
        }

        /// <summary>
        /// Creates the track on first access, so callers never receive null.
        /// </summary>
        public static SensoryTrack GetOrCreateTrack(BaseAI ai)
        {
            if (!_tracks.TryGetValue(ai, out var track))
            {
                track = new SensoryTrack();
                _tracks.Add(ai, track);
            }
            return track;
        }

        /// <summary>
        /// observer is always filled in. When the engine is off or the observer is exempt, a
        /// default profile comes back with false.
        /// </summary>
        public static bool ShouldUseSensoryEngine(BaseAI ai, out Character observer, out AgentBehaviorProfile profile)
        {
            observer = _aiCharacter(ai);
            if (observer == null || !ModConfig.ModEnabled.Value || !ModConfig.EnableSensoryPerceptionEngine.Value)
            {
                profile = new AgentBehaviorProfile();
                return false;
            }

            if (AgentProfileRegistry.IsPerceptionExempt(observer))
            {
                profile = new AgentBehaviorProfile();
                return false; // 友好 NPC：始终用原版感知 + 本地威胁
            }

            profile = AgentProfileRegistry.GetProfile(observer);
            return profile.UseSensoryEngine;
        }

        public static bool EvaluateVisualStimulus(BaseAI ai, Character observer, AgentBehaviorProfile profile, Character target)
        {
            if (target == null || target.IsDead()) return false;
            if (target is Player p && (p.InDebugFlyMode() || p.InGhostMode())) return false;
            
            Vector3 eyeSelf = observer.m_eye != null ? observer.m_eye.position : observer.GetCenterPoint();
            // A crouching target is aimed at its center point instead of its eye.
            Vector3 eyeTarget = target.IsCrouching() ? target.GetCenterPoint() : (target.m_eye != null ? target.m_eye.position : target.GetCenterPoint());
            Vector3 delta = eyeTarget - eyeSelf;
            float dist = delta.magnitude;

            float maxRange = Mathf.Min(ai.m_viewRange, ModConfig.MaxVisualRange.Value);
            if (dist > maxRange) return false;

            var track = GetOrCreateTrack(ai);
            // Once Engaged on this exact target, the view-cone check is skipped, so turning away
            // does not break the lock.
            bool lockOn = track.Stage == DetectionStage.Engaged && track.Target == target;
            
            if (!lockOn)
            {
                float angle = Vector3.Angle(delta, observer.transform.forward);
                // At Suspicious or above, the cone widens by 1.45x, capped at 135°. For example, a
                // 60° half-angle becomes 87°, and 100° is capped at 135°.
                float allowedAngle = track.Stage >= DetectionStage.Suspicious
                    ? Mathf.Min(135f, VikingAI.Configuration.ModConfig.VisionConeHalfAngle.Value * 1.45f)
                    : VikingAI.Configuration.ModConfig.VisionConeHalfAngle.Value;
                if (angle > allowedAngle)
                    return false;
            }

            int mask = GetViewBlockMask();
            // Any hit on the view-block layers between the two eye points blocks sight. The Max
            // keeps the direction finite when dist is zero.
            if (Physics.Raycast(eyeSelf, delta / Mathf.Max(0.01f, dist), dist, mask))
                return false;

            if (!ai.m_mistVision && ParticleMist.IsMistBlocked(eyeSelf, eyeTarget))
                return false;

            var cover = EnvironmentCoverSampler.GetOrSample(target);
            // Stealth, light and foliage scale the visible range, held between 15% and 130%. For
            // example, stealth 0.5 × light 0.8 × (1 − 0.25) gives 0.3, so a 40 m range shrinks to
            // 12 m.
            float coverEffect = target.GetStealthFactor() * cover.IlluminationFactor * (1f - cover.FoliageConcealment);
            float effectiveRange = maxRange * Mathf.Clamp(coverEffect, 0.15f, 1.3f);

            if (dist > effectiveRange)
                return false;

            float maxRangeLimit = Mathf.Max(1f, effectiveRange);
            // Closeness is 1.15 minus the fraction of range covered, giving 1 up close and 0.15 at
            // the edge; at 6 m of 12 m it is 0.65. The gain is added per accepted call, not scaled
            // by frame time, and it is multiplied by 2.5 inside 4 m.
            float closeness = Mathf.Clamp01(1.15f - (dist / maxRangeLimit));
            float gainRate = ModConfig.AlertGainRate.Value * closeness * 0.25f;
            if (dist < 4f) gainRate *= 2.5f;

            ApplyStimulus(ai, observer, profile, target, target.transform.position, gainRate);

            // Returns whether the track is Engaged after this stimulus.
            return track.Stage >= DetectionStage.Engaged;
        }

        public static bool EvaluateAuditoryStimulus(BaseAI ai, Character observer, AgentBehaviorProfile profile, Character target)
        {
            if (target == null || target.IsDead()) return false;
            if (target is Player p && (p.InDebugFlyMode() || p.InGhostMode())) return false;

            float dist = Vector3.Distance(observer.transform.position, target.transform.position);
            float maxHear = Mathf.Min(ai.m_hearRange, ModConfig.MaxHearingRange.Value);
            // Indoors, hearing is capped at 12 m.
            if (Character.InInterior(observer.transform))
                maxHear = Mathf.Min(12f, maxHear);

            if (dist > maxHear) return false;

            var cover = EnvironmentCoverSampler.GetOrSample(target);
            // The target's acoustic radius gates hearing as well, so a quiet target goes unheard
            // even within the AI's hear range.
            float effectiveHear = cover.AcousticRadius;
            if (dist > effectiveHear) return false;

            // Loudness falls off linearly. For example, at 5 m with a 20 m acoustic radius it is
            // 0.75, so the gain is SuspicionGainRate × 0.15.
            float loudness = Mathf.Clamp01(1f - (dist / Mathf.Max(1f, effectiveHear)));
            float gainRate = ModConfig.SuspicionGainRate.Value * loudness * 0.2f;

            ApplyStimulus(ai, observer, profile, target, target.transform.position, gainRate);

            return GetOrCreateTrack(ai).Stage >= DetectionStage.Engaged;
        }

        /// <summary>
        /// Damage skips the gain throttle, jumps straight to full Engaged, and always queues a call
        /// for help.
        /// </summary>
        public static void NotifyDamaged(BaseAI ai, Character attacker)
        {
            if (attacker == null) return;
            Character self = _aiCharacter(ai);
            if (self == null) return;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(self);

            var track = GetOrCreateTrack(ai);
            track.Target = attacker;
            track.DetectionLevel = 1.0f;
            track.Stage = DetectionStage.Engaged;
            track.LastKnownPos = attacker.transform.position;
            track.LastStimulusTime = Time.time;
            track.SearchTimeRemaining = ModConfig.SearchDurationSeconds.Value;

            EnqueueAllyCall(self, attacker, attacker.transform.position, profile.CallForHelpRadius);
        }

        /// <summary>
        /// The impulse amount is added unchanged. A null source keeps the previous target.
        /// </summary>
        public static void NotifySoundImpulse(BaseAI ai, Character source, Vector3 soundPosition, float impulseAmount)
        {
            Character self = _aiCharacter(ai);
            if (self == null) return;

            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(self);
            ApplyStimulus(ai, self, profile, source, soundPosition, impulseAmount);
        }

        public static void TickAgentMemory(BaseAI ai, Character observer, AgentBehaviorProfile profile, float dt)
        {
            // Runs before the engine checks, and because the queue is shared, any agent's tick can
            // serve another agent's call.
            ProcessOneQueuedAllyCall();

            if (!profile.UseSensoryEngine || !ModConfig.EnableSensoryPerceptionEngine.Value)
                return;

            if (_tracks.TryGetValue(ai, out SensoryTrack track))
            {
                float stimulusAge = Time.time - track.LastStimulusTime;
                // Decay starts only after 1.25 s with no accepted stimulus, and then the level
                // drops linearly. A level of 0.9 drops to Alerted once it falls below 0.85.
                if (stimulusAge > 1.25f && track.DetectionLevel > 0f)
                {
                    track.DetectionLevel = Mathf.Max(0f, track.DetectionLevel - ModConfig.DetectionDecayRate.Value * dt);
                    UpdateStageFromLevel(ai, observer, profile, track);
                }

                if (track.SearchTimeRemaining > 0f)
                {
                    track.SearchTimeRemaining = Mathf.Max(0f, track.SearchTimeRemaining - dt);
                }

                if (NavDebugOverlay.IsModeActive(DebugDrawMode.Senses))
                {
                    Color stageColor = track.Stage switch
                    {
                        DetectionStage.Unaware => Color.white,
                        DetectionStage.Suspicious => Color.yellow,
                        DetectionStage.Alerted => new Color(1f, 0.55f, 0f),
                        DetectionStage.Engaged => Color.red,
                        _ => Color.white
                    };
                    // Labels are drawn only for tracks with more than 1% detection.
                    if (track.DetectionLevel > 0.01f)
                    {
                        NavDebugOverlay.AddLabel(observer.GetTopPoint() + Vector3.up * 0.45f, $"{track.Stage} ({track.DetectionLevel * 100:F0}%)", stageColor);
                    }
                }
            }
        }

        private static void ApplyStimulus(BaseAI ai, Character observer, AgentBehaviorProfile profile, Character target, Vector3 stimulusPos, float deltaDetection)
        {
            var track = GetOrCreateTrack(ai);
            float now = Time.time;
            // A stimulus smaller than 0.5 is dropped if it arrives within 0.12 s of the last
            // accepted one; larger ones always pass.
            if (now - track.LastStimulusTime < 0.12f && deltaDetection < 0.5f)
                return; 

            // A null target keeps the previous target, while the position and timers still
            // refresh.
            if (target != null)
                track.Target = target;

            track.LastKnownPos = stimulusPos;
            track.LastStimulusTime = now;
            track.SearchTimeRemaining = ModConfig.SearchDurationSeconds.Value;
            track.DetectionLevel = Mathf.Clamp01(track.DetectionLevel + deltaDetection);

            var oldStage = track.Stage;
            UpdateStageFromLevel(ai, observer, profile, track);

            // The call for help is queued only on the step into Engaged, not on every stimulus
            // while already engaged.
            if (oldStage < DetectionStage.Engaged && track.Stage == DetectionStage.Engaged)
            {
                if (track.Target != null)
                {
                    EnqueueAllyCall(observer, track.Target, stimulusPos, profile.CallForHelpRadius);
                }
            }
        }

        private static void UpdateStageFromLevel(BaseAI ai, Character observer, AgentBehaviorProfile profile, SensoryTrack track)
        {
            // The stage depends only on the level: 0.85 or more is Engaged, 0.5 or more is
            // Alerted, 0.2 or more is Suspicious.
            if (track.DetectionLevel >= 0.85f)
                track.Stage = DetectionStage.Engaged;
            else if (track.DetectionLevel >= 0.5f)
                track.Stage = DetectionStage.Alerted;
            else if (track.DetectionLevel >= 0.2f)
                track.Stage = DetectionStage.Suspicious;
            else
                track.Stage = DetectionStage.Unaware;
        }

        private static void EnqueueAllyCall(Character caller, Character target, Vector3 pos, float radius)
        {
            // A radius of 0.5 or less disables calls for help.
            if (radius <= 0.5f || _ringCount >= _allyCallRing.Length) return;
            _allyCallRing[_ringTail] = new PendingAllyCall { Caller = caller, Target = target, KnownPos = pos, Radius = radius };
            _ringTail = (_ringTail + 1) % _allyCallRing.Length;
            _ringCount++;
        }

        private static void ProcessOneQueuedAllyCall()
        {
            if (_ringCount <= 0) return;
            var call = _allyCallRing[_ringHead];
            _ringHead = (_ringHead + 1) % _allyCallRing.Length;
            _ringCount--;

            // The call is already dequeued, so a dead or missing caller, or a missing target,
            // simply discards it.
            if (call.Caller == null || call.Caller.IsDead() || call.Target == null) return;

            _allyQueryTemp.Clear();
            SpatialCharacterGrid.QueryRadius(call.Caller.transform.position, call.Radius, _allyQueryTemp, call.Caller);

            for (int i = 0; i < _allyQueryTemp.Count; i++)
            {
                Character ally = _allyQueryTemp[i];
                // An ally must be hostile to the target and not hostile to the caller.
                if (ally == null || ally.IsDead() || !BaseAI.IsEnemy(ally, call.Target) || BaseAI.IsEnemy(call.Caller, ally)) continue;
                BaseAI ai = ally.GetBaseAI();
                if (ai == null) continue;

                var track = GetOrCreateTrack(ai);
                // Allies that are already Alerted or Engaged are left unchanged.
                if (track.Stage >= DetectionStage.Alerted) continue;

                track.Target = call.Target;
                track.LastKnownPos = call.KnownPos;
                track.LastStimulusTime = Time.time;
                track.SearchTimeRemaining = ModConfig.SearchDurationSeconds.Value;
                // A floor of 0.65 keeps the level consistent with the Alerted threshold, so the
                // next decay or stimulus will not snap the stage back down.
                track.DetectionLevel = Mathf.Max(track.DetectionLevel, 0.65f);
                track.Stage = DetectionStage.Alerted;
            }
        }

        private struct PendingAllyCall
        {
            public Character Caller;
            public Character Target;
            public Vector3 KnownPos;
            public float Radius;
        }
    }
    public sealed class InvestigateBrainModule : IAIBrainModule
    {
        /// <summary>
        /// These BaseAI methods are looked up by name and may be null, so every invocation below
        /// checks first.
        /// </summary>
        private static readonly MethodInfo _moveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo");
        private static readonly MethodInfo _lookAtMethod = AccessTools.Method(typeof(BaseAI), "LookAt");
        private static readonly MethodInfo _randomMovementMethod = AccessTools.Method(typeof(BaseAI), "RandomMovement");

        public string Id => "VikingAI.SensoryInvestigate";

        public float EvaluateUtility(BaseAI ai, Character character, AgentBehaviorProfile profile)
        {
            if (!ModConfig.EnableSensoryPerceptionEngine.Value || !profile.UseSensoryEngine)
                return 0f;

            // Returns 0 once the AI has a combat target and is Engaged, so vanilla combat keeps
            // control.
            if (ai.IsAlerted())
            {
                // Leave vanilla combat in charge once a target is engaged
                if (ai is MonsterAI mai && mai.GetTargetCreature() != null && SensoryMemoryController.GetOrCreateTrack(ai).Stage == DetectionStage.Engaged)
                    return 0f;
            }

            var track = SensoryMemoryController.GetOrCreateTrack(ai);
            if (track.Stage == DetectionStage.Suspicious || track.Stage == DetectionStage.Alerted)
            {
                if (track.SearchTimeRemaining > 0.1f)
                {
                    // Utility is offered only while search time remains, so investigation ends
                    // when the timer runs out.
                    return 55f; // High utility, overrides patrol/wander
                }
            }
            return 0f;
        }

        public bool Tick(BaseAI ai, Character character, AgentBehaviorProfile profile, float dt)
        {
            var track = SensoryMemoryController.GetOrCreateTrack(ai);

            if (track.Stage == DetectionStage.Suspicious)
            {
                // Stop moving and turn to face the last known disturbance
                ai.StopMoving();
                // Looks at a point 1.2 m above the last known position.
                _lookAtMethod?.Invoke(ai, new object[] { track.LastKnownPos + Vector3.up * 1.2f });
                return true;
            }
            
            if (track.Stage == DetectionStage.Alerted)
            {
                // Walk or jog directly to the actual last known location of the target
                if (_moveToMethod != null)
                {
                    float distToTarget = Utils.DistanceXZ(character.transform.position, track.LastKnownPos);
                    // Within 2.2 m horizontally the agent counts as arrived and wanders around the
                    // spot instead of walking to it.
                    if (distToTarget > 2.2f)
                    {
                        _moveToMethod.Invoke(ai, new object[] { dt, track.LastKnownPos, 1.5f, false });
                    }
                    else
                    {
                        // Arrived: wander around the area
                        _randomMovementMethod?.Invoke(ai, new object[] { dt, track.LastKnownPos, true });
                    }
                    // Returns true even when RandomMovement could not be resolved.
                    return true;
                }
            }
            // Returns false for Unaware or Engaged, or when MoveTo is missing.
            return false;
        }
    }

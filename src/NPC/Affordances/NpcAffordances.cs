/*
 * Five providers let settlement NPCs find and do work at nearby world objects: fuelling and
 * emptying smelters, refuelling fireplaces, repairing damaged pieces, harvesting pickables and
 * resting on chairs. Each TryFindBestCandidate walks one PieceRegistry list. It drops null or
 * ineligible targets, those reserved by another agent and those outside the search radius. It
 * scores the rest as a fixed base value minus a distance penalty and keeps the highest. The chosen
 * AffordanceCandidate carries the target, stand point, animation trigger and work time, and is
 * what CompleteInteraction receives to apply the effect. Smelter, fireplace and pickable state is
 * read and changed through their private m_nview network view, reached with HarmonyLib field
 * references.
 */
using HarmonyLib;
using UnityEngine;
using VikingAI.Core;
using VikingAI.Profiles;

namespace VikingAI.NPC.Affordances
{
    /// <summary>
    /// Targets smelters that have ore queued but fuel more than one unit below capacity, or that
    /// hold finished output waiting to be collected.
    /// </summary>
    public sealed class SmelterAffordanceProvider : IAffordanceProvider
    {
        public string Id => "VikingAI.SmelterTender";
        public NpcRoleFlags RequiredRole => NpcRoleFlags.SmelterTender;
        /// <summary>
        /// Built once and reused for every smelter to reach its private m_nview network view.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> _smelterNView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");

        public bool TryFindBestCandidate(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate candidate)
        {
            candidate = default;
            Vector3 pos = agent.transform.position;
            float r2 = searchRadius * searchRadius;
            // Starts at zero, so a smelter is chosen only if its utility is positive, and the
            // method returns false when nothing qualifies.
            float bestUtility = 0f;

            foreach (var s in PieceRegistry.Smelters)
            {
                // Targets reserved by this same agent stay eligible; only reservations held by
                // another agent are skipped.
                if (s == null || AffordanceRegistry.IsReservedByOther(s, agent)) continue;
                float d2 = (s.transform.position - pos).sqrMagnitude;
                // Squared distances are compared, so out-of-range smelters are rejected before any
                // square root is taken.
                if (d2 > r2) continue;

                var nview = _smelterNView(s);
                // Smelters without a valid network view or ZDO are skipped, since their fuel,
                // queue and output can't be read.
                if (nview == null || !nview.IsValid()) continue;
                var zdo = nview.GetZDO();
                if (zdo == null) continue;

                float currentFuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                int currentQueued = zdo.GetInt(ZDOVars.s_queued, 0);
                int currentOutput = zdo.GetInt(ZDOVars.s_spawnAmount, 0);

                // Fuel counts as needed only when ore is queued and the level is below capacity
                // minus one; with m_maxFuel 20, fuel 19.5 doesn't qualify but 18.9 does. A smelter
                // with m_maxFuel 0 never needs fuel.
                bool needsFuel = s.m_maxFuel > 0 && currentFuel < (s.m_maxFuel - 1) && currentQueued > 0;
                bool needsOutputCollection = currentOutput > 0;

                if (!needsFuel && !needsOutputCollection) continue;

                float dist = Mathf.Sqrt(d2);
                // Linear falloff: at 20 units the score is 45 - 10 = 35, and it reaches zero at 90
                // units, so nothing farther is picked even inside a larger radius. Ties keep the
                // first smelter found.
                float utility = 45f - (dist * 0.5f);

                if (utility > bestUtility)
                {
                    bestUtility = utility;
                    // When fuel is needed the agent goes to the add-wood switch if the smelter has
                    // one; visits only for output use the smelter's own position.
                    Transform effectiveTarget = needsFuel && s.m_addWoodSwitch != null ? s.m_addWoodSwitch.transform : s.transform;
                    candidate = new AffordanceCandidate
                    {
                        ProviderId = Id,
                        TargetComponent = s,
                        InteractionPoint = effectiveTarget.position,
                        UtilityScore = utility,
                        AnimationTrigger = "interact",
                        WorkDurationSeconds = 2.5f
                    };
                }
            }

            return bestUtility > 0f;
        }

        public void CompleteInteraction(Character agent, AgentBehaviorProfile profile, in AffordanceCandidate candidate)
        {
            // Returns without effect if the target isn't a Smelter or its network view or ZDO is
            // gone.
            if (!(candidate.TargetComponent is Smelter s)) return;
            var nview = _smelterNView(s);
            if (nview == null || !nview.IsValid()) return;
            var zdo = nview.GetZDO();
            if (zdo == null) return;

            // 1. Empty the processed output
            int currentOutput = zdo.GetInt(ZDOVars.s_spawnAmount, 0);
            // Output is read again here rather than taken from the search, because it may have
            // changed during the work time.
            if (currentOutput > 0)
            {
                nview.InvokeRPC("RPC_EmptyProcessed");
            }

            // 2. Add one fuel item from the agent's inventory
            if (s.m_maxFuel > 0)
            {
                float currentFuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                // Uses full capacity as the threshold, not the search's capacity minus one, and
                // doesn't require queued ore; at most one fuel item is added per completion.
                if (currentFuel < s.m_maxFuel)
                {
                    // Only humanoid agents have an inventory here; other agents can still empty
                    // output but never add fuel.
                    if (agent is Humanoid humanoid && s.m_fuelItem != null)
                    {
                        Inventory inv = humanoid.GetInventory();
                        string fuelName = s.m_fuelItem.m_itemData.m_shared.m_name;
                        if (inv != null && inv.HaveItem(fuelName))
                        {
                            // Removes one item matched by its shared name, then sends the add-fuel
                            // RPC through the smelter's network view.
                            inv.RemoveItem(fuelName, 1, -1, true);
                            nview.InvokeRPC("RPC_AddFuel");
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Refuels fireplaces that can be refilled, don't have infinite fuel, and have fallen to 45% of
    /// capacity or less.
    /// </summary>
    public sealed class FireplaceAffordanceProvider : IAffordanceProvider
    {
        public string Id => "VikingAI.FireplaceTender";
        public NpcRoleFlags RequiredRole => NpcRoleFlags.Guard | NpcRoleFlags.SmelterTender | NpcRoleFlags.Hauler;
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> _fireNView = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");

        public bool TryFindBestCandidate(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate candidate)
        {
            candidate = default;
            Vector3 pos = agent.transform.position;
            float r2 = searchRadius * searchRadius;
            float bestUtility = 0f;

            foreach (var f in PieceRegistry.Fireplaces)
            {
                if (f == null || f.m_infiniteFuel || !f.m_canRefill || AffordanceRegistry.IsReservedByOther(f, agent)) continue;
                float d2 = (f.transform.position - pos).sqrMagnitude;
                if (d2 > r2) continue;

                var nview = _fireNView(f);
                if (nview == null || !nview.IsValid()) continue;
                var zdo = nview.GetZDO();
                if (zdo == null) continue;

                float currentFuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
                // With m_maxFuel 10, fires at 4.5 or below qualify and 4.6 is skipped.
                if (currentFuel > (f.m_maxFuel * 0.45f)) continue; // Threshold to refuel

                // Positive up to 100 units away; at 25 units the score is 40 - 10 = 30, below a
                // smelter at the same distance (32.5).
                float utility = 40f - (Mathf.Sqrt(d2) * 0.4f);
                if (utility > bestUtility)
                {
                    bestUtility = utility;
                    candidate = new AffordanceCandidate
                    {
                        ProviderId = Id,
                        TargetComponent = f,
                        InteractionPoint = f.transform.position,
                        UtilityScore = utility,
                        AnimationTrigger = "interact",
                        WorkDurationSeconds = 2.0f
                    };
                }
            }
            return bestUtility > 0f;
        }

        public void CompleteInteraction(Character agent, AgentBehaviorProfile profile, in AffordanceCandidate candidate)
        {
            if (!(candidate.TargetComponent is Fireplace f)) return;
            var nview = _fireNView(f);
            if (nview == null || !nview.IsValid()) return;

            // The fuel level is not checked again here; the fire gets one unit whenever the
            // humanoid carries the fuel item.
            if (agent is Humanoid humanoid && f.m_fuelItem != null)
            {
                Inventory inv = humanoid.GetInventory();
                string fuelName = f.m_fuelItem.m_itemData.m_shared.m_name;
                if (inv != null && inv.HaveItem(fuelName))
                {
                    inv.RemoveItem(fuelName, 1, -1, true);
                    nview.InvokeRPC("RPC_AddFuel");
                }
            }
        }
    }

    /// <summary>
    /// Repairs damaged structure pieces, preferring the most damaged ones nearby.
    /// </summary>
    public sealed class RepairPieceAffordanceProvider : IAffordanceProvider
    {
        public string Id => "VikingAI.BuilderRepair";
        public NpcRoleFlags RequiredRole => NpcRoleFlags.Builder;

        public bool TryFindBestCandidate(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate candidate)
        {
            candidate = default;
            Vector3 pos = agent.transform.position;
            float r2 = searchRadius * searchRadius;
            float bestUtility = 0f;

            foreach (var w in PieceRegistry.WearNTears)
            {
                if (w == null || AffordanceRegistry.IsReservedByOther(w, agent)) continue;
                float d2 = (w.transform.position - pos).sqrMagnitude;
                if (d2 > r2) continue;

                float healthPercent = w.GetHealthPercentage();
                // Skips pieces at 85% health or more and those at zero or below.
                if (healthPercent >= 0.85f || healthPercent <= 0f) continue;

                // Damage raises the score and distance lowers it: health 0.5 at 10 units gives 24
                // + 15 - 3.5 = 35.5, while health 0.84 at the same spot gives about 19.2.
                float utility = (48f * (1f - healthPercent)) + 15f - (Mathf.Sqrt(d2) * 0.35f);
                if (utility > bestUtility)
                {
                    bestUtility = utility;
                    candidate = new AffordanceCandidate
                    {
                        ProviderId = Id,
                        TargetComponent = w,
                        InteractionPoint = w.transform.position,
                        UtilityScore = utility,
                        AnimationTrigger = "swing_hammer",
                        WorkDurationSeconds = 2.2f
                    };
                }
            }
            return bestUtility > 0f;
        }

        public void CompleteInteraction(Character agent, AgentBehaviorProfile profile, in AffordanceCandidate candidate)
        {
            // The null test uses Unity's overloaded equality, so a destroyed piece is not
            // repaired.
            if (candidate.TargetComponent is WearNTear w && w != null)
            {
                w.Repair();
            }
        }
    }

    /// <summary>
    /// Harvests pickables that are ready to be picked.
    /// </summary>
    public sealed class HarvestPickableAffordanceProvider : IAffordanceProvider
    {
        public string Id => "VikingAI.FarmerHarvest";
        public NpcRoleFlags RequiredRole => NpcRoleFlags.Farmer;
        private static readonly AccessTools.FieldRef<Pickable, ZNetView> _pickNView = AccessTools.FieldRefAccess<Pickable, ZNetView>("m_nview");

        public bool TryFindBestCandidate(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate candidate)
        {
            candidate = default;
            Vector3 pos = agent.transform.position;
            float r2 = searchRadius * searchRadius;
            float bestUtility = 0f;

            foreach (var p in PieceRegistry.Pickables)
            {
                if (p == null || !p.CanBePicked() || AffordanceRegistry.IsReservedByOther(p, agent)) continue;
                float d2 = (p.transform.position - pos).sqrMagnitude;
                if (d2 > r2) continue;

                // Positive up to 80 units; at 20 units the score is 36 - 9 = 27.
                float utility = 36f - (Mathf.Sqrt(d2) * 0.45f);
                if (utility > bestUtility)
                {
                    bestUtility = utility;
                    candidate = new AffordanceCandidate
                    {
                        ProviderId = Id,
                        TargetComponent = p,
                        InteractionPoint = p.transform.position,
                        UtilityScore = utility,
                        AnimationTrigger = "interact",
                        WorkDurationSeconds = 1.6f
                    };
                }
            }
            return bestUtility > 0f;
        }

        public void CompleteInteraction(Character agent, AgentBehaviorProfile profile, in AffordanceCandidate candidate)
        {
            // Readiness is checked again because the pickable may have been picked while the agent
            // was working.
            if (!(candidate.TargetComponent is Pickable p) || !p.CanBePicked()) return;
            var nview = _pickNView(p);
            if (nview != null && nview.IsValid())
            {
                // Sends the pick request over the pickable's network view with 0 as its argument.
                nview.InvokeRPC("RPC_Pick", 0);
            }
        }
    }

    /// <summary>
    /// Offers free chairs as rest spots, but only at night or in the afternoon.
    /// </summary>
    public sealed class LeisureChairAffordanceProvider : IAffordanceProvider
    {
        public string Id => "VikingAI.LeisureRest";
        public NpcRoleFlags RequiredRole => NpcRoleFlags.AllSettlement;

        public bool TryFindBestCandidate(Character agent, AgentBehaviorProfile profile, float searchRadius, out AffordanceCandidate candidate)
        {
            candidate = default;
            bool isRestTime = EnvMan.IsNight() || EnvMan.IsAfternoon();
            // Outside those hours no chair is scanned at all.
            if (!isRestTime) return false;

            Vector3 pos = agent.transform.position;
            float r2 = searchRadius * searchRadius;
            float bestUtility = 0f;

            foreach (var chair in PieceRegistry.Chairs)
            {
                if (chair == null || chair.IsInUse() || AffordanceRegistry.IsReservedByOther(chair, agent)) continue;
                float d2 = (chair.transform.position - pos).sqrMagnitude;
                if (d2 > r2) continue;

                // The lowest base score of these providers, positive only within 60 units; at 10
                // units it is 15.
                float utility = 18f - (Mathf.Sqrt(d2) * 0.3f);
                if (utility > bestUtility)
                {
                    bestUtility = utility;
                    candidate = new AffordanceCandidate
                    {
                        ProviderId = Id,
                        TargetComponent = chair,
                        InteractionPoint = chair.transform.position,
                        UtilityScore = utility,
                        AnimationTrigger = "interact",
                        WorkDurationSeconds = 6.0f
                    };
                }
            }
            return bestUtility > 0f;
        }

        public void CompleteInteraction(Character agent, AgentBehaviorProfile profile, in AffordanceCandidate candidate)
        {
            // Completion heals rather than seats the agent: a living agent below full health
            // regains 5% of its maximum health, such as 5 points at a maximum of 100.
            if (!agent.IsDead() && agent.GetHealthPercentage() < 1.0f)
            {
                agent.Heal(agent.GetMaxHealth() * 0.05f, true);
            }
        }
    }
}

/*
 * Holds level-locked characters at level 1 and adds the mod's attachment state to the game's
 * character checks. Level locking acts at three points: the SetLevel argument, the level written
 * during Awake, and every GetLevel result, so the level stays 1 whichever path sets it. The
 * attachment patches can only turn IsAttached to true and CanMove to false, and a damaging hit
 * ends an attachment.
 */
using HarmonyLib;
using VikingAI.Profiles;

namespace VikingAI.Patches
{
    [HarmonyPatch]
    public static class CharacterPatches
    {
        /// <summary>
        /// Direct access to the private level field, so Awake can overwrite it without calling
        /// SetLevel.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, int> _charLevel = AccessTools.FieldRefAccess<Character, int>("m_level");

        [HarmonyPatch(typeof(Character), nameof(Character.SetLevel))]
        [HarmonyPrefix]
        private static void Character_SetLevel_Prefix(Character __instance, ref int level)
        {
            // Players are never level-locked. Returning early also means no profile is built and
            // cached for them.
            if (__instance == null || __instance.IsPlayer()) return;
            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(__instance);
            if (profile != null && profile.LockLevel1)
            {
                // Changes the argument before the original method runs, so a requested level 3 is
                // applied as 1.
                level = 1;
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void Character_Awake_Postfix(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(__instance);
            if (profile != null && profile.LockLevel1)
            {
                // The local field is set on every peer. Only the owner writes the ZDO value, so
                // every peer reads the same level.
                _charLevel(__instance) = 1;
                ZNetView nview = AgentProfileRegistry.GetNView(__instance);
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    nview.GetZDO()?.Set(ZDOVars.s_level, 1);
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetLevel))]
        [HarmonyPostfix]
        private static void Character_GetLevel_Postfix(Character __instance, ref int __result)
        {
            if (__instance == null || __instance.IsPlayer()) return;
            AgentBehaviorProfile profile = AgentProfileRegistry.GetProfile(__instance);
            if (profile != null && profile.LockLevel1)
            {
                // Overrides whatever level the game computed, so a locked character reports 1 even
                // if a different value is stored.
                __result = 1;
            }
        }

        // Piggyback Attachment Core Patches

        [HarmonyPatch(typeof(Character), nameof(Character.IsAttached))]
        [HarmonyPostfix]
        private static void Character_IsAttached_Postfix(Character __instance, ref bool __result)
        {
            if (__result || __instance == null) return; // If base game said true, or instance null, skip.

            // Adds the mod's attachment state on top of the game's own check; the postfix never
            // turns true into false.
            if (VikingAI.NPC.Affordances.NpcAttachmentController.IsCharacterAttached(__instance))
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.CanMove))]
        [HarmonyPostfix]
        private static void Character_CanMove_Postfix(Character __instance, ref bool __result)
        {
            if (!__result || __instance == null) return; // If already false, or null instance, skip.

            // Blocks movement while the mod reports the character attached.
            if (VikingAI.NPC.Affordances.NpcAttachmentController.IsCharacterAttached(__instance))
            {
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPostfix]
        private static void Character_RPC_Damage_Postfix(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;
            // Hits with 0.1 total damage or less do not detach the character.
            if (hit.GetTotalDamage() > 0.1f && VikingAI.NPC.Affordances.NpcAttachmentController.IsCharacterAttached(__instance))
            {
                VikingAI.NPC.Affordances.NpcAttachmentController.Detach(__instance);
            }
        }
    }
}

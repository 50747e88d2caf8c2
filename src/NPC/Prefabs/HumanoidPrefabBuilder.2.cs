using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using VikingAI.Profiles;

namespace VikingAI.NPC.Prefabs
{
    /// <summary>
    /// Captures the inputs well-suited for parametric humanoid NPC prefab synthesis.
    /// </summary>
    public sealed class HumanoidPrefabConfig
    {
        /// <summary>Exact, stable prefab name string (e.g. "VAI_TraderNpc", "VAI_GuardNpc").</summary>
        public string PrefabName { get; set; } = "VAI_HumanoidNpc";
        /// <summary>Display name shown for this NPC.</summary>
        public string DisplayName { get; set; } = "Wayfarer";
        /// <summary>Valheim character faction classification.</summary>
        public Character.Faction Faction { get; set; }
        /// <summary>Valheim character hostility group.</summary>
        public string Group { get; set; } = "VAI_Exiles";
        /// <summary>Base health points for this NPC.</summary>
        public float MaxHealth { get; set; } = 120f;
        /// <summary>Whether this humanoid attacks constructed player buildings natively.</summary>
        public bool AttackPlayerObjects { get; set; } = false;
        /// <summary>Whether the agent can be aggravated or provoked.</summary>
        public bool IsAggravatable { get; set; } = true;
        /// <summary>Explicit starting gear prefab names for default inventory.</summary>
        public string[] DefaultItemNames { get; set; } = new[] { "ArmorRagsChest", "ArmorRagsLegs" };
        /// <summary>Random sword/weapon prefab candidate pool names.</summary>
        public string[] RandomWeaponNames { get; set; } = Array.Empty<string>();
        /// <summary>Random shield prefab candidate pool names.</summary>
        public string[] RandomShieldNames { get; set; } = Array.Empty<string>();
        /// <summary>Optional agent profile parameters to register globally for this NPC prefab.</summary>
        public AgentBehaviorProfile BehaviorProfile { get; set; }
    }

    /// <summary>
    /// Builds humanoid NPC prefabs from a cloned Player model with a Humanoid
    /// component and a MonsterAI component tuned from the Dverger template.
    /// </summary>
    public static class HumanoidPrefabBuilder
    {
        /// <summary>
        /// Pre-cached field reference for CharacterAnimEvent.m_character.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> _animEventChar
            = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        /// <summary>
        /// Synthesizes and registers a new custom synchronized humanoid NPC prefab.
        /// </summary>
        /// <param name="config">Parametric configuration payload.</param>
        /// <returns>The registered GameObject prefab container, or null on failure.</returns>
        public static GameObject CreateHumanoidNpcPrefab(HumanoidPrefabConfig config)
        {
            // Returns null on a missing config or name, and the same null when either template
            // prefab is absent.
            if (config == null || string.IsNullOrEmpty(config.PrefabName))
                return null;

            // 1. Memoize: Return registered custom instance if already compiled
            GameObject existing = PrefabManager.Instance.GetPrefab(config.PrefabName);
            // Repeat calls with the same name return the first build, so later config changes
            // under that name are ignored.
            if (existing != null)
                return existing;

            // 2. Resolve visual source "Player" and MonsterAI template "Dverger"
            GameObject playerTemplate = PrefabManager.Instance.GetPrefab("Player");
            GameObject dvergerTemplate = PrefabManager.Instance.GetPrefab("Dverger");
            if (playerTemplate == null || dvergerTemplate == null)
            {
                VikingAIPlugin.Log.LogError($"[{nameof(HumanoidPrefabBuilder)}] Cannot build '{config.PrefabName}': Player or Dverger template missing.");
                return null;
            }

            // 3. Clone 'Player' model prefab (preserving mesh, animator, bones, VisEquipment, and colliders)
            var npcPrefab = PrefabManager.Instance.CreateClonedPrefab(config.PrefabName, playerTemplate);
            // The tag is reset so code that looks for the "Player" tag does not treat these clones
            // as players.
            npcPrefab.tag = "Untagged"; // Ensure tag is not "Player"

            // Cap capsule collider radius at 0.35m
            Player playerComp = npcPrefab.GetComponent<Player>();
            CapsuleCollider clonedCapsule = npcPrefab.GetComponent<CapsuleCollider>();
            if (clonedCapsule != null)
            {
                clonedCapsule.radius = Mathf.Min(clonedCapsule.radius, 0.35f);
            }

            // Add Humanoid behavior (base stats and visual parameters)
            var humanoid = npcPrefab.AddComponent<Humanoid>();

            // Copy declared instance field values of Character and Humanoid from Player to the new Humanoid
            if (playerComp != null)
            {
                // Player derives from Humanoid, so its Character and Humanoid fields can be copied
                // onto the new component; the copy must run before the config values below or it
                // would overwrite them.
                CopyDeclaredFields(playerComp, humanoid, typeof(Character));
                CopyDeclaredFields(playerComp, humanoid, typeof(Humanoid));
            }

            // Apply instance parameters
            humanoid.m_name = config.DisplayName;
            humanoid.m_faction = config.Faction;
            humanoid.m_group = config.Group;
            humanoid.m_health = config.MaxHealth;
            // The config values are written after the field copy, so they win over whatever the
            // Player template held.
            humanoid.m_boss = false;

            // Resolve configured item names to prefabs
            humanoid.m_defaultItems = ResolvePrefabs(config.DefaultItemNames);
            // Names that do not resolve are dropped silently, so a misspelled item leaves that
            // pool shorter or empty.
            humanoid.m_randomWeapon = ResolvePrefabs(config.RandomWeaponNames);
            humanoid.m_randomShield = ResolvePrefabs(config.RandomShieldNames);
            humanoid.m_randomArmor = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();

            // Wire dependent animation event back-references explicitly using pre-cached FieldRef accessor
            var animEvent = npcPrefab.GetComponentInChildren<CharacterAnimEvent>();
            if (animEvent != null)
            {
                // The animation event was cloned pointing at the Player component, which is
                // destroyed below, so it must be repointed to the Humanoid.
                _animEventChar(animEvent) = humanoid;
            }

            // Add MonsterAI behavioral shell
            var monsterAi = npcPrefab.AddComponent<MonsterAI>();
            MonsterAI dvergerAI = dvergerTemplate.GetComponent<MonsterAI>();
            if (dvergerAI != null)
            {
                // The Dverger AI is copied first and the mod's values are written after, so the
                // config and tuning below always override the template.
                CopyDeclaredFields(dvergerAI, monsterAi, typeof(BaseAI));
                CopyDeclaredFields(dvergerAI, monsterAi, typeof(MonsterAI));
            }

            // Apply specific MonsterAI values
            monsterAi.m_attackPlayerObjects = config.AttackPlayerObjects;
            monsterAi.m_aggravatable = config.IsAggravatable;
            monsterAi.m_enableHuntPlayer = false;
            monsterAi.m_sleeping = false;
            monsterAi.m_fallAsleepDistance = 0f;
            monsterAi.m_wakeupRange = 0f;
            // A new empty list keeps the NPC from sharing the Dverger's consume list by reference.
            monsterAi.m_consumeItems = new List<ItemDrop>();

            // VikingAI Custom AI Movement & Tactical Tuning
            monsterAi.m_randomMoveRange = 6.0f;
            monsterAi.m_randomMoveInterval = 8.0f;

            // Senses and perception (hearing, sight)
            monsterAi.m_viewRange = 28.0f;
            monsterAi.m_hearRange = 18.0f;
            monsterAi.m_alertRange = 14f;

            // Hostility response
            monsterAi.m_fleeIfLowHealth = 0f;

            // Environment boundaries
            monsterAi.m_avoidWater = true;
            monsterAi.m_avoidFire = false;
            monsterAi.m_smoothMovement = true;

            // Silence spawn, death and alert messages
            monsterAi.m_spawnMessage = "";
            monsterAi.m_deathMessage = "";
            monsterAi.m_alertedMessage = "";

            // Add NpcTalk component for ambient speech, based on the Dverger template
            var npcTalk = npcPrefab.GetComponent<NpcTalk>() ?? npcPrefab.AddComponent<NpcTalk>();
            NpcTalk dvergerTalk = dvergerTemplate.GetComponent<NpcTalk>();
            if (dvergerTalk != null)
            {
                // Name and ranges are set after the copy so the template's speech settings never
                // replace them.
                CopyDeclaredFields(dvergerTalk, npcTalk, typeof(NpcTalk));
            }
            npcTalk.m_name = config.DisplayName;
            npcTalk.m_maxRange = 12f;
            npcTalk.m_greetRange = 6f;
            npcTalk.m_byeRange = 10f;
            npcTalk.m_minTalkInterval = 8f;
            npcTalk.m_randomTalkInterval = 25f;

            // Remove player-only components
            DestroyIfPresent<PlayerController>(npcPrefab);
            DestroyIfPresent<Talker>(npcPrefab);
            DestroyIfPresent<Skills>(npcPrefab);

            // Remove the cloned Player component
            if (playerComp != null)
            {
                // The Player component is destroyed only after its fields were copied and the
                // animation event was repointed; reordering would lose both.
                UnityEngine.Object.DestroyImmediate(playerComp);
            }

            // Set VisEquipment m_isPlayer = true to draw hair/beard/equipped items
            var visEq = npcPrefab.GetComponent<VisEquipment>();
            if (visEq != null)
            {
                // m_isPlayer is set so VisEquipment draws hair, beard and equipped items; the
                // player back-reference is cleared because that component is gone.
                visEq.m_isPlayer = true;
                visEq.m_playerComponent = null;
            }

            // Ensure ZNetView is persistent
            var nView = npcPrefab.GetComponent<ZNetView>();
            if (nView != null)
            {
                // Persistent ZDOs are kept with the world save, so spawned NPCs outlive a zone
                // unload.
                nView.m_persistent = true;
            }

            // Register with Jotunn
            PrefabManager.Instance.AddPrefab(new CustomPrefab(npcPrefab, false));

            // Register behavioral profile settings if supplied
            if (config.BehaviorProfile != null)
            {
                AgentProfileRegistry.RegisterPrefabProfile(config.PrefabName, config.BehaviorProfile);
            }

            return npcPrefab;
        }

        /// <summary>
        /// Writes a seeded random appearance (model, colors, hair and beard) onto the ZDO.
        /// </summary>
        public static void ApplyDeterministicAppearanceToZdo(ZDO zdo, int seed)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner())
                return;

            // A zero seed falls back to the clock, so only non-zero seeds give the same look on
            // every machine.
            System.Random rand = new System.Random(seed == 0 ? Environment.TickCount : seed);

            // Model male (0) or female (1)
            int modelIndex = rand.Next(0, 2);

            // Hair: Hair1 to Hair23
            int hairNum = rand.Next(1, 24);

            // Beard: 0 (no beard) or Beard1 to Beard16
            int beardNum = (modelIndex == 0) ? rand.Next(0, 17) : 0;

            // Skin tone palette
            Vector3[] skinTones = new[]
            {
                new Vector3(1.0f, 0.92f, 0.84f),
                new Vector3(0.95f, 0.85f, 0.74f),
                new Vector3(0.88f, 0.76f, 0.65f),
                new Vector3(0.76f, 0.64f, 0.54f)
            };
            Vector3 skinColor = skinTones[rand.Next(0, skinTones.Length)];

            // Hair color palette
            Vector3[] hairTones = new[]
            {
                new Vector3(0.9f, 0.78f, 0.45f),
                new Vector3(0.75f, 0.36f, 0.18f),
                new Vector3(0.38f, 0.26f, 0.16f),
                new Vector3(0.16f, 0.14f, 0.12f),
                new Vector3(0.78f, 0.78f, 0.8f)
            };
            Vector3 hairColor = hairTones[rand.Next(0, hairTones.Length)];

            // Write to ZDO
            zdo.Set(ZDOVars.s_modelIndex, modelIndex);
            zdo.Set(ZDOVars.s_skinColor, skinColor);
            zdo.Set(ZDOVars.s_hairColor, hairColor);

            // Item names are stored as stable hashes, which match across clients, unlike
            // string.GetHashCode.
            zdo.Set(ZDOVars.s_hairItem, $"Hair{hairNum}".GetStableHashCode());
            if (beardNum > 0)
            {
                zdo.Set(ZDOVars.s_beardItem, $"Beard{beardNum}".GetStableHashCode());
            }
            else
            {
                // An explicit 0 is written so a beard left from an earlier roll is cleared.
                zdo.Set(ZDOVars.s_beardItem, 0);
            }
        }

        /// <summary>
        /// Ensures the appearance is stored on the ZDO and applied to the NPC and its VisEquipment.
        /// </summary>
        public static void EnsureAppearanceInitialized(Humanoid npc)
        {
            if (npc == null || npc.IsPlayer())
                return;

            ZNetView nview = AgentProfileRegistry.GetNView(npc);
            if (nview == null || !nview.IsValid())
                return;

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
                return;

            // Initialize appearance if not initialized
            if (zdo.GetInt(ZDOVars.s_hairItem, 0) == 0 && nview.IsOwner())
            {
                // The seed mixes both ZDOID parts; e.g. ID 5 and UserID 3 give 5 ^ 3 = 6, so every
                // client derives the same look for the same object.
                int seed = (int)(zdo.m_uid.ID ^ zdo.m_uid.UserID);
                ApplyDeterministicAppearanceToZdo(zdo, seed);
            }

            // Resolve hair/beard names from the stored hashes
            string hair = FindItemNameByHash(zdo.GetInt(ZDOVars.s_hairItem, 0), "Hair", 31);
            string beard = FindItemNameByHash(zdo.GetInt(ZDOVars.s_beardItem, 0), "Beard", 21);

            npc.SetHair(hair);
            npc.SetBeard(beard);

            // Apply appearance to VisEquipment
            var visEq = npc.GetComponent<VisEquipment>();
            if (visEq != null)
            {
                visEq.SetModel(zdo.GetInt(ZDOVars.s_modelIndex, 0));
                visEq.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                visEq.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                visEq.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem, 0));
                visEq.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem, 0));
            }
        }

        /// <summary>
        /// Hash 0 means none; this is a linear search that tries each Prefix1..PrefixN in turn.
        /// </summary>
        private static string FindItemNameByHash(int hash, string prefix, int maxIndex)
        {
            if (hash == 0) return "";
            for (int i = 1; i <= maxIndex; i++)
            {
                string name = $"{prefix}{i}";
                if (name.GetStableHashCode() == hash)
                    return name;
            }
            return "";
        }

        /// <summary>
        /// Resolves array names against prefab registry.
        /// </summary>
        private static GameObject[] ResolvePrefabs(string[] names)
        {
            if (names == null || names.Length == 0)
                return Array.Empty<GameObject>();

            var list = new List<GameObject>(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                GameObject go = PrefabManager.Instance.GetPrefab(names[i]);
                if (go != null)
                    list.Add(go);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Destroys the component of the given type if the GameObject has one.
        /// </summary>
        private static void DestroyIfPresent<T>(GameObject go) where T : Component
        {
            var comp = go.GetComponent<T>();
            if (comp != null)
            {
                UnityEngine.Object.DestroyImmediate(comp);
            }
        }

        /// <summary>
        /// Performs reflection copies of declared fields of values from source to target.
        /// </summary>
        private static void CopyDeclaredFields(object source, object target, Type declaringType)
        {
            const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var fields = declaringType.GetFields(flags);
            foreach (var f in fields)
            {
                // Fields marked NonSerialized hold runtime state and are skipped, so only the
                // template's settings are copied.
                if (f.IsStatic || f.IsNotSerialized)
                    continue;
                try
                {
                    // Values are copied shallowly, so reference-type fields such as arrays end up
                    // shared with the template.
                    f.SetValue(target, f.GetValue(source));
                }
                catch { /* ignore type/null mismatches to preserve execution safety */ }
            }
        }
    }
}

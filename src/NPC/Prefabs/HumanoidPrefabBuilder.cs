/*
 * Builds custom NPC prefabs by cloning the Player prefab and replacing its Player component with a
 * plain Humanoid that takes over Player's Character and Humanoid field values. It also adds a
 * MonsterAI whose settings are copied from the Dverger prefab and then overridden. The finished
 * prefab is registered with Jötunn's PrefabManager, and a behaviour profile, when given, is
 * registered with AgentProfileRegistry under the prefab name. At runtime,
 * EnsureAppearanceInitialized gives each instance its look: the ZDO owner rolls model, colours,
 * hair and beard from a seed derived from the ZDO id and stores them on the ZDO. Every peer then
 * applies those stored values to the Humanoid and its VisEquipment.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingAI.NPC.Affordances;
using VikingAI.NPC.Dialogue;
using VikingAI.Profiles;
using VikingAI.Core;

namespace VikingAI.NPC.Prefabs
{
    /// <summary>
    /// Inputs for CreateHumanoidNpcPrefab. Item, weapon and shield entries are prefab names
    /// resolved at build time, and names that don't resolve are dropped.
    /// </summary>
    public sealed class HumanoidPrefabConfig
    {
        public string PrefabName { get; set; } = "VAI_HumanoidNpc";
        public string DisplayName { get; set; } = "Wayfarer";
        public Character.Faction Faction { get; set; } = Character.Faction.Players;
        public string Group { get; set; } = "VAI_Exiles";
        public float MaxHealth { get; set; } = 120f;
        public bool IsAggravatable { get; set; } = true;
        public bool AttackPlayerObjects { get; set; } = false;
        public bool LockLevel1 { get; set; } = true;
        public string[] DefaultItemNames { get; set; } = new string[] { "ArmorRagsChest", "ArmorRagsLegs" };
        public string[] RandomWeaponNames { get; set; } = Array.Empty<string>();
        public string[] RandomShieldNames { get; set; } = Array.Empty<string>();
        public AgentBehaviorProfile BehaviorProfile { get; set; } = null;
    }

    public static class HumanoidPrefabBuilder
    {
        /// <summary>
        /// Points the animation event relay at the new Humanoid, because its original Character is
        /// the Player component that is destroyed during the build.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> _animEventChar =
            AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

        /// <summary>
        /// Writes the private level field so that LockLevel1 can pin the prefab at level 1.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, int> _charLevel =
            AccessTools.FieldRefAccess<Character, int>("m_level");

        /// <summary>
        /// Skin colour choices. One is picked uniformly per NPC and stored on the ZDO as an RGB
        /// vector.
        /// </summary>
        private static readonly Vector3[] _skinTones = new Vector3[]
        {
            new Vector3(1f, 0.92f, 0.84f),
            new Vector3(0.95f, 0.85f, 0.74f),
            new Vector3(0.88f, 0.76f, 0.65f),
            new Vector3(0.76f, 0.64f, 0.54f),
        };

        /// <summary>
        /// Hair colour choices, drawn right after skin from the same random sequence.
        /// </summary>
        private static readonly Vector3[] _hairTones = new Vector3[]
        {
            new Vector3(0.90f, 0.78f, 0.45f), // Blonde
            new Vector3(0.75f, 0.36f, 0.18f), // Auburn
            new Vector3(0.38f, 0.26f, 0.16f), // Brown
            new Vector3(0.16f, 0.14f, 0.12f), // Black
            new Vector3(0.78f, 0.78f, 0.80f), // White
        };

        public static GameObject CreateHumanoidNpcPrefab(HumanoidPrefabConfig config)
        {
            // A second call with the same name returns the prefab already registered, so config
            // values in later calls are ignored.
            if (config == null || string.IsNullOrEmpty(config.PrefabName))
                return null;

            var existing = PrefabManager.Instance.GetPrefab(config.PrefabName);
            if (existing != null) return existing;

            var humanoidTemplate = PrefabManager.Instance.GetPrefab("Player");
            var npcTemplate = PrefabManager.Instance.GetPrefab("Dverger");

            if (humanoidTemplate == null || npcTemplate == null)
            {
                VikingAIPlugin.Log.LogError("[HumanoidPrefabBuilder] Cannot build '" + config.PrefabName + "': Player or Dverger template missing.");
                return null;
            }

            // The clone carries every component of the Player template; the ones that don't belong
            // on an NPC are removed further down.
            var go = PrefabManager.Instance.CreateClonedPrefab(config.PrefabName, humanoidTemplate);
            // Clears the tag carried over from the Player template.
            go.tag = "Untagged";

            var playerSource = go.GetComponent<Player>();

            var capsule = go.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                // Caps the collider radius at 0.35; a radius that is already smaller is kept.
                capsule.radius = Mathf.Min(capsule.radius, 0.35f);
            }

            // --- HUMANOID ---
            var humanoid = go.AddComponent<Humanoid>();
            if (playerSource != null)
            {
                // GetFields with DeclaredOnly returns a single class level, so Character and
                // Humanoid are copied separately. Fields declared on Player itself stay behind
                // with that component.
                CopyDeclaredFields(playerSource, humanoid, typeof(Character));
                CopyDeclaredFields(playerSource, humanoid, typeof(Humanoid));
            }

            humanoid.m_name = config.DisplayName;
            humanoid.m_faction = config.Faction;
            humanoid.m_group = config.Group;
            humanoid.m_health = config.MaxHealth;
            humanoid.m_boss = false;

            if (config.LockLevel1)
            {
                _charLevel(humanoid) = 1;
            }

            // Unresolved names are dropped, so a bad entry gives a shorter array rather than a
            // null slot.
            humanoid.m_defaultItems = ResolvePrefabs(config.DefaultItemNames);
            humanoid.m_randomWeapon = ResolvePrefabs(config.RandomWeaponNames);
            humanoid.m_randomShield = ResolvePrefabs(config.RandomShieldNames);
            // Random armour, sets and items are emptied, so no gear lists copied from Player add
            // extra equipment.
            humanoid.m_randomArmor = Array.Empty<GameObject>();
            humanoid.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            humanoid.m_randomItems = Array.Empty<Humanoid.RandomItem>();

            var animEvent = go.GetComponentInChildren<CharacterAnimEvent>();
            if (animEvent != null)
            {
                _animEventChar(animEvent) = humanoid;
            }

            // --- MONSTER AI ---
            var monsterAi = go.AddComponent<MonsterAI>();
            // Field values come from the Dverger template's MonsterAI, and the assignments below
            // then override the settings that matter for these NPCs.
            var npcSource = npcTemplate.GetComponent<MonsterAI>();
            if (npcSource != null)
            {
                CopyDeclaredFields(npcSource, monsterAi, typeof(BaseAI));
                CopyDeclaredFields(npcSource, monsterAi, typeof(MonsterAI));
            }

            monsterAi.m_attackPlayerObjects = config.AttackPlayerObjects;
            monsterAi.m_aggravatable = config.IsAggravatable;
            monsterAi.m_enableHuntPlayer = false;
            monsterAi.m_sleeping = false;
            monsterAi.m_fallAsleepDistance = 0f;
            monsterAi.m_wakeupRange = 0f;
            monsterAi.m_consumeItems = new System.Collections.Generic.List<ItemDrop>();
            monsterAi.m_randomMoveRange = 6f;
            monsterAi.m_randomMoveInterval = 8f;
            monsterAi.m_viewRange = 28f;
            monsterAi.m_hearRange = 18f;
            monsterAi.m_alertRange = 14f;
            monsterAi.m_fleeIfLowHealth = 0f;
            monsterAi.m_avoidWater = true;
            monsterAi.m_avoidFire = false;
            monsterAi.m_smoothMovement = true;

            // Empty strings replace the spawn, death and alert messages copied from the Dverger
            // template.
            monsterAi.m_spawnMessage = "";
            monsterAi.m_deathMessage = "";
            monsterAi.m_alertedMessage = "";

            // Cleanup legacy NpcTalk
            DestroyIfPresent<NpcTalk>(go);

            // Interaction & social hooks
            go.AddComponent<NpcInteractive>();
            go.AddComponent<NpcAttachmentController>();

            // Cleanup player components
            DestroyIfPresent<PlayerController>(go);
            // DestroyImmediate removes components at once, so later GetComponent calls in this
            // method no longer find them.
            DestroyIfPresent<Talker>(go);
            DestroyIfPresent<Skills>(go);

            if (playerSource != null)
            {
                // Player is removed only after its fields have been copied into the Humanoid.
                UnityEngine.Object.DestroyImmediate(playerSource);
            }

            var visEquip = go.GetComponent<VisEquipment>();
            if (visEquip != null)
            {
                // Keeps the player flag on the equipment visuals and clears their reference to the
                // Player component destroyed above.
                visEquip.m_isPlayer = true;
                visEquip.m_playerComponent = null;
            }

            var netView = go.GetComponent<ZNetView>();
            if (netView != null)
            {
                // Marking the view persistent keeps the ZDO, and with it the stored appearance,
                // saved with the world.
                netView.m_persistent = true;
            }

            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));

            if (config.BehaviorProfile != null)
            {
                // LockLevel1 is written into the caller's own profile object before registration,
                // so that object is changed in place.
                if (config.LockLevel1)
                    config.BehaviorProfile.LockLevel1 = true;
                    
                AgentProfileRegistry.RegisterPrefabProfile(config.PrefabName, config.BehaviorProfile);
            }

            return go;
        }

        public static void ApplyDeterministicAppearanceToZdo(ZDO zdo, int seed)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;

            // A seed of 0 falls back to the tick count, so that case gives a look that cannot be
            // reproduced.
            var rand = new System.Random(seed == 0 ? Environment.TickCount : seed);

            // The draw order is fixed: model, hair, beard (model 0 only), skin, then hair colour.
            // A model-1 roll skips the beard draw, so its skin comes from the third value instead
            // of the fourth. Upper bounds are exclusive, so hair is 1–23 and beard is 0–16.
            int modelIndex = rand.Next(0, 2); // Male or Female
            int hairIndex = rand.Next(1, 24); // Beard hair / general hair count
            int beardIndex = modelIndex == 0 ? rand.Next(0, 17) : 0; // Beards only for male

            Vector3 skinTone = _skinTones[rand.Next(0, _skinTones.Length)];
            Vector3 hairTone = _hairTones[rand.Next(0, _hairTones.Length)];

            zdo.Set(ZDOVars.s_modelIndex, modelIndex);
            zdo.Set(ZDOVars.s_skinColor, skinTone);
            zdo.Set(ZDOVars.s_hairColor, hairTone);
            zdo.Set(ZDOVars.s_hairItem, $"Hair{hairIndex}".GetStableHashCode());
            // Beard 0 means none and stores 0 instead of a hash.
            zdo.Set(ZDOVars.s_beardItem, beardIndex > 0 ? $"Beard{beardIndex}".GetStableHashCode() : 0);
        }

        public static void EnsureAppearanceInitialized(Humanoid npc)
        {
            if (npc == null || npc.IsPlayer()) return;

            DestroyIfPresent<NpcTalk>(npc.gameObject);

            var nview = AgentProfileRegistry.GetNView(npc);
            if (nview == null || !nview.IsValid()) return;

            var zdo = nview.GetZDO();
            if (zdo == null) return;

            // If ZDO has never been initialized with appearance, and we are the owner, create deterministic appearance
            if (zdo.GetInt(ZDOVars.s_hairItem, 0) == 0 && nview.IsOwner())
            {
                // A zero hair hash marks an appearance that has not been set. The seed is the
                // uid's ID XOR UserID truncated to int, so it is the same on every peer; only the
                // owner writes it, and other peers show the stored look once it syncs.
                int seed = (int)(zdo.m_uid.ID ^ zdo.m_uid.UserID);
                ApplyDeterministicAppearanceToZdo(zdo, seed);
            }

            // Synchronize hair & beard string names from ZDO hashes
            string hairName = FindItemNameByHash(zdo.GetInt(ZDOVars.s_hairItem, 0), "Hair", 31);
            string beardName = FindItemNameByHash(zdo.GetInt(ZDOVars.s_beardItem, 0), "Beard", 21);

            npc.SetHair(hairName);
            npc.SetBeard(beardName);

            // Update VisEquipment visuals
            var visEquip = npc.GetComponent<VisEquipment>();
            if (visEquip != null)
            {
                // Model 0 and white (Vector3.one) colours are used as defaults when no values have
                // been written to the ZDO yet.
                visEquip.SetModel(zdo.GetInt(ZDOVars.s_modelIndex, 0));
                visEquip.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                visEquip.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                visEquip.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem, 0));
                visEquip.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem, 0));
            }
        }

        private static string FindItemNameByHash(int hash, string prefix, int maxIndex)
        {
            // Zero is checked first because it is the stored value for none. The scan then walks
            // prefix1 through prefix plus maxIndex, inclusive.
            if (hash == 0) return "";
            for (int i = 1; i <= maxIndex; i++)
            {
                string name = $"{prefix}{i}";
                if (name.GetStableHashCode() == hash) return name;
            }
            return "";
        }

        private static GameObject[] ResolvePrefabs(string[] names)
        {
            if (names == null || names.Length == 0) return Array.Empty<GameObject>();
            // Keeps the input order of the names that resolve.
            var list = new System.Collections.Generic.List<GameObject>(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                var prefab = PrefabManager.Instance.GetPrefab(names[i]);
                if (prefab != null) list.Add(prefab);
            }
            return list.ToArray();
        }

        private static void DestroyIfPresent<T>(GameObject go) where T : Component
        {
            var comp = go.GetComponent<T>();
            if (comp != null)
            {
                // Removes the component immediately, so it is gone before the caller continues
                // building.
                UnityEngine.Object.DestroyImmediate(comp);
            }
        }

        private static void CopyDeclaredFields(object source, object target, Type declaringType)
        {
            // DeclaredOnly limits the copy to fields defined on declaringType itself; inherited
            // fields need a separate call with the base type.
            var fields = declaringType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (var field in fields)
            {
                // Non-serialized fields are skipped and keep the target's own values.
                if (field.IsStatic || field.IsNotSerialized)
                    continue;

                try
                {
                    // Reference-typed values are assigned as the same reference, not cloned. A
                    // field that fails to copy is skipped silently, and the remaining fields still
                    // copy.
                    field.SetValue(target, field.GetValue(source));
                }
                catch
                {
                }
            }
        }
    }
}

/*
 * Tests for custom NPC humanoids made by HumanoidPrefabBuilder: the prefab's parts and settings,
 * the look rolled onto the ZDO, equipment saved to and loaded from the ZDO, and the level lock.
 * NpcWorld supplies the world side. It registers item prefabs with ZNetScene and builds NPC
 * prefabs, then creates a ZDO and steps frames so that the game itself spawns the instance, as it
 * would any networked object. The tests then read the instance, its ZDO and its VisEquipment, and
 * capture console output with Log to check what the plug-in reports when something fails.
 */
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using VikingAI.NPC.Affordances;
using VikingAI.NPC.Dialogue;
using VikingAI.NPC.Equipment;
using VikingAI.NPC.Prefabs;
using VikingAI.Profiles;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace VikingAI.Tests
{
    // The host's part for the NPC tests: item prefabs the game knows, and NPCs another mod builds and the game spawns.
    internal static class NpcWorld
    {
        /// <summary>
        /// The object is deactivated before ItemDrop is added, so Unity runs no Awake on it while
        /// it serves as a template. The name is stored as a token: "SwordIron" gives
        /// "$item_swordiron", the name the spawn test checks on the NPC's weapon.
        /// </summary>
        public static GameObject Item(string name, ItemType type, int maxStack = 1)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = maxStack;
            ZNetScene.instance.AddPrefab(go);
            return go;
        }

        public static ItemDrop.ItemData Give(Humanoid h, GameObject itemPrefab, int stack = 1)
        {
            // Cloning the prefab's item data gives each call a separate item with its own stack,
            // linked back to its prefab through m_dropPrefab.
            var item = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = itemPrefab;
            item.m_stack = stack;
            h.GetInventory().AddItem(item);
            return item;
        }

        /// <summary>
        /// Wraps the builder with the display name "$npc_" + name; the spawn test shows that
        /// building an existing name again returns the same prefab, even with a null profile.
        /// </summary>
        public static GameObject Build(string prefabName, AgentBehaviorProfile profile, params string[] items) =>
            HumanoidPrefabBuilder.CreateHumanoidNpcPrefab(new HumanoidPrefabConfig
            {
                PrefabName = prefabName, DisplayName = "$npc_" + prefabName, DefaultItemNames = items, BehaviorProfile = profile,
            });

        // The game spawns an object from a ZDO of its prefab near the player; Start runs on the frame after.
        public static T Spawn<T>(string prefabName, Vector3 pos, System.Action<ZDO> init = null) where T : Component
        {
            // The ZDO carries the stable hash of the prefab name, which ZNetScene uses to find the
            // prefab to instantiate. init runs before any frame, so the values it writes are
            // already there when the instance first reads its ZDO.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefabName.GetStableHashCode());
            init?.Invoke(zdo);
            // Two frames cover the spawn and the Start that follows, so the returned component is
            // fully set up.
            TestHost.Frames(2);
            return ZNetScene.instance.FindInstance(zdo).GetComponent<T>();
        }

        public static Humanoid Villager(Vector3 pos, NpcRoleFlags roles = NpcRoleFlags.AllSettlement, string name = "VAI_Villager")
        {
            // The prefab carries a generic villager profile; the instance then gets its own
            // profile with the given name and roles, so roles can differ per villager without a
            // new prefab.
            Build(name, AgentBehaviorProfile.CreateVillagerDefault());
            var npc = Spawn<Humanoid>(name, pos);
            AgentProfileRegistry.SetInstanceProfile(npc, AgentBehaviorProfile.CreateVillagerDefault(name, roles));
            return npc;
        }

        public static ZDO Zdo(Character c) => AgentProfileRegistry.GetNView(c).GetZDO();

        /// <summary>
        /// Reads an instance field by name, public or not, on the object's runtime type.
        /// </summary>
        public static T Field<T>(object o, string name) => (T)AccessTools.Field(o.GetType(), name).GetValue(o);

        // What the plug-in logs while the action runs.
        public static string Log(System.Action action)
        {
            var output = new StringWriter();
            // Console.Out is swapped for a StringWriter and restored in finally, so an assertion
            // that fails inside the action still puts the real output back.
            TextWriter stdout = System.Console.Out;
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(stdout); }
            return output.ToString();
        }
    }

    // Jobs 22 to 25: the prefab builder, the look, the equipment and the level lock of custom NPCs.
    public class NpcPrefabTests
    {
        [Fact]
        public void PrefabBuilder_ClonesPlayerAndDverger_RegistersProfile_GameSpawnsIt()
        {
            using var host = new TestHost();
            // Registered before the build, so "SwordIron" resolves to this prefab while
            // "NoSuchItem" resolves to nothing and is left out of m_defaultItems.
            GameObject sword = NpcWorld.Item("SwordIron", ItemType.OneHandedWeapon);
            // The game's own settings, which the builder carries over.
            ZNetScene.instance.GetPrefab("Player").GetComponent<Player>().m_runSpeed = 9.5f;
            // The run speed is changed on the Player template and the view angle on the Dverger
            // template, so the asserts below can see that the builder copies both.
            ZNetScene.instance.GetPrefab("Dverger").GetComponent<MonsterAI>().m_viewAngle = 120f;
            var profile = AgentBehaviorProfile.CreateVillagerDefault(roles: NpcRoleFlags.Guard);

            GameObject prefab = HumanoidPrefabBuilder.CreateHumanoidNpcPrefab(new HumanoidPrefabConfig
            {
                PrefabName = "VAI_Smith", DisplayName = "$npc_smith", Faction = Character.Faction.Dverger, Group = "smiths",
                MaxHealth = 200f, DefaultItemNames = new[] { "NoSuchItem", "SwordIron" }, BehaviorProfile = profile,
            });

            var h = prefab.GetComponent<Humanoid>();
            // Name, faction, group and health come from the config; the run speed of 9.5 is the
            // Player template's value set above.
            Assert.Equal(("$npc_smith", Character.Faction.Dverger, "smiths", 200f, 9.5f), (h.m_name, h.m_faction, h.m_group, h.m_health, h.m_runSpeed));
            Assert.True(h.m_eye.IsChildOf(prefab.transform));
            Assert.Equal(new[] { sword }, h.m_defaultItems);
            var ai = prefab.GetComponent<MonsterAI>();
            // 120 is the Dverger template's view angle set above.
            Assert.Equal((120f, 28f, 0f, false, ""), (ai.m_viewAngle, ai.m_viewRange, ai.m_wakeupRange, ai.m_avoidFire, ai.m_spawnMessage));
            Assert.NotNull(prefab.GetComponent<NpcInteractive>());
            Assert.NotNull(prefab.GetComponent<NpcAttachmentController>());
            // new Component[4] holds four nulls, so this asserts that Player, PlayerController,
            // Talker and Skills are all absent from the clone.
            Assert.Equal(new Component[4], new Component[] { prefab.GetComponent<Player>(), prefab.GetComponent<PlayerController>(), prefab.GetComponent<Talker>(), prefab.GetComponent<Skills>() });
            Assert.Null(prefab.GetComponent<VisEquipment>().m_playerComponent);
            Assert.True(prefab.GetComponent<ZNetView>().m_persistent);
            // The animation event's private m_character must point at this prefab's own Humanoid.
            Assert.Same(h, NpcWorld.Field<Character>(prefab.GetComponentInChildren<CharacterAnimEvent>(), "m_character"));
            Assert.Same(prefab, PrefabManager.Instance.GetPrefab("VAI_Smith"));
            // A second build under the same name returns the registered prefab instead of making
            // another.
            Assert.Same(prefab, NpcWorld.Build("VAI_Smith", null));
            // The builder sets LockLevel1 on the profile it was given.
            Assert.True(profile.LockLevel1);

            var npc = NpcWorld.Spawn<Humanoid>("VAI_Smith", new Vector3(5f, TestHost.Ground, 0f));
            Assert.Same(npc, NpcWorld.Field<Character>(npc.GetComponentInChildren<CharacterAnimEvent>(), "m_character"));
            AgentBehaviorProfile spawned = AgentProfileRegistry.GetProfile(npc);
            // The spawned instance gets its own profile object, not the one passed to the builder,
            // and that object keeps the custom-NPC flag, the Guard role and the level lock.
            Assert.NotSame(profile, spawned);
            Assert.Equal((true, NpcRoleFlags.Guard, true), (spawned.IsCustomNpc, spawned.Roles, spawned.LockLevel1));
            Assert.Equal("$item_swordiron", npc.GetCurrentWeapon().m_shared.m_name);
        }

        [Fact]
        public void PrefabBuilder_WithoutTheGamesTemplates_LogsAndReturnsNull()
        {
            using var host = new TestHost();
            // Without ZNetScene the Player and Dverger templates cannot be found, so the builder
            // must log an error and return null instead of throwing.
            Object.Destroy(ZNetScene.instance);
            string log = NpcWorld.Log(() => Assert.Null(NpcWorld.Build("VAI_Lost", AgentBehaviorProfile.CreateVillagerDefault())));
            Assert.Contains("[Error  :VikingAI] [HumanoidPrefabBuilder] Cannot build 'VAI_Lost'", log);
        }

        /// <summary>
        /// Packs model index, hair and beard hashes, and skin and hair colours into one tuple, so
        /// two looks compare in a single assertion; a missing colour reads as zero.
        /// </summary>
        private static (int, int, int, Vector3, Vector3) Look(ZDO z) => (z.GetInt(ZDOVars.s_modelIndex), z.GetInt(ZDOVars.s_hairItem),
            z.GetInt(ZDOVars.s_beardItem), z.GetVec3(ZDOVars.s_skinColor, Vector3.zero), z.GetVec3(ZDOVars.s_hairColor, Vector3.zero));

        [Fact]
        public void Appearance_RolledOnceFromTheZdoId_AndApplied()
        {
            using var host = new TestHost();
            NpcWorld.Build("VAI_Walker", AgentBehaviorProfile.CreateVillagerDefault());
            var npc = NpcWorld.Spawn<Humanoid>("VAI_Walker", new Vector3(4f, TestHost.Ground, 0f));
            ZDO zdo = NpcWorld.Zdo(npc);
            ZDO same = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            // The seed is the ZDO id's ID XORed with its UserID and cut to int; rolling a fresh
            // ZDO with that seed must give the same look, so the look depends only on the id.
            HumanoidPrefabBuilder.ApplyDeterministicAppearanceToZdo(same, (int)((long)zdo.m_uid.ID ^ zdo.m_uid.UserID));
            Assert.Equal(Look(same), Look(zdo));
            var vis = npc.GetComponent<VisEquipment>();
            Assert.Equal((zdo.GetInt(ZDOVars.s_modelIndex), zdo.GetInt(ZDOVars.s_hairItem), zdo.GetInt(ZDOVars.s_beardItem)),
                (vis.m_modelIndex, vis.m_hairItem, vis.m_beardItem));
            Assert.Equal(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.zero), vis.m_skinColor);
            // The Humanoid's private hair name hashes to the same value the ZDO stores.
            Assert.Equal(zdo.GetInt(ZDOVars.s_hairItem), NpcWorld.Field<string>(npc, "m_hairItem").GetStableHashCode());

            // The beard is rolled for model 0 only.
            bool[] seen = new bool[2];
            // Forty seeds are enough here to reach both model indices, and each model-1 roll must
            // leave the beard at 0.
            for (int seed = 1; seed <= 40; seed++)
            {
                ZDO z = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
                HumanoidPrefabBuilder.ApplyDeterministicAppearanceToZdo(z, seed);
                int model = z.GetInt(ZDOVars.s_modelIndex);
                // seen has two slots, so a model index other than 0 or 1 throws and fails the
                // test.
                seen[model] = true;
                if (model == 1) Assert.Equal(0, z.GetInt(ZDOVars.s_beardItem));
            }
            Assert.Equal(new[] { true, true }, seen);

            // A look already on the ZDO is kept.
            var kept = NpcWorld.Spawn<Humanoid>("VAI_Walker", new Vector3(-4f, TestHost.Ground, 0f), z =>
            {
                // init writes these before the instance exists, so the appearance roll finds a
                // look already present and keeps it, hair colour included.
                z.Set(ZDOVars.s_modelIndex, 1);
                z.Set(ZDOVars.s_hairItem, "Hair5".GetStableHashCode());
                z.Set(ZDOVars.s_hairColor, new Vector3(0.1f, 0.2f, 0.3f));
            });
            Assert.Equal("Hair5".GetStableHashCode(), NpcWorld.Zdo(kept).GetInt(ZDOVars.s_hairItem));
            vis = kept.GetComponent<VisEquipment>();
            Assert.Equal((1, "Hair5".GetStableHashCode(), new Vector3(0.1f, 0.2f, 0.3f)), (vis.m_modelIndex, vis.m_hairItem, vis.m_hairColor));
        }

        [Fact]
        public void Equipment_SavedOnTheZdo_LoadedAndEquippedByTheNextInstance()
        {
            using var host = new TestHost();
            GameObject sword = NpcWorld.Item("SwordIron", ItemType.OneHandedWeapon);
            GameObject shield = NpcWorld.Item("ShieldWood", ItemType.Shield);
            GameObject chest = NpcWorld.Item("ArmorLeatherChest", ItemType.Chest);
            NpcWorld.Build("VAI_Guard", AgentBehaviorProfile.CreateVillagerDefault());
            var npc = NpcWorld.Spawn<Humanoid>("VAI_Guard", new Vector3(6f, TestHost.Ground, 0f));
            ZDO zdo = NpcWorld.Zdo(npc);
            NpcWorld.Give(npc, sword);
            NpcWorld.Give(npc, shield);
            NpcWorld.Give(npc, chest);
            // Writes the three items to the ZDO; a different instance will load them later.
            NpcEquipmentController.SaveNpcInventory(npc);

            // The player walks off (the NPC unloads) and comes back (the game makes a new instance from the ZDO).
            host.Player.transform.position = new Vector3(300f, TestHost.Ground, 0f);
            // 300 m away is beyond the range the game keeps loaded, so two frames destroy the
            // instance, and Unity's bool check on a destroyed object reads false.
            TestHost.Frames(2);
            Assert.False(npc);
            host.Player.transform.position = new Vector3(0f, TestHost.Ground, 0f);
            // Three frames let the game respawn the NPC from its ZDO and let the new instance load
            // and equip the saved items.
            TestHost.Frames(3);
            var again = ZNetScene.instance.FindInstance(zdo).GetComponent<Humanoid>();
            Assert.Equal(3, again.GetInventory().GetAllItems().Count);
            Assert.All(again.GetInventory().GetAllItems(), item => Assert.True(item.m_equipped));
            var vis = again.GetComponent<VisEquipment>();
            Assert.Equal(("SwordIron".GetStableHashCode(), "ShieldWood".GetStableHashCode(), "ArmorLeatherChest".GetStableHashCode()),
                (vis.m_rightItem, vis.m_leftItem, vis.m_chestItem));

            // Hidden hand items go on the back; hair and beard names reach the visuals.
            again.HideHandItems();
            // Hiding moves the sword's hash from the right hand to the right back slot and the
            // shield's to the left back slot, leaving the right hand at 0.
            Assert.Equal((0, "SwordIron".GetStableHashCode(), "ShieldWood".GetStableHashCode()), (vis.m_rightItem, vis.m_rightBackItem, vis.m_leftBackItem));
            again.SetHair("Hair9");
            again.SetBeard("Beard2");
            Assert.Equal(("Hair9".GetStableHashCode(), "Beard2".GetStableHashCode()), (vis.m_hairItem, vis.m_beardItem));

            // Data that is not an inventory package is refused and leaves the inventory as it was.
            zdo.Set(NpcEquipmentController.ZdoKeyInventory, System.Convert.ToBase64String(new byte[] { 7, 0, 0, 0 }));
            string log = NpcWorld.Log(() => Assert.False(NpcEquipmentController.LoadNpcInventory(again)));
            Assert.Contains("[Warning:VikingAI] Failed to deserialize NPC inventory", log);
            Assert.Equal(3, again.GetInventory().GetAllItems().Count);
        }

        [Fact]
        public void LevelLock_HoldsLockedNpcsAtOne_NeverPlayers()
        {
            using var host = new TestHost();
            NpcWorld.Build("VAI_Novice", AgentBehaviorProfile.CreateVillagerDefault());
            var npc = NpcWorld.Spawn<Humanoid>("VAI_Novice", new Vector3(4f, TestHost.Ground, 0f), z => z.Set(ZDOVars.s_level, 3));
            ZDO zdo = NpcWorld.Zdo(npc);
            // The ZDO was created with level 3, yet after spawning it reads 1, so the lock
            // rewrites the stored level.
            Assert.Equal(1, zdo.GetInt(ZDOVars.s_level));

            npc.SetLevel(3);
            // Both routes are held: SetLevel does not raise the ZDO value, and a level written
            // straight into the ZDO still reads back from GetLevel as 1.
            Assert.Equal(1, zdo.GetInt(ZDOVars.s_level));
            zdo.Set(ZDOVars.s_level, 3);
            Assert.Equal(1, npc.GetLevel());

            host.Player.SetLevel(3);
            // The player is not under the lock and keeps level 3.
            Assert.Equal(3, host.Player.GetLevel());
        }
    }
}

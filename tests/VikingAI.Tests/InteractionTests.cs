/*
 * Registers test handlers with NpcInteractionRegistry, then checks that NpcInteractive and the
 * game's Tameable ask them for hover lines and for interact and use-item presses. Handlers are
 * consulted in registration order; the first to return true ends the search, and neither later
 * handlers nor the game's own action run. Non-player and dead targets are refused before any
 * handler is asked. Each handler limits itself to its For set, so handlers left in the registry
 * ignore other tests' characters.
 */
using System.Collections.Generic;
using UnityEngine;
using VikingAI.NPC.Dialogue;
using VikingAI.Profiles;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace VikingAI.Tests
{
    // Job 27: handlers another mod registers for talking to NPCs and tamed creatures.
    public class InteractionTests
    {
        // A handler of another mod; it only acts on the characters it is given (the registry outlives a test's world).
        private sealed class Handler : INpcInteractionHandler
        {
            /// <summary>
            /// Builds the hover suffix "$talk_" + Id, which localizes through the "talk_" + Id
            /// word.
            /// </summary>
            public string Id { get; init; }
            /// <summary>
            /// What both OnInteract and OnUseItem return; true claims the press.
            /// </summary>
            public bool Takes;
            /// <summary>
            /// Filled by collection initializers in the tests; CanInteract accepts only these
            /// characters.
            /// </summary>
            public readonly HashSet<Character> For = new HashSet<Character>();
            /// <summary>
            /// Logs each press as "interact &lt;name&gt;" or "item &lt;item name&gt;", in call
            /// order.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public bool CanInteract(Character npc, AgentBehaviorProfile profile, Player player) => For.Contains(npc);
            public string GetHoverSuffix(Character npc, AgentBehaviorProfile profile, Player player) => "[E] $talk_" + Id;
            public bool OnInteract(Character npc, AgentBehaviorProfile profile, Player player, bool hold, bool alt)
            {
                Calls.Add("interact " + npc.m_name);
                return Takes;
            }
            public bool OnUseItem(Character npc, AgentBehaviorProfile profile, Player player, ItemDrop.ItemData item)
            {
                Calls.Add("item " + item.m_shared.m_name);
                return Takes;
            }
        }

        private static Character TamedWolf(Vector3 pos)
        {
            var wolf = TestHost.SpawnCreature<Character>("Wolf", pos);
            wolf.m_name = "$enemy_wolf";
            // A Tameable component tamed at once, so the game's tame interaction runs.
            wolf.gameObject.AddComponent<Tameable>();
            wolf.SetTamed(true);
            return wolf;
        }

        [Fact]
        public void Handler_AddsHoverLines_AndTakesPresses_OnNpcAndTamedCreature()
        {
            using var host = new TestHost();
            Localization.instance.AddWord("npc_VAI_Elder", "Elder");
            // Localized words, so the hover text reads "Elder" and "[E] Talk".
            Localization.instance.AddWord("talk_chat", "Talk");
            var npc = NpcWorld.Villager(new Vector3(2f, TestHost.Ground, 0f), name: "VAI_Elder");
            Character wolf = TamedWolf(new Vector3(-2f, TestHost.Ground, 0f));
            var chat = new Handler { Id = "chat", Takes = true, For = { npc, wolf } };
            NpcInteractionRegistry.RegisterHandler(chat);
            var talk = npc.GetComponent<NpcInteractive>();

            // NPC hover: the localized name, then the handler's suffix on its own line.
            Assert.Equal("Elder\n[E] Talk", talk.GetHoverText());
            // The tamed creature keeps the game's hover lines, ending with $hud_follow, and the
            // suffix follows them.
            Assert.EndsWith("$hud_follow\n[E] Talk", wolf.GetComponent<Tameable>().GetHoverText());

            GameObject bread = NpcWorld.Item("Bread", ItemType.Consumable);
            var item = bread.GetComponent<ItemDrop>().m_itemData;
            Assert.True(talk.Interact(host.Player, false, false));
            Assert.True(talk.UseItem(host.Player, item));
            Assert.True(wolf.GetComponent<Tameable>().Interact(host.Player, false, false));
            Assert.True(wolf.GetComponent<Tameable>().UseItem(host.Player, item));
            // The two presses on each character, in order, all reached the one handler.
            Assert.Equal(new[] { "interact $npc_VAI_Elder", "item $item_bread", "interact $enemy_wolf", "item $item_bread" }, chat.Calls);
            // The game's own command (follow) did not run.
            Assert.Null(wolf.GetComponent<MonsterAI>().GetFollowTarget());
        }

        [Fact]
        public void FirstHandlerThatHandles_Wins_OthersAndTheGameFallThrough_NonPlayerAndDeadRefused()
        {
            using var host = new TestHost();
            var npc = NpcWorld.Villager(new Vector3(2f, TestHost.Ground, 0f), name: "VAI_Elder");
            var other = NpcWorld.Villager(new Vector3(4f, TestHost.Ground, 0f), name: "VAI_Elder");
            Character wolf = TamedWolf(new Vector3(-2f, TestHost.Ground, 0f));
            // declines answers for the NPC and the wolf but returns false; barter and late both
            // claim presses on the NPC.
            var declines = new Handler { Id = "declines", Takes = false, For = { npc, wolf } };
            var barter = new Handler { Id = "barter", Takes = true, For = { npc } };
            var late = new Handler { Id = "late", Takes = true, For = { npc } };
            NpcInteractionRegistry.RegisterHandler(declines);
            NpcInteractionRegistry.RegisterHandler(barter);
            NpcInteractionRegistry.RegisterHandler(late);
            var talk = npc.GetComponent<NpcInteractive>();

            Assert.True(talk.Interact(host.Player, false, false));
            // declines was asked and passed.
            Assert.Single(declines.Calls);
            Assert.Single(barter.Calls);
            // barter claimed the press, so late was never asked.
            Assert.Empty(late.Calls);

            // Nobody takes the wolf: the game's own interact makes it follow.
            Assert.True(wolf.GetComponent<Tameable>().Interact(host.Player, false, false));
            // No handler took the wolf, so the game's own interact made it follow the player.
            Assert.Same(host.Player.gameObject, wolf.GetComponent<MonsterAI>().GetFollowTarget());

            // Another villager, not a player, is refused.
            Assert.False(talk.Interact(other, false, false));
            npc.SetHealth(0f);
            Assert.False(talk.Interact(host.Player, false, false));
            // Neither refused press reached a handler: barter still has its one call.
            Assert.Single(barter.Calls);
        }
    }
}

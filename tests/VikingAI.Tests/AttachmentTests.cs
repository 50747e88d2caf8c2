/*
 * These tests cover NpcAttachmentController seating an NPC on a chair and laying it in a bed, what
 * it keeps true each frame while attached, what Detach restores, and which events end the
 * attachment. The chair tests check physics, collision, the animator flag and the NPC's weapon;
 * the bed test checks the ZDO in-bed flag and where the NPC leaves. Each test builds its own
 * TestHost and places the pieces through ExampleWorld.
 */
using UnityEngine;
using VikingAI.NPC.Affordances;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace VikingAI.Tests
{
    // Job 26: NPCs seated on chairs and laid in beds, and what ends it.
    public class AttachmentTests
    {
        /// <summary>
        /// The villager is given an iron sword and equips it, so the tests can see it put away
        /// while seated and brought back on detach.
        /// </summary>
        private static (Humanoid npc, GameObject sword) ArmedVillager(Vector3 pos)
        {
            GameObject sword = NpcWorld.Item("SwordIron", ItemType.OneHandedWeapon);
            Humanoid npc = NpcWorld.Villager(pos);
            npc.EquipItem(NpcWorld.Give(npc, sword));
            return (npc, sword);
        }

        private static Chair PlaceChair(Vector3 pos)
        {
            Chair chair = ExampleWorld.PlacePiece<Chair>("piece_chair", pos, new Vector3(0.8f, 0.5f, 0.8f));
            // The seat point is 0.5 m above the chair's origin, and the pinned position is
            // compared against it.
            chair.m_attachPoint = ExampleWorld.AddPoint(chair, "attach", new Vector3(0f, 0.5f, 0f));
            return chair;
        }

        [Fact]
        public void Chair_PinsTheNpcEachFrame_DetachUndoesEveryStep()
        {
            using var host = new TestHost();
            var (npc, sword) = ArmedVillager(new Vector3(3f, TestHost.Ground, 3f));
            Chair chair = PlaceChair(new Vector3(5f, TestHost.Ground, 5f));
            // The chair is turned 90° about y, and its detach offset is 1 m along its own z axis.
            chair.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            chair.m_detachOffset = new Vector3(0f, 0f, 1f);
            var body = npc.GetComponent<Rigidbody>();
            var capsule = npc.GetComponent<CapsuleCollider>();
            var seatBox = chair.GetComponent<BoxCollider>();
            var anim = npc.GetComponent<ZSyncAnimation>();
            var vis = npc.GetComponent<VisEquipment>();
            // The seat's world position is read before attaching, so it serves as the fixed target
            // of the pin.
            Vector3 seat = chair.m_attachPoint.position;

            NpcAttachmentController.AttachToChair(npc, chair);
            // Attaching makes the NPC unable to move, marks the chair as in use, turns off
            // gravity, ignores collision between the NPC's capsule and the seat box, and sets the
            // chair animation. It also swaps the weapon to Unarmed and shows the sword on the back
            // slot.
            Assert.True(npc.IsAttached());
            Assert.False(npc.CanMove());
            Assert.True(chair.IsInUse());
            Assert.False(body.useGravity);
            Assert.True(Physics.IsIgnored(capsule, seatBox));
            Assert.True(anim.GetBool("attach_chair"));
            Assert.Equal("Unarmed", npc.GetCurrentWeapon().m_shared.m_name);
            Assert.Equal("SwordIron".GetStableHashCode(), vis.m_rightBackItem);

            // Whatever moves it between frames, LateUpdate puts it back on the seat.
            npc.transform.position += new Vector3(2f, 1f, 0f);
            // This uses linearVelocity, the Rigidbody velocity property.
            body.linearVelocity = new Vector3(3f, 0f, 0f);
            TestHost.Frames(10);
            // The position must equal the seat exactly and the velocity must be zero after 10
            // frames.
            Assert.Equal(seat, npc.transform.position);
            Assert.Equal(Vector3.zero, body.linearVelocity);

            NpcAttachmentController.Detach(npc);
            // Detaching reverses every step: the NPC can move again, gravity and collision are
            // back, the animation flag is cleared and the sword is in hand again.
            Assert.False(npc.IsAttached());
            Assert.True(npc.CanMove());
            Assert.True(body.useGravity);
            Assert.False(Physics.IsIgnored(capsule, seatBox));
            Assert.False(anim.GetBool("attach_chair"));
            Assert.Equal("$item_swordiron", npc.GetCurrentWeapon().m_shared.m_name);
            // The offset is in the seat's own space: one metre along its z axis, which the chair's turn points along world x.
            Vector3 off = npc.transform.position - (seat + new Vector3(1f, 0f, 0f));
            // The allowed error is 1e-3 m around seat + (1, 0, 0).
            Assert.True(off.magnitude < 1e-3f, off.ToString());
        }

        [Fact]
        public void Bed_SetsTheInBedFlag_DetachLeavesAtTheSpawnPoint()
        {
            using var host = new TestHost();
            var (npc, _) = ArmedVillager(new Vector3(-2f, TestHost.Ground, -2f));
            Bed bed = ExampleWorld.PlacePiece<Bed>("bed", new Vector3(-4f, TestHost.Ground, -3f), new Vector3(1f, 0.5f, 2f));
            bed.m_spawnPoint = ExampleWorld.AddPoint(bed, "spawn", new Vector3(1.2f, 0f, 0f));
            // The NPC's ZDO holds the in-bed flag that attaching sets.
            ZDO zdo = NpcWorld.Zdo(npc);

            NpcAttachmentController.AttachToBed(npc, bed);
            TestHost.Frames(5);
            // In bed the NPC lies 0.45 m above the bed's origin.
            Assert.Equal(bed.transform.position + Vector3.up * 0.45f, npc.transform.position);
            Assert.True(zdo.GetBool(ZDOVars.s_inBed));
            Assert.True(npc.GetComponent<ZSyncAnimation>().GetBool("attach_bed"));

            NpcAttachmentController.Detach(npc);
            Assert.False(zdo.GetBool(ZDOVars.s_inBed));
            Assert.False(npc.GetComponent<ZSyncAnimation>().GetBool("attach_bed"));
            // On detach the NPC is placed at the bed's spawn point, which sits 1.2 m along the
            // bed's own x axis.
            Assert.Equal(bed.m_spawnPoint.position, npc.transform.position);
        }

        [Fact]
        public void DamagingHit_OrDestroyedChair_Detaches_AGrazeDoesNot()
        {
            using var host = new TestHost();
            var (npc, _) = ArmedVillager(new Vector3(3f, TestHost.Ground, 3f));
            Chair chair = PlaceChair(new Vector3(5f, TestHost.Ground, 5f));

            NpcAttachmentController.AttachToChair(npc, chair);
            // A slash of 0.1 leaves the NPC seated, while a slash of 2 detaches it and restores
            // gravity.
            npc.Damage(new HitData { m_damage = { m_slash = 0.1f } });
            Assert.True(npc.IsAttached());
            npc.Damage(new HitData { m_damage = { m_slash = 2f } });
            Assert.False(npc.IsAttached());
            Assert.True(npc.GetComponent<Rigidbody>().useGravity);

            NpcAttachmentController.AttachToChair(npc, chair);
            // ZNetScene.Destroy also destroys the chair's ZDO, and one frame later the NPC is
            // detached and can move.
            ZNetScene.instance.Destroy(chair.gameObject);
            TestHost.Frames(1);
            Assert.False(npc.IsAttached());
            Assert.True(npc.CanMove());
        }
    }
}

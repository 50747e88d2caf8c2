using System;
using System.Collections.Generic;
using UnityEngine;
using VikingAI.Core;
using Xunit;
using Object = UnityEngine.Object;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Job 4: the piece registry, fed by the game's Piece and component Awakes.
    public class PieceRegistryTests
    {
        private static readonly Vector3 Box = new Vector3(1f, 1f, 1f);

        // A piece built by hand (on a given layer, under a given parent), activated and placed.
        private static GameObject Build(string name, string layer, Transform parent, params Type[] components)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent, false);
            go.AddComponent<ZNetView>();
            go.AddComponent<Piece>();
            foreach (Type t in components) go.AddComponent(t);
            go.SetActive(true);
            go.GetComponent<Piece>().OnPlaced();
            return go;
        }

        [Fact]
        public void PlacedPieces_AreTracked_AndCountedByStats()
        {
            using var host = new TestHost();
            ExampleWorld.PlacePiece<Door>("wood_door", At(0f, 6f), new Vector3(2f, 2.5f, 0.2f));
            ExampleWorld.PlacePiece<Smelter>("smelter", At(3f, 6f), Box);
            ExampleWorld.PlacePiece<Container>("piece_chest", At(5f, 6f), Box);
            ExampleWorld.PlacePiece<Fireplace>("fire_pit", At(7f, 6f), Box);
            ExampleWorld.PlacePiece<Plant>("sapling_carrot", At(9f, 6f), Box);
            ExampleWorld.PlacePiece<Bed>("bed", At(11f, 6f), Box);
            ExampleWorld.PlacePiece<Chair>("piece_chair", At(13f, 6f), Box);
            var berries = new GameObject("RaspberryBush");
            berries.transform.position = At(15f, 6f);
            berries.AddComponent<ZNetView>();
            berries.AddComponent<Pickable>();
            // Destroyed pickables (of earlier worlds) leave their set only when a query prunes it.
            PieceRegistry.QueryPickablesInRadius(Vector3.zero, 0f, new List<Pickable>());

            Assert.Equal("[VikingAI] Tracked pieces — Doors: 1, Smelters: 1, Containers: 1, Fireplaces: 1, Plants: 1, Pickables: 1, Beds: 1, Chairs: 1",
                TestHost.Run("vikingai stats"));
        }

        [Fact]
        public void Ghosts_ContainersInCharactersOrBesideIncinerators_AreNotTracked()
        {
            using var host = new TestHost();
            Build("wood_door", "ghost", null, typeof(Door));
            Build("piece_chest", "ghost", null, typeof(Container));
            Build("incinerator", "piece", null, typeof(Container), typeof(Incinerator));
            Build("saddle_bags", "piece", SpawnCreature<Character>("Lox", At(0f, 0f), withAI: false).transform, typeof(Container));

            // The empty container set refills from all pieces, and finds none of them either.
            Assert.Empty(PieceRegistry.Containers);
            Assert.Empty(PieceRegistry.Doors);
        }

        [Fact]
        public void DestroyedPieces_LeaveTheirSets_AndEmptySetsRefillFromAllPieces()
        {
            using var host = new TestHost();
            Door door = ExampleWorld.PlacePiece<Door>("wood_door", At(0f, 6f), new Vector3(2f, 2.5f, 0.2f));
            Chair chair = ExampleWorld.PlacePiece<Chair>("piece_chair", At(3f, 6f), Box);
            WearNTear bench = ExampleWorld.PlacePiece<WearNTear>("piece_bench", At(5f, 6f), Box);
            Assert.Single(PieceRegistry.Doors);
            Assert.Equal(new[] { chair }, PieceRegistry.Chairs);

            Object.Destroy(door.gameObject);
            Object.Destroy(chair.gameObject);
            Assert.Empty(PieceRegistry.Doors);

            // A seat on a child object of a piece that no Awake ever reported is found by the refill.
            var seat = new GameObject("seat").AddComponent<Chair>();
            seat.transform.SetParent(bench.transform, false);
            Assert.Equal(new[] { seat }, PieceRegistry.Chairs);
        }
    }
}

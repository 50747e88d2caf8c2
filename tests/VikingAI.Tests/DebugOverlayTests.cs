/*
 * Switches debug modes with console commands through TestHost.Run, steps one frame, and reads what
 * the overlay drew from the GL.Lines and GUI.Labels lists. Grid mode draws one line per cell round
 * the player, coloured by the cell's flags. Flow mode draws an arrow per sampled cell toward the
 * player. The banner label needs a camera, and "off" stops all drawing.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static VikingAI.Tests.TestHost;

namespace VikingAI.Tests
{
    // Job 3: the debug overlay's grid and flow drawings, and off.
    public class DebugOverlayTests
    {

        // The colour of the grid line standing on the cell whose centre is (x, z).
        private static Color CellColour(float x, float z) => GL.Lines.Single(l => l.a.x == x && l.a.z == z).color;

        [Fact]
        public void DebugGrid_DrawsTheCellsRoundThePlayer_ThroughGL_WithTheBanner()
        {
            using var host = new TestHost();
            TestHost.Run("vikingai debug grid");
            TestHost.Frames(1);
            // 441 lines, one for each grid cell round the player.
            Assert.Equal(441, GL.Lines.Count);
            Assert.Equal(new[] { "[VikingAI Telemetry] Active Modes: Grid" }, GUI.Labels.Select(l => l.text));
        }

        [Fact]
        public void GridLines_AreColouredByCellFlags()
        {
            using var host = new TestHost();
            ExampleWorld.PlacePiece<Door>("wood_door", At(4f, 4f), new Vector3(2f, 2.5f, 0.2f));
            ExampleWorld.PlacePiece<Fireplace>("fire_pit", At(-6f, 4f), new Vector3(0.8f, 0.4f, 0.8f));
            ExampleWorld.PlacePiece<WearNTear>("stone_wall", At(-6f, -7.5f), new Vector3(2f, 2f, 0.6f));
            // A 2 by 2 m area raised to 25, covering the cell centred at (6.5, -7.5).
            WorldGenerator.HeightAreas.Add((new Rect(6f, -8f, 2f, 2f), 25f));
            TestHost.Run("vikingai debug grid");
            TestHost.Frames(1);

            // Door cell cyan, fire pit orange, wall red, raised ground blue and open ground green.
            Assert.Equal(Color.cyan, CellColour(3.5f, 3.5f));
            Assert.Equal(new Color(1f, 0.5f, 0f), CellColour(-6.5f, 3.5f));
            Assert.Equal(Color.red, CellColour(-6.5f, -7.5f));
            Assert.Equal(Color.blue, CellColour(6.5f, -7.5f));
            Assert.Equal(Color.green, CellColour(0.5f, -3.5f));
        }

        [Fact]
        public void DebugFlow_DrawsThePlayersField()
        {
            using var host = new TestHost();
            TestHost.Run("vikingai debug flow");
            TestHost.Frames(1);
            // Every second cell of the 32 x 32 field, all but the player's own, each pointing toward the player.
            Assert.Equal(255, GL.Lines.Count);
            Vector3 player = host.Player.transform.position;
            Assert.All(GL.Lines, l => Assert.True(Vector3.Dot(l.b - l.a, player - l.a) > 0f));
            Assert.All(GL.Lines, l => Assert.Equal(Color.yellow, l.color));
        }

        [Fact]
        public void DebugOff_DrawsNothing_AndNoCameraDrawsNoBanner()
        {
            using var host = new TestHost();
            TestHost.Run("vikingai debug grid");
            // Without a main camera the grid is still drawn, but the banner label is not.
            Object.Destroy(Camera.main.gameObject);
            TestHost.Frames(1);
            Assert.Equal(441, GL.Lines.Count);
            Assert.Empty(GUI.Labels);

            TestHost.Run("vikingai debug off");
            TestHost.Frames(1);
            // After "off" the next frame draws no lines at all.
            Assert.Empty(GL.Lines);
        }
    }
}

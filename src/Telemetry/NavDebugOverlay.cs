/*
 * Collects debug lines and text labels queued by other code during a frame and draws them: lines
 * with GL in OnRenderObject, labels with IMGUI in OnGUI. Queues are cleared lazily the first time
 * any method touches them in a new frame, so only what was added during the current frame is
 * shown. ActiveMode is a flag set that gates all queuing, and the console command changes it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingAI.Telemetry
{
    /// <summary>
    /// High-performance 3D world-space visualization infrastructure for Nav-Graph, Flow Fields, Tokens, and Emotional Steering.
    /// Projects native-speed GL line primitives and GUI text overlays directly into the active world space.
    /// </summary>
    public sealed class NavDebugOverlay : MonoBehaviour
    {
        /// <summary>
        /// Flags can be combined. Callers test single flags with IsModeActive before adding
        /// category-specific items.
        /// </summary>
        public static DebugDrawMode ActiveMode { get; set; } = DebugDrawMode.Off;

        /// <summary>
        /// Lines above 4096 and labels above 256 per frame are silently dropped.
        /// </summary>
        private static readonly List<DebugLineSegment> _frameLines = new List<DebugLineSegment>(512);
        private static readonly List<DebugWorldLabel> _frameLabels = new List<DebugWorldLabel>(128);
        /// <summary>
        /// Remembers which frame the queues were last cleared in.
        /// </summary>
        private static int _lastClearedFrame = -1;
        private static Material _lineMaterial;

        public static bool IsModeActive(DebugDrawMode mode) => (ActiveMode & mode) != DebugDrawMode.Off;

        /// <summary>
        /// Enqueues a 3D world-space line segment for GL rendering.
        /// </summary>
        public static void AddLine(Vector3 start, Vector3 end, Color color)
        {
            // When the overlay is off, calls return early, which keeps debug calls cheap.
            if (ActiveMode == DebugDrawMode.Off) return;
            EnsureFrameCleared();
            if (_frameLines.Count < 4096)
            {
                _frameLines.Add(new DebugLineSegment { Start = start, End = end, Color = color });
            }
        }

        /// <summary>
        /// Enqueues a 2D screen-space projected text label in world space.
        /// </summary>
        public static void AddLabel(Vector3 worldPos, string text, Color color)
        {
            if (ActiveMode == DebugDrawMode.Off) return;
            EnsureFrameCleared();
            if (_frameLabels.Count < 256)
            {
                _frameLabels.Add(new DebugWorldLabel { WorldPos = worldPos, Text = text, Color = color });
            }
        }

        /// <summary>
        /// Whichever call comes first in a new frame empties both queues. This applies to adding,
        /// rendering and GUI alike.
        /// </summary>
        private static void EnsureFrameCleared()
        {
            int currentFrame = Time.frameCount;
            if (_lastClearedFrame != currentFrame)
            {
                _lastClearedFrame = currentFrame;
                _frameLines.Clear();
                _frameLabels.Clear();
            }
        }

        private static void EnsureMaterial()
        {
            if (_lineMaterial != null) return;
            // If the shader is missing, no material is created, lines are not drawn, and the
            // lookup is retried next frame.
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader != null)
            {
                Material mat = new Material(shader);
                // Keeps the material out of saved scenes and unloads.
                mat.hideFlags = HideFlags.HideAndDontSave;
                _lineMaterial = mat;
                // Alpha blending, no face culling and no depth writes, so coloured lines blend
                // over the scene.
                _lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _lineMaterial.SetInt("_ZWrite", 0);
            }
        }

        private void OnRenderObject()
        {
            // Nothing queued this frame leaves nothing to draw, so last frame's lines vanish.
            EnsureFrameCleared();
            if (ActiveMode == DebugDrawMode.Off || _frameLines.Count == 0) return;
            EnsureMaterial();
            if (_lineMaterial == null) return;

            _lineMaterial.SetPass(0);
            // No ortho or projection change is made here, so vertices are in world space under the
            // current camera.
            GL.PushMatrix();
            GL.Begin(GL.LINES);
            for (int i = 0; i < _frameLines.Count; i++)
            {
                var seg = _frameLines[i];
                GL.Color(seg.Color);
                GL.Vertex3(seg.Start.x, seg.Start.y, seg.Start.z);
                GL.Vertex3(seg.End.x, seg.End.y, seg.End.z);
            }
            GL.End();
            GL.PopMatrix();
        }

        private void OnGUI()
        {
            EnsureFrameCleared();
            if (ActiveMode == DebugDrawMode.Off) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;

            GUI.color = Color.cyan;
            GUI.Label(new Rect(16, 16, 480, 26), $"[VikingAI Telemetry] Active Modes: {ActiveMode}");

            for (int i = 0; i < _frameLabels.Count; i++)
            {
                var label = _frameLabels[i];
                Vector3 screenPos = cam.WorldToScreenPoint(label.WorldPos);
                // Points behind the camera have a negative depth and are skipped.
                if (screenPos.z <= 0) continue;

                // Screen coordinates count Y from the bottom, while GUI rectangles count from the
                // top.
                float flippedY = Screen.height - screenPos.y;
                // A black copy offset by one pixel is drawn first as a shadow behind the coloured
                // text.
                GUI.color = Color.black;
                GUI.Label(new Rect(screenPos.x + 1, flippedY + 1, 260, 44), label.Text);
                GUI.color = label.Color;
                GUI.Label(new Rect(screenPos.x, flippedY, 260, 44), label.Text);
            }
        }
    }
}

// Stand-in for the game's WorldGenerator: the generated ground height (flat, set by the host).
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    // Stand-in only: the flat ground height, and areas (x/z rectangles) with their own height; the last one containing a point wins.
    public static float GroundHeight = 32f;
    public static readonly List<(Rect area, float height)> HeightAreas = new List<(Rect area, float height)>();

    static WorldGenerator()
    {
        StandInEngine.WorldReset += () =>
        {
            instance = null;
            GroundHeight = 32f;
            HeightAreas.Clear();
        };
    }

    public WorldGenerator() => instance = this;

    public float GetHeight(float wx, float wy)
    {
        float height = GroundHeight;
        foreach (var (area, h) in HeightAreas)
            if (area.Contains(new Vector2(wx, wy))) height = h;
        return height;
    }
}

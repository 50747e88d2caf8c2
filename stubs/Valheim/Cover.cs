// Stand-in for the game's Cover: whether a point has a roof above it.
using UnityEngine;

public static class Cover
{
    private static int s_coverMask;

    public static bool IsUnderRoof(Vector3 startPos)
    {
        if (s_coverMask == 0) s_coverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        return Physics.Raycast(startPos, Vector3.up, out _, 30f, s_coverMask);
    }
}

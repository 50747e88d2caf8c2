using System;

namespace VikingAI.Profiles
{
    /// <summary>
    /// Roles of a custom NPC; stored on its ZDO as an int.
    /// </summary>
    [Flags]
    public enum NpcRoleFlags
    {
        None = 0,
        Guard = 1 << 0,
        Companion = 1 << 1,
        SmelterTender = 1 << 2,
        Hauler = 1 << 3,
        Builder = 1 << 4,
        Farmer = 1 << 5,
        AllSettlement = Guard | SmelterTender | Hauler | Builder | Farmer
    }
}

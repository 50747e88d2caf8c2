// Stand-in for the game's Piece: a built object, its creator, and the list of every piece in the world.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private static List<Piece> s_allPieces = new List<Piece>();
    private static readonly int s_placedTime = "placedTime".GetStableHashCode();

    private ZNetView m_nview;
    private long m_creator;

    static Piece() { StandInEngine.WorldReset += () => s_allPieces.Clear(); }

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    // Called by whoever builds the piece once it stands in place (the game's build tool): stamps the placing time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsOwner() && ZNet.instance != null)
            m_nview.GetZDO().Set(s_placedTime, ZNet.instance.GetTime().Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }
}

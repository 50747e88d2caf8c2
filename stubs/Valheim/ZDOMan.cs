// Stand-in for the game's ZDOMan: the table of every networked object of the one local peer.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID = 1L;
    // Ids keep counting across worlds, so an id from the last world never names an object of this one.
    private static uint m_nextUid = 1;

    static ZDOMan()
    {
        StandInEngine.WorldReset += () =>
        {
            if (instance != null) foreach (ZDO zdo in instance.m_objectsByID.Values) zdo.m_valid = false;
            instance = null;
        };
    }

    public ZDOMan() => instance = this;

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    internal IEnumerable<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

// Stand-in for the game's ZNet: the one local peer, its world and the world time.
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private double m_netTime;

    static ZNet() { StandInEngine.WorldReset += () => instance = null; }

    private void Awake()
    {
        instance = this;
        ServerLoadWorld();
    }

    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;
    // Stand-in only: sets the world time (as when the game skips time).
    public void SetTimeSeconds(double time) => m_netTime = time;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    // The server opens its world: the object table and the world generator; the ZDOs already in the table are the loaded world.
    public void ServerLoadWorld()
    {
        if (ZDOMan.instance == null) new ZDOMan();
        if (WorldGenerator.instance == null) new WorldGenerator();
    }
}

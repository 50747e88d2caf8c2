using VikingAI.Profiles;

namespace VikingAI.Simulation;

/// <summary>
/// Work a tracked agent does on its ZDO while unloaded, and the catch-up applied when it loads.
/// </summary>
public interface IVirtualAgentTask
{
    string Id { get; }
    NpcRoleFlags RequiredRole { get; }
    void TickUnloadedZdo(ZDO agentZdo, NpcRoleFlags roles, float dtSeconds);
    void ApplyCatchUpOnLoad(Character agent, AgentBehaviorProfile profile, double elapsedOfflineSeconds);
}

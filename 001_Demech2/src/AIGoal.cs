namespace Demech2
{
    /// <summary>Target words the star orders send lancemates to.</summary>
    public enum AIGoal
    {
        // The empty goal word (Mech.ResetAI clears m_aiGoal to 0).
        NoGoal = 0,
        // The team's home target (Mech.c_aiTargetHome).
        DockArea = Mech.c_aiTargetHome,
        // Not fixed by the code: the mech's anchor point.
        Refuel = Mech.c_aiTargetRbAnchor
    }
}

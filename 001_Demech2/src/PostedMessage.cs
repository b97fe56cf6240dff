namespace Demech2
{
    /// <summary>
    /// Star messages and lancemate orders. An order is run as the AI state of the same value
    /// (Mech.OrderPlayers); the values are the command computer's commands (SimMenus.Order).
    /// </summary>
    public enum PostedMessage
    {
        // Mech clears m_postedMessage to 0.
        None = 0,
        // Attack: the Target state.
        Target = Mech.c_aiStateTarget,
        // Join formation: the Follow state.
        AllFollowMe = Mech.c_aiStateFollow,
        // Defend: the Patrol state.
        Patrol = Mech.c_aiStatePatrol,
        // Disengage: straight to the home target.
        RetreatToDockArea = Mech.c_aiStateGoDirect,
        // Not fixed by the code: the two remaining commands, engage at will and shutdown.
        AllGrabThing = Mech.c_aiStateAttack,
        Refuel = Mech.c_aiStateShutdown
    }
}

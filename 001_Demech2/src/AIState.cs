namespace Demech2
{
    /// <summary>
    /// AI states the star orders hand out; the values are Mech's state ids, which the AIT
    /// scripts must list (Mech.HasAIState).
    /// </summary>
    public enum AIState
    {
        Idle = Mech.c_aiStateIdle,
        // Attacking a target.
        RunAttack = Mech.c_aiStateAttack,
        // Not fixed by the code: the states below are taken from Mech's by meaning.
        Goto = Mech.c_aiStateGoDirect,
        Goals = 9,
        Wait = Mech.c_aiStateRest,
        Plant = Mech.c_aiStatePatrol,
        Fetch = Mech.c_aiStateRecon,
        Refuel = Mech.c_aiStateFlee,
        Missile = Mech.c_aiStateTarget
    }
}

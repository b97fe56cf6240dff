namespace Demech2
{
    /// <summary>
    /// Objective types (MissionObjective.m_type) as the star orders name them; the values are
    /// Objectives' c_obj* types, whose lowest bit picks the objective script.
    /// </summary>
    public enum MissionObjectiveType
    {
        GrabThing = 1,          // get item
        OutAreaMechs = 2,       // enter area
        DestroyThing = 4,       // destroy entity
        DefendObject = 32,      // defend; its target is the team's home
        EliminateAllThings = 512,   // destroy player; LeadStar skips it like the other 0xE10 types
        // Not fixed by the code: distinct values clear of the 0xE10 bits LeadStar skips.
        TaskFailed = 0,
        DetonateNuke = 8,
        DestroyTargetFromAir = 64,
        DestroyThingWithFist = 128,
        DestroyTargetTriggerBomb = 0x1000,
        DestroyTargetSalvoMissiles = 0x2000,
        DestroyTargetWithNukes = 0x4000,
        AirDefense = 0x8000
    }
}

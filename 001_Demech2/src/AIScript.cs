namespace Demech2
{
    /// <summary>Script slots of Mech.m_ruleSets (Mech.SetAIScript).</summary>
    public enum AIScript
    {
        // Not fixed by the code: slot 0 holds the base script from InitializeAI, so the
        // objective script takes the next one.
        AIPilot = 1
    }
}

namespace Demech2
{
    /// <summary>Values of Player.m_aiMode.</summary>
    public enum AIMode
    {
        // Mode 2 puts the AI in control and loads its scripts (Mech.UpdateAI, InitializeAI).
        Goals = 2
    }
}

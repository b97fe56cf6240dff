namespace Demech2
{
    /// <summary>
    /// Lancemate report lines: indices into StarOrders.LancemateSpeech.
    /// </summary>
    public enum LancemateSpeech2
    {
        // Not fixed by the code; 5 (target destroyed), 6 (lancemate lost) and 10 (task done)
        // are taken by Mech.
        OnMyWayTo = 1,
        RTB = 3,
        Observe = 4,
        RTBToRefuel = 7,
        Escortspeech2 = 8
    }
}

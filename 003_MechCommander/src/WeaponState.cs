/// <summary>
/// The edition's names for WeaponSlot.m_state. Demech2 runs 0 reloading, 1 ready, 2 firing and
/// 3 waiting to repeat; a state it doesn't step (AmsPoint) is left to the edition's own AMS.
/// </summary>
public enum WeaponState
{
    /// <summary>Out of ammo or broken: the same -1 Demech2 sets on an empty slot.</summary>
    Jammed = -1,
    Ready = 1,
    /// <summary>The volley's reload wait.</summary>
    Waiting = 3,
    /// <summary>An AMS switched to point defence, outside the states the volley cycle steps.</summary>
    AmsPoint = 4
}

/// <summary>The part catalog's component types, as the empty records of each kind are made.</summary>
public enum I76ComponentSlot
{
    Engine = 2,
    Suspension = 3,
    Brakes = 4,
    Tire = 5,
    Gun = 7,
    Ordnance = 8,
    Cosmetic = 13,
}

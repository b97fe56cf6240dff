/// <summary>
/// A star the player makes up: its formation, selected slot, size, the mechs counted in it and
/// the heaviest chassis each slot may take.
/// </summary>
public sealed class CustomStar
{
    public int Formation;
    public int Selected;
    public int Size = 3;
    public int Count;
    public int Tonnage = 100;
    public StarMech[] Mechs = { new StarMech(-1, "", ""), new StarMech(-1, "", ""), new StarMech(-1, "", "") };
}

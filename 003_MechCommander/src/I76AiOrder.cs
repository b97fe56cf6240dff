/// <summary>What a mission script orders a computer driver to do.</summary>
public enum I76AiOrder
{
    Attack,
    Sit,
    Goto,
    Guard,
    Follow,
    Evade,
    Race,
    Hide,
}

/// <summary>HLOC hardpoint codes: the type and sub words of a vehicle's hardpoint records.</summary>
public static class I76Hardpoint
{
    public static class Type
    {
        public const int Medium = 3;
        public const int Dropper = 4;
        public const int Handgun = 6;
    }

    /// <summary>The sub word of a handgun-type hardpoint.</summary>
    public static class Sub
    {
        public const int SeekSpit = 3;
        public const int Mortar = 4;
    }
}

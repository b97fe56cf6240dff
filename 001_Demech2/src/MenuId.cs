namespace Demech2
{
    /// <summary>
    /// SimMenus ids opened by the menu keys: 51 main menu, 52 user menu, 66 starmate menu,
    /// 67 and 68 starmates 1 and 2 (the host's key bindings).
    /// </summary>
    public static class MenuId
    {
        public const int InFlight = 4;      // MAIN MENU
        public const int Map = 5;           // SYSTEMS STATUS
        public const int Skill = 1;         // COMMAND COMPUTER
        public const int Quit = 7;          // command point 2
        public const int Options = 8;       // command point 3
    }
}

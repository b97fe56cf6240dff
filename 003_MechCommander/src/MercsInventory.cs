/*
 * Shows the player's mechs with their values, or the carried items of one of five categories, on
 * office or dropship art chosen by game.Field23B9. Open moves the game's weapons and items for
 * sale into per-category lists through Split, and OnClose puts them back through Merge, so the
 * game's lists stay empty while the screen is open. Tick turns clicks into mech selection, tab
 * changes or exit. The ammo lists are shared with the game rather than copied.
 */
using System;
using System.Collections.Generic;

// The inventory screen, which lists the mechs with their value and the
// items by category.
public sealed class MercsInventory : MercsScreen {
    private const int OfficeBackground = 31;
    private const int DropshipBackground = 45;

    // Where the list of mechs and their values starts and ends
    private const int MechLeft = 82;
    private const int MechTop = 115;
    private const int MechRight = 282;

    /// <summary>
    /// Hit areas in action order: 0 exits, 1 shows the mechs, and 2 to 6 show item categories 0 to
    /// 4.
    /// </summary>
    private static readonly MenuButton[] Buttons = {
        new MenuButton(500, 433, 602, 473, 0, 0, ""),
        new MenuButton(60, 41, 152, 75, 0, 0, ""),
        new MenuButton(153, 41, 241, 75, 0, 0, ""),
        new MenuButton(242, 41, 331, 75, 0, 0, ""),
        new MenuButton(332, 41, 421, 75, 0, 0, ""),
        new MenuButton(422, 41, 511, 75, 0, 0, ""),
        new MenuButton(512, 41, 602, 75, 0, 0, "")
    };

    /// <summary>
    /// Tab videos indexed like tabs: 0 is the mech tab, and 1 to 5 follow the categories.
    /// </summary>
    private static readonly string[] DropshipTabs = {
        "inmech", "inmiss", "inenrg", "inproj", "inequp", "inammo"
    };

    private static readonly string[] OfficeTabs = {
        "ocbime", "ocbim", "ocbien", "ocbip", "ocbieq", "ocbia"
    };

    // The horizontal position of a tab button under the item menu
    private static readonly int[] TabX = {66, 156, 245, 334, 424, 514};

    // The picture shown for each item category
    private static readonly string[] Pictures = {
        "amissle", "alaser", "aproj", "aequipt", "aammo"
    };

    /// <summary>
    /// tabs holds six tab video handles. pictures holds one category picture handle per category,
    /// -1 until first opened.
    /// </summary>
    private readonly int[] tabs = new int[6];
    private readonly int[] pictures = new int[5] {-1, -1, -1, -1, -1};
    /// <summary>
    /// categories holds carried items and stock holds items for sale, both indexed by category 0 to
    /// 4.
    /// </summary>
    private readonly List<MercsItem>[] categories =
        new List<MercsItem>[5];
    private readonly List<MercsItem>[] stock = new List<MercsItem>[5];
    private readonly List<ShellImage> mechRows = new List<ShellImage>();

    private MercsItemList list;
    private int exit;
    /// <summary>
    /// Category whose picture is shown, or -1 while the mech list is shown.
    /// </summary>
    private int shown = -1;
    private int mechPicture = -1;
    private int selectedMech = -1;
    private bool mechsShown = true;

    private bool fromDropship;
    private ShellSample select;
    private ShellSample click;
    private ShellSample exitSound;
    private VfxFont font;

    private MercsInventory(ShellMain shell)
        : base(shell, 49183) {
    }

    public static void Open(ShellMain shell, int from) {
        MercsGame game = MercsGame.Current;
        MercsInventory screen = new MercsInventory(shell);
        screen.fromDropship = game.Field23B9;
        screen.Background(screen.fromDropship ? DropshipBackground
            : OfficeBackground);
        screen.select = screen.Sample(0x33, 20, false,
            false);
        screen.Sample(0x4c, 50, false, true);
        screen.click = screen.Sample(0x34, 50, false, false);
        screen.Sample(0x3c, 30, true, true);
        screen.font = MercsShell.Font(shell, 11);
        string[] names = screen.fromDropship ? DropshipTabs : OfficeTabs;
        for (int i = 0; i < screen.tabs.Length; i++) {
            screen.tabs[i] = screen.Video(names[i], TabX[i], 46, 97);
        }
        screen.exit = screen.Video(screen.fromDropship ? "inexit" : "ocbie",
            510, 440, 97);
        // Starts on the mechs tab
        ShellVideo.SetFrame(screen.tabs[0], 1);
        screen.Buttons(Buttons, -1, 7);
        screen.exitSound = screen.Sample(0x38, 30, false, false);
        screen.Split(game);
        screen.DrawMechs();
        // A mech is preselected only when there are more than two.
        if (game.Mechs.Count > 2) {
            screen.SelectMech(0);
        }
        screen.Register();
    }

    // Sorts the carried items and the items for sale into categories
    private void Split(MercsGame game) {
        // Lists 0 to 3 are new. List 4 is the game's own ammo list, so ammo changes need no
        // merging back.
        for (int i = 0; i < 4; i++) {
            categories[i] = new List<MercsItem>();
            stock[i] = new List<MercsItem>();
        }
        categories[4] = game.Ammo;
        stock[4] = game.AmmoForSale;
        foreach (MercsItem item in game.Weapons) {
            Place(item, categories);
        }
        foreach (MercsItem item in game.ItemsForSale) {
            Place(item, stock);
        }
        // The game lists are emptied after sorting, so Merge in OnClose rebuilds them without
        // duplicates.
        game.Weapons.Clear();
        game.ItemsForSale.Clear();
    }

    private static void Place(MercsItem item, List<MercsItem>[] lists) {
        // Items of kind 2 go to category 3. Others go to the category MercsArmsDealer gives their
        // Id, and a negative category places them in no list.
        if (item.Kind == 2) {
            lists[3].Add(item);
            return;
        }
        int category = MercsArmsDealer.Category(item.Id);
        if (category >= 0) {
            lists[category].Add(item);
        }
    }

    // Puts the browsed items back, so the game data holds what was left
    private void Merge(MercsGame game) {
        for (int i = 0; i < 4; i++) {
            foreach (MercsItem item in categories[i]) {
                // Items in category 3 with Id 9 are not put back into Weapons. The sale stock of
                // lists 0 to 3 returns in full.
                if (i != 3 || item.Id != 9) {
                    game.Weapons.Add(item);
                }
            }
            game.ItemsForSale.AddRange(stock[i]);
        }
    }

    private void DrawMechs() {
        MercsGame game = Game;
        MercsFunds.Clear(mechRows);
        if (!mechsShown || font == null) {
            return;
        }
        byte[] normal = MercsShell.Colors(22);
        byte[] selected = MercsShell.Colors(17);
        mechRows.Add(ShellText.AddOverlayText(font, MechLeft, MechTop, "Mech",
            selected));
        mechRows.Add(ShellText.AddOverlayText(font,
            MechRight - font.TextWidth("Value"), MechTop, "Value",
            selected));
        // Headers sit at MechTop, and rows start two font heights below it, one font height apart,
        // with values right-aligned at MechRight. With font height 10, row 0 is at y 135 and row 1
        // at 145.
        int rows = MechTop + 2 * font.Height;
        for (int row = 0; row < game.Mechs.Count; row++) {
            byte[] color = row == selectedMech ? selected : normal;
            int y = font.Height * row + rows;
            mechRows.Add(ShellText.AddOverlayText(font, MechLeft, y,
                MercsMechStats.Name(game.Mechs[row]), color));
            string value = MercsFunds.Format(MercsValue.Mech(game.Mechs[row]));
            mechRows.Add(ShellText.AddOverlayText(font,
                MechRight - font.TextWidth(value), y, value, color));
        }
    }

    private void SelectMech(int row) {
        selectedMech = row;
        if (mechPicture >= 0) {
            CloseVideo(mechPicture);
        }
        // Sets flag 32 on the shown category picture before opening the chassis picture, named a
        // plus the mech's chassis.
        if (shown >= 0) {
            ShellVideo.SetFlags(pictures[shown], 32, 32);
        }
        mechPicture = Video("a" + Game.Mechs[row].Chassis, 418, 122, 8);
        select?.Start();
        DrawMechs();
    }

    // The mech row under a point, or -1
    private int MechRowAt(int x, int y) {
        if (!mechsShown || font == null
            || x < MechLeft || x >= MechRight) {
            return -1;
        }
        // Row tops follow the main font spacing, but a hit counts only within the height of the
        // size 7 font. If that font is missing, the main font's height is used.
        VfxFont small = MercsShell.Font(Shell, 7);
        int height = small != null ? small.Height : font.Height;
        int rows = MechTop + 2 * font.Height;
        for (int row = 0; row < Game.Mechs.Count; row++) {
            int top = font.Height * row + rows;
            if (y >= top && y < top + height) {
                return row;
            }
        }
        return -1;
    }

    // Shows a category, hiding the mech list
    private void ShowCategory(int index) {
        // The mech list and its picture are put away, and the previous list is disposed before the
        // new category list is built. The picture for each category is opened once and reused.
        mechsShown = false;
        MercsFunds.Clear(mechRows);
        if (mechPicture >= 0) {
            ShellVideo.SetFlags(mechPicture, 32, 32);
        }
        list?.Dispose();
        list = new MercsItemList(Shell, categories[index], 0,
            "", index == 3, index == 4, MechLeft,
            531, 90, 182, 242);
        if (shown >= 0 && pictures[shown] >= 0) {
            ShellVideo.SetFlags(pictures[shown], 32, 32);
        }
        if (pictures[index] < 0) {
            pictures[index] = Video(Pictures[index]
                + (fromDropship ? "2" : "1"), 418, 122, 8);
        }
        shown = index;
        if (pictures[index] >= 0) {
            ShellVideo.Show(pictures[index]);
        }
    }

    protected override void Tick(float deltaTime) {
        MercsGame game = Game;
        int action;
        if (Clicked) {
            int row = MechRowAt(Shell.Mouse.X, Shell.Mouse.Y);
            if (row >= 0) {
                SelectMech(row);
            }
        }
        action = Hit();
        // Clicks on mech rows are handled before Hit, and buttons only act on a click.
        if (!Clicked) {
            return;
        }
        switch (action) {
            case 0:
                ShellVideo.SetFrame(exit, 1);
                // The screen is left only in game mode 1, to 49206 from the dropship and 49185
                // from the office. Otherwise the exit only plays its sound.
                if (game.Mode == 1) {
                    PlayThenGo(exitSound, fromDropship
                        ? 49206
                        : 49185);
                } else {
                    exitSound?.Start();
                }
                break;
            case 1: {
                for (int i = 0; i < 6; i++) {
                    ShellVideo.SetFrame(tabs[i], 0);
                }
                ShellVideo.SetFrame(tabs[0], 1);
                click?.Start();
                list?.Dispose();
                list = null;
                if (shown >= 0 && pictures[shown] >= 0) {
                    ShellVideo.SetFlags(pictures[shown], 32, 32);
                }
                shown = -1;
                mechsShown = true;
                if (mechPicture >= 0) {
                    ShellVideo.Show(mechPicture);
                }
                DrawMechs();
                break;
            }
            case 2:
            case 3:
            case 4:
            case 5:
            case 6:
                for (int i = 0; i < 6; i++) {
                    ShellVideo.SetFrame(tabs[i], 0);
                }
                // Action 4, for example, highlights tab 3 and shows category 2, whose picture is
                // aproj.
                ShellVideo.SetFrame(tabs[action - 1], 1);
                click?.Start();
                ShowCategory(action - 2);
                break;
        }
    }

    protected override void OnClose() {
        // Merge returns the items to the game before the item list and mech labels are released.
        Merge(Game);
        list?.Dispose();
        MercsFunds.Clear(mechRows);
    }
}

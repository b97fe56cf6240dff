/*
 * Runs the arms dealer screen. Open builds it and calls Split, which moves the game's shared
 * weapon and for-sale lists into four per-category lists and uses the ammo lists as they are. Tick
 * draws the screen once, then turns row clicks, tab clicks and the buy and sell buttons into moves
 * between the shown category's inventory and for-sale lists, adjusting Funds as it goes. Two
 * MercsItemList views show the current category. OnClose calls Merge to put the first four
 * categories back into the shared lists, so Split must run once before Merge.
 */
using System.Collections.Generic;
using UnityEngine;

// The arms dealer screen. Items are split into five categories, missiles,
// energy weapons, projectile weapons, equipment and ammo, each with an
// inventory and a for sale list and its own picture.

public sealed class MercsArmsDealer : MercsScreen
{
    // Background, the video behind the lists.

    const int Background = 19;

    /// <summary>
    /// Index 0 to 4 of the shown category: missiles, energy, projectile, equipment, ammo. It
    /// indexes inventory, sale, tabs, pictures and both title arrays.
    /// </summary>
    int category;
    /// <summary>
    /// Video handles for the buttons, created on the first tick; frame 1 is the pressed look.
    /// </summary>
    int buy, sell, exit;
    MercsItemList left, right;
    ShellSample click, exitSound;
    /// <summary>
    /// drawn guards the one-time drawing. Buy and Sell set reset so that the next tick returns the
    /// buy and sell buttons to frame 0.
    /// </summary>
    bool drawn, reset;

    /// <summary>
    /// Split runs once here, emptying the shared lists that OnClose's Merge later refills.
    /// </summary>
    public static void Open(ShellMain shell, int from) {
        MercsArmsDealer d = new MercsArmsDealer(shell);
        d.Buttons(Buttons, -1, 7);
        d.click = d.Sample(52, 50, false, false); d.Sample(58, 40, true, true); d.exitSound = d.Sample(56, 40, false, false);
        d.Split(MercsGame.Current);
        d.Register();
    }

    // Items are split into five inventories and five for sale lists.

    readonly List<MercsItem>[] inventory = new List<MercsItem>[5];
    /// <summary>
    /// tabs holds the tab video handles. In pictures, -1 means the category's picture is not
    /// created yet.
    /// </summary>
    readonly List<MercsItem>[] sale = new List<MercsItem>[5];
    readonly int[] tabs = new int[5];
    readonly int[] pictures = new[] { -1, -1, -1, -1, -1 };

    void Split(MercsGame game) {
        // Only the first four categories get fresh lists.
        for (int i = 0; i < 4; i++) { inventory[i] = new List<MercsItem>(); sale[i] = new List<MercsItem>(); }
        // The ammo lists are used as they are, not split, which is why Merge only loops over
        // indexes 0 to 3.
        inventory[4] = game.Ammo;
        sale[4] = game.AmmoForSale;
        foreach (MercsItem w in game.Weapons) Place(w, inventory);
        // The shared lists are refilled from the categories on close.
        game.Weapons.Clear();
        foreach (MercsItem w in game.ItemsForSale) Place(w, sale);
        game.ItemsForSale.Clear();
    }

    /// <summary>
    /// Items of Kind 2 go to equipment, whatever their id. Other items go by Category. A result of
    /// -1 leaves the item out with no message; -2 leaves it out and shows a dialog.
    /// </summary>
    static void Place(MercsItem item, List<MercsItem>[] lists) {
        if (item.Kind == 2) { lists[3].Add(item); return; }
        int category = Category(item.Id);
        if (category >= 0) lists[category].Add(item);
        else if (category == -2)
            ShellDialog.ShowMessage("unknown weapon in inventory: " + item.Id +
                " Type: " + MercsItems.KindOf(item.Id) +
                " ID: " + MercsItems.IdOf(MercsItems.KindOf(item.Id), item.Id) + " #Ok", null);
    }

    /// <summary>
    /// Maps a weapon id to category 0 to 2. For example, 5 gives 0 (missiles), 22 gives 1 (energy),
    /// 15 gives 2 (projectile) and 70 gives -2. Ids 30 and 32 give -1.
    /// </summary>
    public static int Category(int id) {
        if (id == 30 || id == 32) return -1;
        if ((id >= 10 && id <= 19) || id == 29 ||
            (id >= 43 && id <= 50) || id == 62) return 2;
        if ((id >= 20 && id <= 27) || (id >= 51 && id <= 60)) return 1;
        if ((id >= 0 && id <= 9) || id == 28 || id == 31 ||
            (id >= 33 && id <= 42) || id == 61 || id == 63 || id == 64 || id == 65) return 0;
        return -2;
    }

    /// <summary>
    /// Refills the shared lists in category order. An equipment item with id 9 is not written back
    /// to Weapons, but every for-sale item is.
    /// </summary>
    void Merge(MercsGame game) {
        for (int i = 0; i < 4; i++) {
            foreach (MercsItem w in inventory[i])
                if (i != 3 || w.Id != 9) game.Weapons.Add(w);
            game.ItemsForSale.AddRange(sale[i]);
        }
    }

    // Inventory and For Sale lists for the selected type.

    void ShowCategory(int index) {
        category = index;
        // The old lists' overlay texts are destroyed before the new lists draw over the same area.
        left?.Dispose(); right?.Dispose();
        left = new MercsItemList(Shell, inventory[index], MercsItemList.Inventory,
            InventoryTitles[index], index == 3, index == 4, 90);
        right = new MercsItemList(Shell, sale[index], MercsItemList.Sale,
            SaleTitles[index], index == 3, index == 4, 90);
        // The previously shown picture gets its flags changed before the new one is shown.
        if (shownPicture >= 0) ShellVideo.SetFlags(shownPicture, 32, 32);
        // Each picture is created on the first visit and its handle is cached. A failed Video call
        // (below 0) is retried on the next visit.
        if (pictures[index] < 0) {
            pictures[index] = Video(CategoryPictures[index], 40, MercsShell.TitaniumLayout ? 118 : 179, 72, 0, null);
        }
        shownPicture = pictures[index];
        if (shownPicture >= 0) ShellVideo.Show(shownPicture);
        // A zero price makes ShowCash draw only the funds.
        price = 0;
        ShowCash();
    }

    int shownPicture = -1;

    // The funds display with the selected item's price and the balance after the deal.

    readonly List<ShellImage> cash = new List<ShellImage>();

    /// <summary>
    /// Redraws the funds, then the Price and Bal lines unless price is 0. Each amount is drawn so
    /// that it ends at MercsFunds.Right.
    /// </summary>
    void ShowCash() {
        MercsFunds.Clear(cash);
        MercsFunds.Show(this, Shell, 10, cash);
        if (price == 0) return;
        VfxFont f = MercsShell.Font(Shell, 7);
        byte[] c = MercsShell.Colors(17);
        cash.Add(ShellText.AddOverlayText(f, MercsFunds.Left, 23, "Price:", c));
        string p = MercsFunds.Format(price), b = MercsFunds.Format(balance);
        cash.Add(ShellText.AddOverlayText(f, MercsFunds.Right - f.TextWidth(p), 23, p, c));
        cash.Add(ShellText.AddOverlayText(f, MercsFunds.Left, 36, "Bal:", c));
        cash.Add(ShellText.AddOverlayText(f, MercsFunds.Right - f.TextWidth(b), 36, b, c));
    }

    int price, balance;

    // Draws the screen on the first tick, then handles row selection, the
    // category tabs, buy, sell and exit.

    protected override void Tick(float deltaTime) {
        MercsGame game = Game;
        if (!drawn) {
            drawn = true;
            base.Background(Background);
            tabs[0] = Video("bamiss", 15, 12, 97, 0, null);
            // Frame 1 on the missiles tab matches the ShowCategory(0) call below.
            ShellVideo.SetFrame(tabs[0], 1);
            tabs[1] = Video("baenrg", 105, 12, 97, 0, null);
            tabs[2] = Video("baproj", 194, 12, 97, 0, null);
            tabs[3] = Video("baequp", 284, 12, 97, 0, null);
            tabs[4] = Video("baammo", 373, 12, 97, 0, null);
            exit = Video("baexit", 497, 440, 97, 0, null);
            buy = Video("babuy", 291, 382, 97, 0, null);
            sell = Video("basell", 496, 382, 97, 0, null);
            ShowCategory(0);
        }
        if (reset) {
            reset = false;
            ShellVideo.SetFrame(buy, 0);
            ShellVideo.SetFrame(sell, 0);
        }
        if (Clicked) {
            // Clicking a row selects it, double clicking sells an inventory
            // row or buys a for sale row.
            int row = left.RowAt(Shell.Mouse.X, Shell.Mouse.Y);
            // For an inventory row, the balance is what funds would be after selling. For example,
            // with funds of 5000 and a row price of 1000, the balance is 6000. A for-sale row
            // showing 1100 gives 3900 instead.
            if (row >= 0) {
                right.Select(-1); left.Select(row);
                price = left.SelectedRow.Price;
                balance = game.Funds + price;
                ShowCash();
                if (Shell.Mouse.DoubleClicked) Sell(game);
                // Returning here stops the same click from also acting as a button press.
                return;
            }
            row = right.RowAt(Shell.Mouse.X, Shell.Mouse.Y);
            if (row >= 0) {
                left.Select(-1); right.Select(row);
                price = right.SelectedRow.Price;
                balance = game.Funds - price;
                ShowCash();
                if (Shell.Mouse.DoubleClicked) Buy(game);
                return;
            }
        }
        int t = Hit();
        // Hit runs on every tick, but its result is only acted on when there was a click.
        if (!Clicked) return;
        switch (t) {
        case 0:
            ShellVideo.SetFrame(exit, 1);
            PlayThenGo(exitSound, 49202);
            break;
        case 8: ShellVideo.SetFrame(buy, 1); Buy(game); break;
        case 7: ShellVideo.SetFrame(sell, 1); Sell(game); break;
        // Buttons 2 to 6 map to categories 0 to 4. Every tab and the buy and sell buttons are
        // reset first, then only the chosen tab shows frame 1.
        case 2: case 3: case 4: case 5: case 6:
            click?.Start();
            for (int i = 0; i < 5; i++) ShellVideo.SetFrame(tabs[i], 0);
            ShellVideo.SetFrame(buy, 0);
            ShellVideo.SetFrame(sell, 0);
            ShellVideo.SetFrame(tabs[t - 2], 1);
            ShowCategory(t - 2);
            break;
        }
    }

    // Bought at 10% over the item's price and sold at its price.

    void Buy(MercsGame game) {
        // Buys the first for-sale item with the selected row's id, at 10% over its price. For
        // example, a price of 1000 costs (int)(1000 * 1.1) = 1100.
        MercsItemList.Row row = right.SelectedRow;
        if (row == null) { ShellDialog.ShowMessage("Click on item to buy first#Ok", null); return; }
        click?.Start();
        MercsItem item = sale[category].Find(i => i.Id == row.Id);
        // If no item with that id is found, the cost is 0 and nothing moves, but the display is
        // still refreshed.
        int cost = item != null ? (int)(item.Price * 1.1) : 0;
        if (game.Funds < cost)
            ShellDialog.ShowMessage("Insufficient Funds!#Ok", null);
        else if (item != null) {
            game.InProgress = true;
            game.Funds -= cost;
            inventory[category].Add(item);
            sale[category].Remove(item);
        }
        // The row was captured before Refresh, so the price is still known even when the last copy
        // has moved and the row is gone.
        price = row.Price;
        balance = game.Funds - price;
        Refresh(row.Id);
        reset = true;
    }

    void Sell(MercsGame game) {
        MercsItemList.Row row = left.SelectedRow;
        if (row == null) { ShellDialog.ShowMessage("Click on item to sell first#Ok", null); return; }
        click?.Start();
        // Selling pays the item's own price with no markup, so an item sold for 1000 costs 1100 to
        // buy back.
        MercsItem item = inventory[category].Find(i => i.Id == row.Id);
        if (item != null) {
            game.InProgress = true;
            game.Funds += item.Price;
            if (item.Kind == 0) item.Field0A = -1;
            inventory[category].Remove(item);
            sale[category].Add(item);
        }
        price = row.Price;
        balance = game.Funds + price;
        Refresh(row.Id);
        reset = true;
        // After each sale, MercsValue.CanContinue is checked, and when it is false the screen goes
        // to another screen.
        if (!MercsValue.CanContinue(game)) Go(49207);
    }

    /// <summary>
    /// Rebuilding keeps each side's selection by id. When neither side still has a selected row,
    /// the price drops to 0 and only funds are shown.
    /// </summary>
    void Refresh(int id) {
        left.Rebuild();
        right.Rebuild();
        if (left.SelectedRow == null && right.SelectedRow == null) price = 0;
        ShowCash();
    }

    // Items go back to the shared lists.

    protected override void OnClose() {
        // Merge must run here, or the items split out on open never return to the shared lists.
        Merge(Game);
        left?.Dispose(); right?.Dispose();
        MercsFunds.Clear(cash);
    }

    /// <summary>
    /// Order matters: Tick treats index 0 as exit, 2 to 6 as tabs, 7 as sell and 8 as buy.
    /// </summary>
    static readonly MenuButton[] Buttons = {
        new MenuButton(502, 432, 603, 473, 0, 0, ""), new MenuButton(397, 432, 501, 473, 0, 0, ""),
        new MenuButton(9, 13, 102, 38, 0, 0, ""), new MenuButton(103, 13, 192, 38, 0, 0, ""),
        new MenuButton(193, 13, 281, 38, 0, 0, ""), new MenuButton(282, 13, 370, 38, 0, 0, ""),
        new MenuButton(371, 13, 462, 38, 0, 0, ""),
        new MenuButton(487, 380, 586, 413, 0, 0, ""), new MenuButton(285, 380, 382, 413, 0, 0, "")
    };

    /// <summary>
    /// Indexed by category, in the same order as the tabs.
    /// </summary>
    static readonly string[] CategoryPictures = { "amissle", "alaser", "aproj", "aequipt", "aammo" };
    static readonly string[] InventoryTitles = { "Missiles in Inventory", "Energy Weapons in Inventory",
        "Projectile Weapons in Inventory", "Equipment in Inventory", "Ammo in Inventory" };
    static readonly string[] SaleTitles = { "Missiles for Sale", "Energy Weapons for Sale",
        "Projectiles Weapons for Sale", "Equipment for Sale", "Ammo for Sale" };

    MercsArmsDealer(ShellMain shell) : base(shell, 49182) { }
}

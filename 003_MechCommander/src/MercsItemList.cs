/*
 * Shows one side of a deal as overlay text. Rebuild groups the backing items into one Row per id
 * and keeps the selection by id, then Draw replaces all earlier texts with a title, a header and
 * the rows. RowAt maps mouse positions back to row indexes using the same vertical layout that
 * Draw uses. Dispose destroys the texts.
 */
using System.Collections.Generic;
using UnityEngine;

// A titled item list with a Weapon/Equipment/Ammo, Qty or Tons and
// Price/unit or Price/ton header, and one row per item id, the selected row
// drawn in the highlight colour.

public sealed class MercsItemList : System.IDisposable
{
    /// <summary>
    /// Count is how many items share the id, and First is the first of them in list order.
    /// </summary>
    public sealed class Row
    {
        public int Id;
        public int Count;      // copies
        public int Price;      // item price, 10% up on the sale side
        public MercsItem First;
    }

    public const int Inventory = 0;
    public const int Sale = 1;

    const int RowWidth = 210;

    readonly ShellMain shell;
    readonly List<ShellImage> texts = new List<ShellImage>();
    readonly List<MercsItem> items;
    /// <summary>
    /// countRight and priceRight are right edges for right-aligned columns. They default to 100 and
    /// 160 past left, so an inventory box at 459 uses 559 and 619.
    /// </summary>
    readonly int side, left, countRight, priceRight;
    readonly int titleX, titleY, headY;
    readonly bool equipment, ammo;
    readonly string title;
    VfxFont font;

    // Default positions for the inventory and the for sale box.
    public MercsItemList(ShellMain shell, List<MercsItem> items, int side, string title,
        bool equipment, bool ammo, int top = 90)
        : this(shell, items, side, title, equipment, ammo,
            side == Inventory ? 459 : 252, side == Inventory ? 531 : 327, top) { }

    /// <summary>
    /// Rebuilt from the items on every Rebuild. Selected is an index into it, -1 for none.
    /// </summary>
    public readonly List<Row> Rows = new List<Row>();
    public int Selected = -1;

    public MercsItemList(ShellMain shell, List<MercsItem> items, int side, string title,
        bool equipment, bool ammo, int left, int titleX, int top,
        int countRight = -1, int priceRight = -1) {
        this.shell = shell; this.items = items; this.side = side;
        this.title = title; this.equipment = equipment; this.ammo = ammo;
        this.left = left;
        this.countRight = countRight >= 0 ? countRight : left + 100;
        this.priceRight = priceRight >= 0 ? priceRight : left + 160;
        this.titleX = titleX; titleY = top;
        font = MercsShell.Font(shell, 11);
        // The header sits two font heights below the title. With a height of 10 and a top of 90,
        // the header is at 110 and row 0 is at 120.
        headY = top + (font?.Height ?? 10) * 2;
        Rebuild();
    }

    public List<MercsItem> Items { get { return items; } }

    // Groups the items into rows by id, keeps the selection and redraws.
    public void Rebuild(int keep = -1) {
        // An explicit keep id wins. Otherwise the id of the currently selected row is kept.
        int selectedId = keep >= 0 ? keep : (Selected >= 0 && Selected < Rows.Count ? Rows[Selected].Id : -1);
        Rows.Clear();
        foreach (MercsItem i in items) {
            // A linear search per item groups items by id, so row order follows each id's first
            // appearance.
            Row row = Rows.Find(r => r.Id == i.Id);
            if (row != null) row.Count++;
            else Rows.Add(new Row { Id = i.Id, Count = 1, First = i, Price = side == Sale ? (int)(i.Price * 1.1) : i.Price });
        }
        // If the kept id no longer has any items, the selection becomes -1.
        Selected = selectedId >= 0 ? Rows.FindIndex(r => r.Id == selectedId) : -1;
        Draw();
    }

    void Draw() {
        Clear();
        if (font == null) return;
        byte[] black = MercsShell.Colors(22);
        byte[] blue = MercsShell.Colors(17);
        if (!string.IsNullOrEmpty(title))
            Add(titleX - font.TextWidth(title) / 2, titleY, title, blue);
        // An empty list shows only the title and "None", with no header.
        if (Rows.Count == 0) { Add(left, headY, "None", black); return; }
        Add(left, headY, ammo ? "Ammo" : equipment ? "Equipment" : "Weapon", blue);
        AddRight(countRight, headY, ammo ? "Tons" : "Qty", blue);
        AddRight(priceRight, headY, ammo ? "Price/ton" : "Price/unit", blue);
        for (int i = 0; i < Rows.Count; i++) {
            Row r = Rows[i];
            int y = font.Height * (i + 1) + headY;
            byte[] c = i == Selected ? blue : black;
            Add(left, y, Name(r.Id), c);
            AddRight(countRight, y, r.Count < 0 ? "Error!" : r.Count.ToString(), c);
            AddRight(priceRight, y, r.Price < 0 ? "Error!" : MercsFunds.Format(r.Price), c);
        }
    }

    string Name(int id) {
        if (equipment)
            return id >= 0 && id <= 11 ? MercsEquipment.Kinds[id].Name + ":" : "BAD EQUIP!! " + id;
        return id >= 0 && id < MercsData.Weapons.Length ? MercsData.Weapons[id].Name : "";
    }

    void Add(int x, int y, string text, byte[] colors) {
        texts.Add(ShellText.AddOverlayText(font, x, y, text, colors));
    }
    void AddRight(int x, int y, string text, byte[] colors) { Add(x - font.TextWidth(text), y, text, colors); }

    // What is under the mouse, -1 if none.

    public int RowAt(int x, int y) {
        // With no font, nothing is drawn and no row is ever hit.
        if (font == null || x < left || x >= left + RowWidth) return -1;
        for (int i = 0; i < Rows.Count; i++) {
            // Each band is 5 pixels taller than the row spacing, so bands overlap. The lower index
            // wins: with a height of 10, y = 132 is in row 0's band (120 to 134) before row 1's
            // (130 to 144).
            int ry = font.Height * (i + 1) + headY;
            if (y >= ry && y < ry + font.Height + 5) return i;
        }
        return -1;
    }

    public void Select(int row) { Selected = row; Draw(); }

    /// <summary>
    /// Returns null when nothing is selected or the index is out of range.
    /// </summary>
    public Row SelectedRow { get { return Selected < 0 || Selected >= Rows.Count ? null : Rows[Selected]; } }

    /// <summary>
    /// Destroys every overlay this list created, so Draw and Dispose leave no stale text.
    /// </summary>
    void Clear() {
        foreach (ShellImage t in texts)
            if (t != null) Object.Destroy(t.gameObject);
        texts.Clear();
    }

    public void Dispose() { Clear(); }
}

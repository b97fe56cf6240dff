using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class I76BookmarkPad : I76Pad {

	protected const int Rows = 10;
	protected const int ListTop = 184;
	protected const int ButtonY = 420;
	protected const int ButtonX = 328;

	/// <summary>The top displayed row.</summary>
	protected int First;
	/// <summary>The entry whose caption the text line shows, or -1.</summary>
	protected int Selected = -1;
	protected readonly I76Pad.Entry Primary;
	protected readonly I76Pad.Entry CancelButton;
	/// <summary>The saved bookmarks.</summary>
	protected readonly List<I76Trip.Bookmark> Saved = I76Trip.Bookmarks();

	private readonly List<ShellImage> rows = new List<ShellImage>();

	protected I76BookmarkPad(ShellMain shell, int picture, string primary) : base(shell, picture) {
		Primary = Add(ButtonX, ButtonY, 3, () => primary, () => { }, 0);
		var font = I76Shell.Font(3);                // The two buttons share one baseline.
		// Cancel is placed 25 pixels after the primary label's width; with no font the width is
		// taken as 40.
		CancelButton = Add(ButtonX + (font?.TextWidth(primary) ?? 40) + 25, ButtonY, 3, () => "Cancel", () => { }, 0);
	}

	/// <summary>
	/// One row is the list font's height plus 8 pixels; with no font it is 10 + 8 = 18.
	/// </summary>
	protected int RowStep => (I76Shell.Font(2)?.Height ?? 10) + 8;

	/// <summary>Paint the visible rows at (188, 184)+i*RowStep, "> " before the live one.</summary>
	protected void DrawRows() {
		foreach (var item in rows) {
			if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		}
		rows.Clear();
		var font = I76Shell.Font(2);
		if (font == null) return;
		// At most Rows entries starting from First, and fewer at the end of the list.
		for (int row = 0; row < Rows && First + row < Saved.Count; row++) {
			var bookmark = Saved[First + row];
			string text = (First + row == Selected ? "> " : "") + $"Scene {bookmark.Mission}. {bookmark.Description}";
			rows.Add(ShellText.AddTo(
				Shell.View.MenuScreen, font, 188, ListTop + row * RowStep, text, ShellText.DefaultColors));
		}
	}

	protected override void Closed() {
		foreach (var item in rows) {
			if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		}
		rows.Clear();
	}

	/// <summary>The up arrow and the down arrow scroll the list; a click in the list area
	/// picks the row under it.</summary>
	protected bool ListClick(int x, int y) {
		if (201 < x && x < 221 && 158 < y && y < 176) First = Math.Max(0, First - 1);
		else if (201 < x && x < 221 && 413 < y && y < 430) First = Math.Min(Math.Max(0, Saved.Count - Rows), First + 1);
		else if (185 < x && x < 452 && 179 < y && y < 408) {
			// Integer division maps y to a row; y above ListTop gives a negative row, which is
			// refused below.
			int row = (y - ListTop) / RowStep;
			// A click below the last bookmark is consumed without changing the selection.
			if (row < 0 || First + row >= Saved.Count) return true;
			Selected = First + row;
			Picked(Saved[Selected]);
		} else return false;
		// Redrawn after any scroll or pick, so the "> " marker follows Selected.
		DrawRows();
		return true;
	}

	/// <summary>Called when a row is picked.</summary>
	protected virtual void Picked(I76Trip.Bookmark entry) { }
}

// ---------------------------------------------------------------------------

/// <summary>The save-bookmark pad: the next scene at (186,132), an editable name of up to
/// 32 characters at (275,132), the bookmark list, Save and Cancel.</summary>
public sealed class I76SaveBookmark : I76BookmarkPad {

	private readonly List<ShellImage> line = new List<ShellImage>();
	private bool editing;
	private string name = "";

	public I76SaveBookmark(ShellMain shell) : base(shell, 11, "Save") { }

	protected override void Build() { }

	protected override void Opened() {
		DrawRows();
		DrawLine();
	}

	/// <summary>The text line.  In edit mode the field is a live
	/// text-edit cursor instead.</summary>
	private void DrawLine() {
		foreach (var item in line) {
			if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		}
		line.Clear();
		var font = I76Shell.Font(3);
		if (font == null) return;
		line.Add(ShellText.AddTo(Shell.View.MenuScreen, font, 186, 132,
			$"Scene {I76Trip.NextMission}.", ShellText.DefaultColors));
		if (!editing && name.Length > 0) line.Add(
			ShellText.AddTo(Shell.View.MenuScreen, font, 275, 132, name, ShellText.DefaultColors));
	}

	protected override void Closed() {
		base.Closed();
		foreach (var item in line) {
			if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		}
	}

	/// <summary>A pick takes the entry's description as the name.</summary>
	protected override void Picked(I76Trip.Bookmark entry) {
		name = entry.Description;
		DrawLine();
	}

	protected override void Run() {
		// While the text edit runs, the pad ignores the mouse and Escape; the edit callback ends
		// edit mode.
		if (editing) return;
		var mouse = Shell.Mouse;
		if (mouse.LeftPressed) {
			if (183 < mouse.X && mouse.X < 454 && 127 < mouse.Y && mouse.Y < 150) {
				editing = true;
				DrawLine();
				ShellTextEdit.Begin(Shell, I76Shell.Font(3), 275, 132, name,
					ShellText.DefaultColors, 32, 190, (result, text) => {
						editing = false;
						// Only a result of 1 keeps the edited text; any other result leaves the
						// old name.
						if (result == 1) name = text ?? "";
						DrawLine();
					});
				return;
			}
			if (ListClick(mouse.X, mouse.Y)) return;
			var entry = Hit(mouse.X, mouse.Y);
			if (entry == Primary) Save();
			else if (entry == CancelButton) Leave(true);
		} else if (I76Pad.Escape) Go(0);
	}

	private void Leave(bool cancel) {
		// When credits were due at the end of the trip, the flag is cleared and the pad closes
		// instead of going to screen 0, whether saving or cancelling.
		if (I76Options.CreditsEndOfTrip) {
			I76Options.CreditsEndOfTrip = false;
			Close(true);
		}
		else if (cancel) Go(0);
		else Close(true);
	}

	private void Save() {
		if (name.Length == 0) return;                // Empty line, nothing takes it.
		// A bookmark with the same description counts as the same slot, so saving over it asks
		// first.
		var existing = Saved.Find((I76Trip.Bookmark e) => e.Description == name);
		if (existing == null) { I76Trip.Save(name, null); Leave(false); return; }
		ShellDialog.ShowMessage("Overwrite an existing bookmark?#Yes|No", result => {
			// Only answer 0 (Yes) overwrites; No leaves the pad open.
			if (result == 0) { I76Trip.Save(name, existing); Leave(false); }
		});
	}
}

// ---------------------------------------------------------------------------

/// <summary>The load-bookmark pad: the bookmark list, the picked entry's line, Load and Cancel.</summary>
public sealed class I76LoadBookmark : I76BookmarkPad {

	/// <summary>The entry that was chosen, read by the scene.</summary>
	public static I76Trip.Bookmark Chosen;

	private readonly List<ShellImage> line = new List<ShellImage>();

	public I76LoadBookmark(ShellMain shell) : base(shell, 12, "Load") { }

	protected override void Build() { }

	protected override void Opened() => DrawRows();

	/// <summary>The text line: "Scene <mission>." at (186,132) and the description
	/// at (275,132).</summary>
	protected override void Picked(I76Trip.Bookmark entry) {
		foreach (var item in line) {
			if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		}
		line.Clear();
		var font = I76Shell.Font(3);
		if (font == null) return;
		line.Add(ShellText.AddTo(Shell.View.MenuScreen, font, 186, 132,
			$"Scene {entry.Mission}.", ShellText.DefaultColors));
		line.Add(ShellText.AddTo(Shell.View.MenuScreen, font, 275, 132,
			entry.Description, ShellText.DefaultColors));
	}

	protected override void Closed() {
		base.Closed();
		foreach (var item in line) {
			if (item != null) UnityEngine.Object.Destroy(item.gameObject);
		}
	}

	protected override void Run() {
		var mouse = Shell.Mouse;
		if (mouse.LeftPressed) {
			if (ListClick(mouse.X, mouse.Y)) return;
			// Load does nothing until a row has been picked.
			if (Hit(mouse.X, mouse.Y) == Primary && Selected >= 0) {
				Chosen = Saved[Selected];
				// A load ends the trip, so the end-of-trip credits flag is cleared before closing.
				I76Options.CreditsEndOfTrip = false;
				Close(false);
				// A running screen is interrupted with the load message; with none, the message is
				// posted instead.
				if (Shell.CurrentScreen != null) Shell.CurrentScreen.Interrupt(I76Shell.Message(49181));
				else Shell.PostMessage(I76Shell.Message(49181), I76Shell.Message(49166));
			}
			else if (Hit(mouse.X, mouse.Y) == CancelButton) {
				if (I76Options.CreditsEndOfTrip) {
					I76Options.CreditsEndOfTrip = false;
					Close(true);
				}
				else Go(0);
			}
		} else if (I76Pad.Escape) { I76Options.CreditsEndOfTrip = false; Go(0); }
	}
}

// ---------------------------------------------------------------------------

/// <summary>The component catalogue: an empty record per type, the wheels, weapons and paints
/// of the archive's files, the engines, brakes and suspensions of COMPNENT.CDF, and the specials.</summary>
public static class I76Catalog {

	public const int Engine = 2, Suspension = 3, Brake = 4, Wheel = 5, Weapon = 7,
		Dropper = 8, Handgun = 9, Special = 13, Paint = 14, TopOnly = 11;

	public const string EmptyName = "EMPTY";

	/// <summary>The specials' names.</summary>
	public static readonly string[] SpecialNames = {
		"Radar Jammer", "NitrousOxide", "Blower", "X-Aust Brake", "Structo Bmpr",
		"Curb Feelers", "Mud Flaps", "Heated Seats", "Cup Holders" };

	/// <summary>A "past the end" sentinel.</summary>
	public static readonly Record PastEnd = new Record { MaxHealth = 0 };

	public sealed class Record {
		/// <summary>Wire record (84 bytes): NUL-terminated name[30], type, sub, two unknown ints,
		/// NUL-terminated code[13] and file[13], index, max health, float weight.</summary>
		public string Name = "", Code = "", File = "";
		public int Type, Sub, Index, MaxHealth = 1, Unknown26, Unknown2a;
		public float Weight;
		public bool Empty => Name == I76Catalog.EmptyName;

		public const int Size = 84;

		/// <summary>Write back in the same shape as Read.</summary>
		public void Write(byte[] data, int at) {
			// Clearing first leaves the unused tail of Name, Code and File zero, so a record read
			// back after Write yields the same strings.
			Array.Clear(data, at, Size);
			// Offsets follow Read: 30 name bytes, ints at 30, 34, 38 and 42, 13-byte texts at 46
			// and 59, ints at 72 and 76, the float at 80; 80 + 4 = Size.
			PutText(data, at, Name, 30);
			BitConverter.GetBytes(Type).CopyTo(data, at + 30);
			BitConverter.GetBytes(Sub).CopyTo(data, at + 34);
			BitConverter.GetBytes(Unknown26).CopyTo(data, at + 38);
			BitConverter.GetBytes(Unknown2a).CopyTo(data, at + 42);
			PutText(data, at + 46, Code, 13);
			PutText(data, at + 59, File, 13);
			BitConverter.GetBytes(Index).CopyTo(data, at + 72);
			BitConverter.GetBytes(MaxHealth).CopyTo(data, at + 76);
			BitConverter.GetBytes(Weight).CopyTo(data, at + 80);
		}

		public static Record Read(byte[] data, int at) => new Record {
			Name = Text(data, at, 30),
			Type = BitConverter.ToInt32(data, at + 30),
			Sub = BitConverter.ToInt32(data, at + 34),
			Unknown26 = BitConverter.ToInt32(data, at + 38),
			Unknown2a = BitConverter.ToInt32(data, at + 42),
			Code = Text(data, at + 46, 13),
			File = Text(data, at + 59, 13),
			Index = BitConverter.ToInt32(data, at + 72),
			MaxHealth = BitConverter.ToInt32(data, at + 76),
			Weight = BitConverter.ToSingle(data, at + 80),
		};
		public void CopyFrom(Record other) {
			Name = other.Name; Code = other.Code; File = other.File; Type = other.Type;
			Sub = other.Sub; Index = other.Index; MaxHealth = other.MaxHealth;
			Unknown26 = other.Unknown26; Unknown2a = other.Unknown2a; Weight = other.Weight;
		}
		public void StrncpyFile7(string src) => StrncpyFile(src, 7);
		public void StrncpyFile(string src, int count) {
			if (src == null) src = "";
			// Only the first count characters are replaced, and the old tail past count is kept.
			// With File "abcdefghij" and src "1234567", count 7 gives "1234567hij"; a src shorter
			// than count replaces the whole File.
			File = src.Length >= count ? src.Substring(0, count)
				+ (File.Length > count ? File.Substring(count) : "") : src;
		}
		public int Number {
			// Digits after the first three characters of Code, else of a File beginning "spc";
			// "spc03" gives 3. Anything unparseable gives 0.
			get { int value; return int.TryParse(Code.Length > 3 ? Code.Substring(3)
				: File.Length > 3 && File.StartsWith("spc") ? File.Substring(3) : "", out value) ? value : 0; }
		}
	}

	private static List<Record> records;
	/// <summary>The archive last opened; FollowGame drops it when the selected path changes.</summary>
	private static I76Zfs zfs;
	private static string zfsPath;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics() { records = null; zfs?.Dispose(); zfs = null; zfsPath = null; }

	/// <summary>Drop the archive and the catalogue when the selected archive's path changes.</summary>
	private static void FollowGame() {
		string path;
		// When the path cannot be resolved the current archive and catalogue stay as they are.
		try { path = I76Files.Zfs; } catch (ArgumentException) { return; }
		// Case-insensitive, so a path that differs only in case keeps the open archive and
		// catalogue.
		if (string.Equals(path, zfsPath, StringComparison.OrdinalIgnoreCase)) return;
		zfsPath = path;
		// The old archive is disposed before it is dropped, so no handle stays open on a file that
		// is no longer selected.
		zfs?.Dispose();
		zfs = null;                                    // Archive opens it fresh
		records = null;                                // rebuilt on the next Records
	}

	/// <summary>The selected archive, opened on demand.</summary>
	public static I76Zfs Archive {
		// A failed open is logged and leaves zfs null, so each later get tries again and the
		// catalogue holds only the EMPTY records.
		get { FollowGame(); if (zfs == null) try { zfs = new I76Zfs(I76Files.Zfs); }
				catch (Exception e) { Debug.LogError($"I76Catalog: {I76Files.Zfs} could not be opened: {e.Message}"); } return zfs; }
	}

	public static List<Record> Records {
		get { FollowGame(); if (records == null) Build(); return records; }
	}

	/// <summary>Rebuild the catalogue, copying the new records into the existing objects so that
	/// held references stay valid, and appending any extra ones.</summary>
	public static void Reload() {
		if (records == null) { Build(); return; }
		var old = records;
		Build();
		var fresh = records;
		// Existing objects take the new values in place, so references held elsewhere see the
		// rebuilt data; when the new list is shorter, the surplus old records stay as they were.
		for (int index = 0; index < fresh.Count && index < old.Count; index++) old[index].CopyFrom(fresh[index]);
		for (int index = old.Count; index < fresh.Count; index++) old.Add(fresh[index]);
		// Build replaced records, so the old list is put back to keep its identity.
		records = old;
	}

	/// <summary>The records of any of the given types.</summary>
	public static IEnumerable<Record> OfType(params int[] types) {
		foreach (var item in Records) if (Array.IndexOf(types, item.Type) >= 0) yield return item;
	}

	public static Record Empty(int type) {
		foreach (var item in Records) if (item.Type == type && item.Empty) return item;
		// A type with no EMPTY record in the catalogue gets a fresh record that is not added to
		// it.
		return new Record { Name = I76Catalog.EmptyName, Type = type };
	}

	/// <summary>The record of a type by its file, case-insensitive.</summary>
	public static Record ByFile(int type, string file) {
		foreach (var item in Records) if (item.Type == type && string.Equals(item.File, file, StringComparison.OrdinalIgnoreCase)) return item;
		return null;
	}

	public static Record Component(int type, int index) {
		// EMPTY records are skipped even when their Index matches; a missing component falls back
		// to that type's EMPTY record.
		foreach (var item in Records) if (item.Type == type && !item.Empty && item.Index == index) return item;
		return Empty(type);
	}

	// ---------------------------------------------------------------------------

	/// <summary>Build the catalogue: an empty record per type, then the archive's wheels, weapons,
	/// paints and components, then the specials.</summary>
	private static void Build() {
		// The archive is opened first: opening it on a newly selected game drops the catalogue.
		var zfs = Archive;
		// Records are appended in a fixed order: EMPTY records, wheels, weapons, paints,
		// components, specials. Empty(type) finds the EMPTY record first because of this.
		records = new List<Record>();
		// Every type starts with an EMPTY record.
		foreach (int type in new[] { Engine, Suspension, Brake, Wheel, Weapon, Dropper, Handgun,
				10, TopOnly, Special })
			records.Add(new Record { Name = I76Catalog.EmptyName, Type = type });
		if (zfs == null) return;
		// Wheels, weapons and paints from the archive's .WDF, .GDF and .VTF files, by name.
		var names = new List<string>(zfs.Names);
		// Sorting by name makes the record order stable from one archive listing to the next.
		names.Sort(StringComparer.OrdinalIgnoreCase);
		foreach (string name in names) if (name.ToLowerInvariant().EndsWith(".wdf")) WheelFile(name, zfs.Read(name));
		foreach (string name in names) if (name.ToLowerInvariant().EndsWith(".gdf")) WeaponFile(name, zfs.Read(name));
		foreach (string name in names) if (name.ToLowerInvariant().EndsWith(".vtf")) PaintFile(name, zfs.Read(name));
		// The archive read is passed straight through; Components returns at once on null data.
		Components(zfs.Read("compnent.cdf"));
		// The specials, spc01 onwards.
		for (int index = 0; index < SpecialNames.Length; index++)
			records.Add(new Record { Name = SpecialNames[index], Type = Special,
				File = $"spc{index + 1:00}" });
	}

	/// <summary>A wheel from a .WDF's WDFC chunk.</summary>
	private static void WheelFile(string file, byte[] data) {
		foreach ((string id, int at, int size) in Chunks(data)) {
			// Only the first WDFC chunk of at least 60 bytes counts; a file without one adds
			// nothing.
			if (id != "WDFC" || size < 60) continue;
			records.Add(new Record { Name = Text(data, at, 16), Type = I76Catalog.Wheel, MaxHealth = BitConverter.ToInt32(data, at + 40),
				Weight = BitConverter.ToSingle(data, at + 44) * 2, Code = Text(data, at + 52, 13), File = file });
			return;
		}
	}

	/// <summary>A handgun, weapon or dropper from a .GDF's GDFC chunk; the int at +16 picks
	/// the type.</summary>
	private static void WeaponFile(string file, byte[] data) {
		foreach ((string id, int at, int size) in Chunks(data)) {
			if (id != "GDFC" || size < 64) continue;
			int sub = BitConverter.ToInt32(data, at + 16);
			var record = new Record { Name = Text(data, at, 16), MaxHealth = BitConverter.ToInt32(data, at + 48),
				Weight = BitConverter.ToSingle(data, at + 52), Code = Text(data, at + 56, 13), File = file };
			// sub 1 is a handgun, 2 to 5 a weapon, 6 a dropper; any other value drops the file
			// without a record.
			if (sub == 1) { record.Type = Handgun; record.Sub = 10; }
			else if (sub >= 2 && sub <= 5) { record.Type = Weapon; record.Sub = BitConverter.ToInt32(data, at + 20) >= 100 ? TopOnly : 0; }
			else if (sub == 6) record.Type = Dropper;
			else return;
			records.Add(record);
			return;
		}
	}

	/// <summary>A paint store entry is one whole .VTF; its VTFC chunk holds the shown name
	/// at +13, 15 bytes.</summary>
	private static void PaintFile(string file, byte[] data) {
		foreach ((string id, int at, int end) in Chunks(data)) {
			if (id != "VTFC") continue;
			records.Add(new Record { Name = Text(data, at + 13, 15), Type = I76Catalog.Paint, File = file });
			return;
		}
	}

	/// <summary>The engines, brakes and suspensions from COMPNENT.CDF's ENGN, BRAK and SUSP
	/// chunks, named from its NTBL, BTBL and STBL tables.</summary>
	private static void Components(byte[] data) {
		if (data == null) return;
		// The name tables: NTBL, BTBL and STBL.
		var powerNames = new Dictionary<string, List<string>>();
		var tableCount = new Dictionary<string, int>();
		// The n-th ENGN/BRAK/SUSP chunk takes row n of its name table; only the first four of each count.
		var byType = new Dictionary<int, List<Record>>(); byType.Add(Engine, new List<Record>()); byType.Add(I76Catalog.Brake, new List<Record>()); byType.Add(I76Catalog.Suspension, new List<Record>());
		foreach ((string id, int at, int end) in Chunks(data)) {
			if (id == "NTBL" || id == "BTBL" || id == "STBL") {
				var list = new List<string>();
				int count = BitConverter.ToInt32(data, at);
				// Rows are 16 bytes each, after a 4-byte count.
				for (int row = 0; row < count; row++) list.Add(Text(data, at + 4 + row * 16, 16));
				powerNames[id] = list;
				continue;
			}
			int type = id == "ENGN" ? Engine : id == "BRAK" ? I76Catalog.Brake : id == "SUSP" ? I76Catalog.Suspension : 0;
			if (type == 0) continue;
			// used is this chunk's zero-based position among chunks with the same id, and it
			// becomes the record's Index.
			tableCount.TryGetValue(id, out int used); tableCount[id] = used + 1;
			// The fifth and later chunks of an id are counted but not added.
			if (used > 3) continue;
			// Shown name from the matching table, else the code.
			string table = id == "ENGN" ? "NTBL" : id == "BRAK" ? "BTBL" : "STBL";
			// Suspension records have their weight and code 4 bytes further in than engines and
			// brakes.
			int weightAt = type == I76Catalog.Suspension ? 12 : 8;
			int codeAt = type == I76Catalog.Suspension ? 16 : 12;
			string name = Text(data, at + codeAt, 14);
			// A name table that comes after its chunks, or is too short, leaves the code as the
			// shown name.
			byType[type].Add(new Record { Name = powerNames.TryGetValue(table, out var rows) && used < rows.Count
					? rows[used] : name,
				Type = type, Index = used, MaxHealth = BitConverter.ToInt32(data, at + 0),
				Weight = BitConverter.ToSingle(data, at + weightAt), Code = name, File = name });
		}
		// Engines, then brakes, then suspensions, whatever order the chunks came in.
		records.AddRange(byType[Engine]);
		records.AddRange(byType[I76Catalog.Brake]);
		records.AddRange(byType[I76Catalog.Suspension]);
	}

	/// <summary>The data's chunks, through I76Chunks.</summary>
	public static IEnumerable<(string id, int at, int size)> Chunks(byte[] data) => I76Chunks.Chunks(data);

	public static string Text(byte[] data, int at, int length) => I76Chunks.Text(data, at, length);

	/// <summary>Write text as at most length-1 ASCII bytes followed by a NUL.</summary>
	public static void PutText(byte[] data, int at, string text, int length) {
		byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text ?? "");
		// At most length-1 bytes are copied, so the NUL always lands inside the field; a 30-byte
		// name keeps 29 characters.
		int count = Math.Min(bytes.Length, length - 1);
		Array.Copy(bytes, 0, data, at, count);
		data[at + count] = 0;
	}
}

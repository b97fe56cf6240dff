using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The grey Win95-style right-click context menu of the shell. It is a tree of items and
/// submenus. When an item is chosen, its id goes to the command callback.
///
/// The item ids are the game's own menu resource ids.
/// </summary>
public sealed class ShellContextMenu : MonoBehaviour
{
	public const int NewAllegiance = 40001;
	public const int HallOfHonor = 40002;
	public const int FleeToWindows = 40003;
	public const int CockpitControls = 40011;
	public const int HelpContents = 40012;
	public const int QuickTips = 40050;
	public const int Keshik = 40082;
	public const int CombatVariables = 40084;
	public const int TechnicalHelp = 40085;
	public const int MoviePlayback = 40086;
	public const int Graphics = 40090;
	public const int Audio = 40091;
	public const int Gameplay = 40092;
	public const int ChangeGame = 40093;
	public const int VoiceEnabled = 40094;
	public const int VoiceRadioFilter = 40095;
	public const int VoiceSettings = 40098;
	public const int VoiceMic = 40100;   /// First of a run of input devices in the Microphone submenu.
	/// <summary>
	/// Ids 40100 to 40131 give 32 Microphone rows at most: the default device plus up to 31 named
	/// devices. DefineVoice stops adding devices at this limit.
	/// </summary>
	public const int VoiceMicLast = 40131;
	public const int I76Gameplay = 40140;
	public const int I76Exit = 40141;

	const float ShowDelay = 0.4f;	/// How long the cursor has to rest on a parent before its submenu opens.
	const int Border = 2;
	const int PadY = 3;
	/// <summary>
	/// CheckColumn and ArrowColumn are both 14. Layout adds ArrowColumn twice, so changing one of
	/// them without the other would shift the labels.
	/// </summary>
	const int CheckColumn = 14;	/// Tick/radio's column reserved on the left of every item.
	const int ArrowColumn = 14;	/// As on the right; real items' widths include both, so labels line up.
	const int SeparatorHeight = 7;

	/// <summary>Indices into the Win95 mini-palette: black, white, silver menu face,
	/// shadow grey, navy highlight.</summary>
	const int Win95Black = 0, Win95White = 1, Win95Face = 2, Win95Shadow = 3, Win95Highlight = 4;
	/// <summary>
	/// Every entry starts as opaque black, so index 0 and any unused index draw black. Only the
	/// four named slots are set to other colours.
	/// </summary>
	static Color32[] MakeWin95Palette()
	{
		Color32[] palette = new Color32[256];
		for (int i = 0; i < palette.Length; i++) palette[i] = new Color32(0, 0, 0, 0xFF);
		palette[Win95White] = new Color32(0xFF, 0xFF, 0xFF, 0xFF);
		palette[Win95Face] = new Color32(0xC0, 0xC0, 0xC0, 0xFF);
		palette[Win95Shadow] = new Color32(0x80, 0x80, 0x80, 0xFF);
		palette[Win95Highlight] = new Color32(0x00, 0x00, 0x80, 0xFF);
		return palette;
	}
	static readonly Color32[] Win95Palette = MakeWin95Palette();

	ShellView view;
	VfxFont font;
	System.Action<int> command;
	readonly Menu root = new Menu();
	readonly Dictionary<int, Item> byId = new Dictionary<int, Item>();
	/// <summary>
	/// The open menu at position i+1 is always a submenu of an item in the menu at position i.
	/// CloseDeepest pops from the end of this list.
	/// </summary>
	readonly List<Shown> open = new List<Shown>();	/// Open menus, root first.
	int itemHeight;
	int openedFrame = -1;	/// Frame of Show(); that frame's press and release are ignored.
	/// Draws with the Win95 palette and frame; otherwise with the shell's bevel and palette.
	bool win95;
	Shown pendingIn;
	int pendingItem = -1;
	float pendingAt;

	public static ShellContextMenu Current { get; private set; }
	public bool IsOpen { get { return open.Count > 0; } }
	public event System.Action Closed;

	public static ShellContextMenu Create(ShellView view, VfxFont font, System.Action<int> command, bool mercs = false)	/// mercs picks the Mercenaries' menu tree.
	{
		var go = new GameObject("Context Menu", typeof(RectTransform));
		var rect = (RectTransform)go.transform;
		rect.SetParent(view.Menus, false);
		rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;	/// Fill the view.
		rect.offsetMin = rect.offsetMax = Vector2.zero;
		var menu = go.AddComponent<ShellContextMenu>();
		menu.view = view;
		menu.font = font;
		menu.command = command;
		// Each row is the font height plus 3 pixels above and below. A 10-pixel font gives
		// 16-pixel rows.
		menu.itemHeight = font.Height + PadY * 2;
		menu.win95 = true;
		if (mercs) menu.DefineMercs(); else menu.Define();
		Current = menu;
		return menu;
	}

	/// <summary>I-76's right-click menu. It uses the shell's bevel and palette instead of
	/// Win95's, and has only Change Game, Gameplay and Exit.</summary>
	public static ShellContextMenu CreateI76(ShellView view, VfxFont font, System.Action<int> command)
	{
		// Create builds the full MechWarrior tree first. Clearing byId along with the items stops
		// SetEnabled and SetChecked from reaching ids that are no longer in the menu.
		var menu = Create(view, font, command);
		menu.win95 = false;
		menu.root.items.Clear();
		menu.byId.Clear();
		menu.Add(menu.root, "Change &Game...", ChangeGame);
		menu.Add(menu.root, "&Gameplay...", I76Gameplay);
		menu.Add(menu.root, "E&xit", I76Exit);
		return menu;
	}
	/// <summary>The MechWarrior 2 menu tree: Clan, Options, Voice and Help. Options and
	/// the Clan screens start greyed out until SetShellEnabled.</summary>
	void Define()
	{
		var clan = Add(root, "&Clan");
		Add(clan, "&New Allegiance", NewAllegiance, false);
		Add(clan, "&Hall of Honor", HallOfHonor, false);
		Add(clan, "&QuickTips", QuickTips, true, true);
		AddSeparator(clan);
		Add(clan, "Change &Game...", ChangeGame);
		Add(clan, "&Flee to Windows", FleeToWindows);

		/// Options starts greyed out; SetShellEnabled enables it.
		var options = Add(root, "&Options", false);
		Add(options, "Combat &Variables...", CombatVariables, false);
		Add(options, "Cock&pit Controls...", CockpitControls, false);
		Add(options, "&Movie Playback...", MoviePlayback, false);
		Add(options, "&Graphics...", Graphics, false);
		Add(options, "&Audio...", Audio, false);
		Add(options, "&Gameplay...", Gameplay, false);
		DefineVoice();
		var help = Add(root, "&Help");
		Add(help, "&Codes and Procedures", HelpContents);
		Add(help, "&Technical Help", TechnicalHelp, true, false);
		AddSeparator(help);
		Add(help, "The &Keshik", Keshik, false);
	}

	/// <summary>The Mercenaries' menu tree: Mercenary, Options, Voice and Help, all
	/// enabled.</summary>
	void DefineMercs()
	{
		var merc = Add(root, "&Mercenary");
		Add(merc, "&New Mercenary", NewAllegiance);
		Add(merc, "&Merc Lords", 40089);
		Add(merc, "&Save/Load Game", 40087);
		AddSeparator(merc);
		Add(merc, "Change &Game...", ChangeGame);
		Add(merc, "&Flee to Windows", FleeToWindows);

		var options = Add(root, "&Options");
		Add(options, "Combat &Variables...", CombatVariables);
		Add(options, "Cock&pit Controls...", CockpitControls);
		Add(options, "&Movie Playback...", MoviePlayback);
		Add(options, "&Graphics...", Graphics);
		Add(options, "&Audio...", Audio);
		Add(options, "&Gameplay...", Gameplay);
		DefineVoice();
		var help = Add(root, "&Help");
		Add(help, "&Technical Help", TechnicalHelp);
		AddSeparator(help);
		Add(help, "The &First Circuit", Keshik);
	}

	/// <summary>The device names behind the Microphone items: entry i belongs to id
	/// VoiceMic + i, and entry 0 is the system default device.</summary>
	public static readonly List<string> MicNames = new List<string>();

	/// <summary>The Voice submenu: enable, radio filter, one Microphone row per input
	/// device (the configured one checked) and the settings dialog.</summary>
	void DefineVoice()
	{
		var voice = VoiceConfig.Live;
		var talk = Add(root, "&Voice");
		Add(talk, "Voice &Enabled", VoiceEnabled, true, voice.enabled);
		Add(talk, "&Radio Filter", VoiceRadioFilter, true, voice.radioFilter);
		AddSeparator(talk);
		var mic = Add(talk, "&Microphone");
		MicNames.Clear();
		MicNames.Add("");	/// Item 0 is the system default device.
		foreach (var device in VoiceComms.InputDevices())
			if (!string.IsNullOrEmpty(device) && !MicNames.Contains(device) && VoiceMic + MicNames.Count <= VoiceMicLast)
				MicNames.Add(device);
		for (int i = 0; i < MicNames.Count; i++)
			Add(mic, i == 0 ? "&Default" : MicNames[i].Replace("&", ""),	/// Ampersands in device names would read as accelerators.
				VoiceMic + i, true, MicNames[i] == (voice.inputDevice ?? ""));
		Add(talk, "Voice &Settings...", VoiceSettings);
	}

	static Menu Add(Menu parent, string label, bool enabled = true)
	{
		var menu = new Menu();
		parent.items.Add(new Item { label = label, enabled = enabled, submenu = menu });
		return menu;
	}

	void Add(Menu menu, string label, int id, bool enabled = true, bool check = false)
	{
		var item = new Item { label = label, id = id, enabled = enabled, check = check };
		menu.items.Add(item);
		byId[id] = item;
	}

	static void AddSeparator(Menu menu)
	{
		menu.items.Add(new Item { separator = true, enabled = false });
	}

	/// <summary>Enable or grey the Options submenu and the screen items that only work
	/// in the shell, in both trees. When enabling, QuickTips takes the given check.</summary>
	public void SetShellEnabled(bool enabled, bool quickTips)
	{
		// This index assumes Options stays the second root item in both Define and DefineMercs.
		root.items[1].enabled = enabled;	/// "&Options" is item 1 in both trees.
		// Ids missing from the current tree are skipped by TryGetValue, and repeated ids just set
		// the same flag twice.
		int[] generic = { NewAllegiance, HallOfHonor, QuickTips, CombatVariables, CockpitControls, MoviePlayback, Graphics, Audio, Gameplay, Keshik, NewAllegiance, 40089, 40087, CombatVariables, CockpitControls, MoviePlayback, Graphics };
		foreach (var id in generic) { Item item; if (byId.TryGetValue(id, out item)) item.enabled = enabled; }
		Item mode;
		// Disabling leaves the QuickTips check as it was; only enabling applies the new value.
		if (enabled && byId.TryGetValue(QuickTips, out mode)) mode.check = quickTips;
	}

	public void SetEnabled(int id, bool enabled)
	{
		Item item;
		if (byId.TryGetValue(id, out item)) item.enabled = enabled;
	}

	public void SetChecked(int id, bool check)
	{
		Item item;
		if (byId.TryGetValue(id, out item)) item.check = check;
	}

	/// <summary>Open the root menu at a view position, kept inside the 640x480 view.</summary>
	public void Show(int x, int y)
	{
		CloseAll();

		var shown = Layout(root);
		// If the menu would run past the right or bottom edge, it opens to the left of or above
		// the point instead. For example, x = 600 with width 100 opens at x = 500. The clamp then
		// keeps it on screen when even the flipped position does not fit.
		shown.x = x + shown.width > 640 ? x - shown.width : x;
		shown.y = y + shown.height > 480 ? y - shown.height : y;
		shown.x = Mathf.Clamp(shown.x, 0, Mathf.Max(0, 640 - shown.width));
		shown.y = Mathf.Clamp(shown.y, 0, Mathf.Max(0, 480 - shown.height));
		open.Add(shown);
		Draw(shown);

		/// A press or release in the frame the menu opened belongs to the click that opened it.
		openedFrame = Time.frameCount;
	}

	/// <summary>Close everything (a Cancel, or a click anywhere else).</summary>
	public void CloseAll()
	{
		if (open.Count == 0) return;
		while (open.Count > 0) CloseDeepest();
		pendingIn = null;
		if (Closed != null) Closed();
	}

	void CloseDeepest()
	{
		var shown = open[open.Count - 1];
		open.RemoveAt(open.Count - 1);
		if (shown.image != null) Destroy(shown.image.gameObject);
	}

	void CloseBelow(int level)
	{
		/// Everything deeper than the given level is closed.
		while (open.Count > level + 1) CloseDeepest();
	}

	void OpenSubmenu(int level, int index, bool selectFirst)
	{
		var shown = open[level];
		var item = shown.menu.items[index];
		if (item.submenu == null || !item.enabled) return;
		// If the same submenu is already the next level, it is kept open. Keyboard entry then only
		// moves the selection to its first item.
		if (open.Count > level + 1 && open[level + 1].menu == item.submenu)
		{
			if (selectFirst) SetHot(open[level + 1], Next(open[level + 1], -1, 1));
			return;
		}
		CloseBelow(level);
		var child = Layout(item.submenu);
		int itemTop = shown.y + shown.tops[index];
		// The child overlaps the parent by Border so their frames meet. If it would leave the
		// right edge, it flips to the parent's left side.
		child.x = shown.x + shown.width - Border;
		if (child.x + child.width > 640) child.x = shown.x - child.width + Border;
		child.y = itemTop - Border;
		// A child that would run off the bottom is pushed up, not flipped. The Max calls then pin
		// it to the top-left corner.
		if (child.y + child.height > 480) child.y = 480 - child.height;
		child.x = Mathf.Max(0, child.x);
		child.y = Mathf.Max(0, child.y);
		child.parentItem = index;
		if (selectFirst) child.hot = Next(child, -1, 1);
		open.Add(child);
		Draw(child);
	}

	void Choose(int level, int index, bool fromKeyboard)
	{
		var item = open[level].menu.items[index];
		if (item.separator || !item.enabled) return;
		if (item.submenu != null)
		{
			OpenSubmenu(level, index, fromKeyboard);
			return;
		}
		int id = item.id;
		// The menu is closed before the command runs, so the callback sees IsOpen as false and may
		// call Show again.
		CloseAll();
		if (command != null) command(id);
	}

	void Update()
	{
		if (!IsOpen) return;
		var mouse = Mouse.current;
		if (mouse != null) HandleMouse(mouse);
		// IsOpen is checked again because HandleMouse may have closed everything.
		if (IsOpen && CheatCodes.GameKeyboard != null) HandleKeyboard(CheatCodes.GameKeyboard);
	}

	void HandleMouse(Mouse mouse)
	{
		var position = view.ToShell(mouse.position.ReadValue());
		int level = -1, index = -1;
		// Menus are searched deepest first because a submenu can overlap its parent.
		for (int i = open.Count - 1; i >= 0; i--)
			if (open[i].Contains(position)) { level = i; index = open[i].ItemAt(position); break; }

		bool pressed = (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame) && Time.frameCount != openedFrame;
		bool released = (mouse.leftButton.wasReleasedThisFrame || mouse.rightButton.wasReleasedThisFrame) && Time.frameCount != openedFrame;
		if (pressed && level < 0) { CloseAll(); return; }	/// Anywhere else, and no command.

		var deepest = open[open.Count - 1];
		if (level < 0)
		{
			if (deepest.hot >= 0) SetHot(deepest, -1);	/// Over no menu, nothing is active; the cursor may be mid-way back to the parent.
		}
		else
		{
			var shown = open[level];
			// While the cursor is in a submenu, each ancestor's highlight goes back to the item
			// that opened the next level, and any hover timer pending on an ancestor is cancelled.
			for (int i = 0; i < level; i++)
			{
				SetHot(open[i], open[i + 1].parentItem);
				if (pendingIn == open[i]) pendingIn = null;
			}
			if (index != shown.hot && index >= 0)
			{
				SetHot(shown, index);
				var item = shown.menu.items[index];
				// && binds tighter than ||. The timer starts for an enabled submenu item, or
				// whenever a deeper menu is open, so that menu closes after the delay.
				if (item.submenu != null && item.enabled || open.Count > level + 1)
				{
					pendingIn = shown;
					pendingItem = index;
					pendingAt = Time.unscaledTime + ShowDelay;
				}
			}
			// A press opens a submenu at once, without waiting for the hover delay.
			if (pressed && index >= 0 && shown.menu.items[index].submenu != null) OpenSubmenu(level, index, false);
			// A release chooses the item. On a submenu item this opens the submenu, because Choose
			// hands it to OpenSubmenu.
			if (released && index >= 0) { Choose(level, index, false); return; }
		}

		if (pendingIn != null && Time.unscaledTime >= pendingAt)
		{
			int level2 = open.IndexOf(pendingIn);
			// The delayed action runs only if the same item is still highlighted when the time is
			// up.
			if (level2 >= 0 && pendingIn.hot == pendingItem)
			{
				var item = pendingIn.menu.items[pendingItem];
				if (item.submenu != null && item.enabled) OpenSubmenu(level2, pendingItem, false);
				else CloseBelow(level2);
			}
			pendingIn = null;
		}
	}

	void HandleKeyboard(Keyboard keyboard)
	{
		int level = open.Count - 1;
		var shown = open[level];

		if (keyboard.escapeKey.wasPressedThisFrame)
		{
			if (open.Count == 1) CloseAll(); else CloseDeepest();	/// Escape closes one level.
			return;
		}
		if (keyboard.leftAltKey.wasPressedThisFrame || keyboard.rightAltKey.wasPressedThisFrame || keyboard.f10Key.wasPressedThisFrame)
		{
			CloseAll();
			return;
		}
		if (keyboard.downArrowKey.wasPressedThisFrame) { SetHot(shown, Next(shown, shown.hot, 1)); return; }
		if (keyboard.upArrowKey.wasPressedThisFrame) { SetHot(shown, Next(shown, shown.hot, -1)); return; }
		if (keyboard.rightArrowKey.wasPressedThisFrame)
		{
			if (shown.hot >= 0) OpenSubmenu(level, shown.hot, true);
			return;
		}
		if (keyboard.leftArrowKey.wasPressedThisFrame)
		{
			if (open.Count > 1) CloseDeepest();
			return;
		}
		if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
		{
			if (shown.hot >= 0) Choose(level, shown.hot, true);
			return;
		}
		// Only the letters A to Z act as mnemonics.
		for (var key = Key.A; key <= Key.Z; key++)
			if (keyboard[key].wasPressedThisFrame) { Mnemonic(level, (char)('a' + (key - Key.A))); return; }
	}

	void Mnemonic(int level, char letter)
	{
		var shown = open[level];
		var matching = new List<int>();
		for (int i = 0; i < shown.menu.items.Count; i++)
		{
			var item = shown.menu.items[i];
			if (!item.separator && ShellChrome.MnemonicKey(item.label) == letter) matching.Add(i);
		}
		// A single match is chosen at once. With several matches, each press moves to the next one
		// after the current item, wrapping back to the first.
		if (matching.Count == 1) { SetHot(shown, matching[0]); Choose(level, matching[0], true); return; }
		if (matching.Count > 1)
		{
			int next = matching.FindIndex(i => i > shown.hot);
			SetHot(shown, matching[next >= 0 ? next : 0]);
		}
	}

	static int Next(Shown menu, int index, int step)
	{
		int count = menu.menu.items.Count;
		for (int tries = 0; tries < count; tries++)
		{
			// Stepping back from -1 starts at the last item. Otherwise the index wraps, for
			// example index 0, step -1, count 5 gives ((-1 % 5) + 5) % 5 = 4.
			index = index < 0 && step < 0 ? count - 1 : ((index + step) % count + count) % count;
			if (!menu.menu.items[index].separator) return index;
		}
		return -1;	/// A menu of nothing but separators.
	}

	void SetHot(Shown menu, int index)
	{
		if (menu.hot == index) return;
		menu.hot = index;
		Draw(menu);
	}

	Shown Layout(Menu menu)
	{
		int textColumn = 0;
		// The width comes from the widest label: a 60-pixel label gives 2*2 + 14*2 + 60 = 92.
		foreach (var item in menu.items) if (!item.separator) textColumn = Mathf.Max(textColumn, ShellChrome.Width(font, item.label));
		var shown = new Shown { menu = menu, tops = new int[menu.items.Count] };
		int y = Border;
		for (int i = 0; i < menu.items.Count; i++)
		{
			shown.tops[i] = y;
			y += menu.items[i].separator ? SeparatorHeight : itemHeight;
		}
		shown.width = Border * 2 + ArrowColumn * 2 + textColumn;
		// Height is the top border, plus 7 for each separator and itemHeight for each other row,
		// plus the bottom border.
		shown.height = y + Border;
		return shown;
	}

	void Draw(Shown menu)
	{
		if (win95) { DrawWin95(menu); return; }
		var image = new VfxImage(menu.width, menu.height, 13);
		int width = menu.width, height = menu.height;
		ShellChrome.Bevel(image, 0, 0, width, height, false);
		for (int i = 0; i < menu.menu.items.Count; i++)
		{
			var item = menu.menu.items[i];
			int top = menu.tops[i];
			if (item.separator) { ShellChrome.Fill(image, Border + 1, top + PadY, width - Border * 2 - 2, 1, 10); continue; }
			bool hot = i == menu.hot;
			if (hot) ShellChrome.Fill(image, Border, top, width - Border * 2, itemHeight, 9);
			int color = item.enabled ? 1 : (hot ? 11 : 9);
			int textTop = top + PadY;
			if (item.check) ShellChrome.Pattern(image, ShellChrome.CheckRows, CheckColumn / 2 - 2, top + (itemHeight - 7) / 2, color);
			if (item.submenu != null) ShellChrome.Pattern(image, ShellChrome.ArrowRows, width - Border - ArrowColumn + CheckColumn / 2 - 2, top + (itemHeight - 7) / 2, color);
			ShellChrome.Label(image, font, item.label, Border + CheckColumn, textTop, color, false);
		}
		// Each redraw replaces the menu's image object, so only one image exists per open menu.
		if (menu.image != null) Destroy(menu.image.gameObject);
		menu.image = ShellImage.Add((RectTransform)transform, image, menu.x, menu.y, "Menu", null);
	}

	/// <summary>The Win95-style menu: a black and white frame, a silver face, a navy
	/// selection, and embossed grey text for disabled items that are not selected.</summary>
	void DrawWin95(Shown menu)
	{
		var image = new VfxImage(menu.width, menu.height, Win95Face);
		int width = menu.width, height = menu.height;
		ShellChrome.Frame(image, 0, 0, width, height, Win95Face, Win95Black);
		ShellChrome.Frame(image, 1, 1, width - 2, height - 2, Win95White, Win95Shadow);
		for (int i = 0; i < menu.menu.items.Count; i++)
		{
			var item = menu.menu.items[i];
			int top = menu.tops[i];
			if (item.separator)
			{
				ShellChrome.Fill(image, Border + 1, top + PadY - 1, width - Border * 2 - 2, 1, Win95Shadow);
				ShellChrome.Fill(image, Border + 1, top + PadY, width - Border * 2 - 2, 1, Win95White);
				continue;
			}
			bool selected = i == menu.hot;
			if (selected)
				ShellChrome.Fill(image, Border, top, width - Border * 2, itemHeight, Win95Highlight);
			if (!item.enabled && !selected)
				DrawItem(image, menu, item, top, 1, Win95White);
			DrawItem(image, menu, item, top, 0, !item.enabled ? Win95Shadow : (selected ? Win95White : Win95Black));
		}
		if (menu.image != null) Destroy(menu.image.gameObject);
		menu.image = ShellImage.Add((RectTransform)transform, image, menu.x, menu.y, "Menu", Win95Palette);
	}

	void DrawItem(VfxImage image, Shown menu, Item item, int top, int offset, int color)
	{
		int textTop = top + (itemHeight - 7) / 2 + offset;
		if (item.check) ShellChrome.Pattern(image, ShellChrome.CheckRows, CheckColumn / 2 - 2 + offset, textTop, color);
		if (item.submenu != null) ShellChrome.Pattern(image, ShellChrome.ArrowRows, menu.width - Border - ArrowColumn + CheckColumn / 2 - 2 + offset, textTop, color);
		ShellChrome.Label(image, font, item.label, Border + CheckColumn + offset, top + PadY + offset, color, true);
	}

	void OnDestroy() { if (Current == this) Current = null; }

	sealed class Item
	{
		public string label;
		public int id;
		public bool enabled = true;
		public bool check;
		public bool separator;
		public Menu submenu;
	}

	sealed class Menu { public readonly List<Item> items = new List<Item>(); }

	sealed class Shown
	{
		public Menu menu;
		public int x, y, width, height;
		public int[] tops;
		public int hot = -1;	/// The item the cursor currently rests on (and opened the child to its right).
		public int parentItem = -1;	/// Which item of the parent menu this submenu sits under.
		public ShellImage image;

		public bool Contains(Vector2Int p) { return p.x >= x && p.x < x + width && p.y >= y && p.y < y + height; }
		public int ItemAt(Vector2Int p)
		{
			if (!Contains(p)) return -1;
			for (int i = 0; i < menu.items.Count; i++)
			{
				// The last item's hit area reaches down to the bottom border.
				int bottom = i + 1 < tops.Length ? tops[i + 1] : height - Border;
				if (p.y - y >= tops[i] && p.y - y < bottom) return i;
			}
			return -1;
		}
	}
}

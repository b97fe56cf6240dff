/*
 * Runs the cockpit's in-game menus. FirstMenu builds six menu definitions (main, systems, command
 * computer, two star-mate order menus and the credit pages), lays them out, runs their root Init
 * callbacks and creates one Slot per menu id. Callers request opening or closing by id.
 * UpdateMenuKey turns input into one key code per frame in s_menuKey, and Draw runs UpdateMenus,
 * which applies pending slot changes and then draws and runs the first open menu in slot order.
 * Each menu keeps a stack of pages, and a page's State carries the pending open, commit or exit
 * action that every control on that page sees in the same frame.
 */
using System;
using System.Collections.Generic;

namespace Demech2
{
    public static class SimMenus
    {
        /// <summary>
        /// Indexed by menu id; ActivateMenu only reads ids 1 to 10. A null entry means that id has
        /// no menu, either because it was never built or because FirstMenu dropped it when its root
        /// was missing or an Init returned false.
        /// </summary>
        private static readonly Definition[] s_definitions = new Definition[10 + 1];
        /// <summary>
        /// FirstMenu adds one Slot per menu id in a fixed order. UpdateMenus and GetOpenMenu both
        /// scan in that order, so an earlier slot wins when more than one is open.
        /// </summary>
        private static readonly List<Slot> s_slots = new List<Slot>();
        /// <summary>
        /// ActivateMenu raises this and DeactivateMenu lowers it. RequestMenu refuses while it is
        /// nonzero, and Paused reports it.
        /// </summary>
        private static int s_openMenuCount;
        /// <summary>
        /// Key code for the current frame, written by UpdateMenuKey and read by RunMenuItems and
        /// every item runner. RunMenuItems may bump a digit code by one so that it matches a row
        /// index.
        /// </summary>
        private static int s_menuKey;
        /// <summary>
        /// Tick of the last menu activation or accepted modal key; hold-to-repeat in UpdateMenuKey
        /// measures from here.
        /// </summary>
        private static int s_repeatStart;
        /// <summary>
        /// Set only while Draw runs. The item runners draw through it, so they only work when
        /// called from inside Draw.
        /// </summary>
        private static ICockpitSurface CurrentHud;
        private const string AcceptText = "Accept (Esc to cancel)";
        /// <summary>
        /// SlotOrders clones this lazily from the starting orders. It holds the order text index
        /// shown for each star position.
        /// </summary>
        private static int[]? s_slotOrderState;
        private const string EscToExit = "(Esc to exit)";

        /// <summary>
        /// PausesGame is only tested on Definition.Flags and Dynamic only on Control.Flags, so the
        /// two are never read from the same field.
        /// </summary>
        private static class Flags
        {
            public const int PausesGame = 1;
            public const int Dynamic = 1;
            public const int ClampSelection = 2;
            public const int Bordered = 4;
            public const int StickyDots = 8;
            public const int PortraitGrid = 16;
            public const int Erase = 32;
        }

        private static int RealTicks => Host.Cockpit.RealTicks;

        /// <summary>
        /// True while any slot is activated, whether or not that menu takes gameplay input away.
        /// </summary>
        public static bool Paused => s_openMenuCount > 0;

        /// <summary>
        /// Unity calls this at subsystem registration, before scenes load. It empties the static
        /// slot list and open count at the start of each play session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(
            UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => FreeMenus();

        /// <summary>
        /// Must run before any request, because it rebuilds every definition and slot from scratch.
        /// Page Init callbacks run only here, so page contents, such as which star mates are
        /// listed, reflect game state at the time of this call.
        /// </summary>
        public static void FirstMenu()
        {
            // Deactivates open menus first, so gameplay input taken by a pausing menu is given
            // back before the definitions are replaced.
            FreeMenus();

            Array.Clear(s_definitions, 0, s_definitions.Length);
            // Resets the first eight per-position orders. Reading SlotOrders here also creates its
            // array on first use.
            Array.Copy(LanceMenu.startingOrders, SlotOrders, 8);

            BuildCommandMenus();
            BuildMainMenus();
            BuildDorcsMenu();

            // For each built definition, LayoutMenu runs first, then Init runs on the root and on
            // each subpage linked directly from a root row. Init on deeper pages is never called.
            for (int p_id = 0; p_id <= 10; p_id++)
            {
                Definition? def = s_definitions[p_id];
                if (def == null)
                {
                    continue;
                }
                bool init = false;
                LayoutMenu(def);
                Page? root = def.RootPage;
                if (root != null)
                {
                    init = true;
                    if (root.Init != null)
                    {
                        init &= root.Init(def, root);
                    }
                    // ItemCount is read after root.Init, which may shrink the page. For example,
                    // with no star mates the command computer root drops to two rows without
                    // subpages, so no point page Init runs from this loop.
                    for (int j = 0; j < root.ItemCount; j++)
                    {
                        Page? subpage = root.Items[j]?.Subpage;
                        if (subpage != null && subpage.Init != null)
                        {
                            init &= subpage.Init(def, subpage);
                        }
                    }
                }
                // A missing root or any false Init drops the whole menu. ActivateMenu then fails
                // for this id, and its slot never opens.
                if (!init)
                {
                    s_definitions[p_id] = null;
                }
            }

            // Slot order sets priority in UpdateMenus. A slot whose definition was dropped still
            // exists, but requests for it never open anything.
            int[] order = new int[] { 4, 5, 1, 7, 8, 3 };
            foreach (int id in order)
            {
                s_slots.Add(new Slot { Id = id });
            }
        }

        /// <summary>
        /// Leaves no slots at all, so RequestMenu and ToggleMenu fail until FirstMenu runs again.
        /// The open count is forced to zero after the deactivations.
        /// </summary>
        public static void FreeMenus()
        {
            foreach (Slot slot in s_slots)
            {
                if (slot.Definition != null)
                {
                    DeactivateMenu(slot);
                }
            }
            s_slots.Clear();
            s_openMenuCount = 0;
        }

        /// <summary>
        /// Linear search; returns null for ids FirstMenu did not add.
        /// </summary>
        private static Slot? FindMenuSlot(int p_id) =>
            s_slots.Find(s => s.Id == p_id);

        /// <summary>
        /// Only records the request; the menu opens on the next UpdateMenus. The request is refused
        /// while any menu is activated, or when the id has no slot.
        /// </summary>
        public static bool RequestMenu(int p_id)
        {
            if (s_openMenuCount != 0)
            {
                return false;
            }
            Slot? slot = FindMenuSlot(p_id);
            if (slot == null)
            {
                return false;
            }
            slot.Requested = 1;
            return true;
        }

        /// <summary>
        /// Returns true whenever the slot was closed, even if RequestMenu refused. An open slot
        /// gets a close request and false. Unknown ids read as closed.
        /// </summary>
        public static bool ToggleMenu(int p_id)
        {
            int state = GetMenuSlotState(p_id);
            switch (state)
            {
                case 0:
                    RequestMenu(p_id);
                    return true;
                case 1:
                    RequestMenuClose(p_id);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Like RequestMenu, this takes effect on the next UpdateMenus. Unknown ids are ignored.
        /// </summary>
        public static void RequestMenuClose(int p_id)
        {
            Slot? slot = FindMenuSlot(p_id);
            if (slot != null)
            {
                slot.Requested = 0;
            }
        }

        public static int GetMenuSlotState(int p_id) =>
            FindMenuSlot(p_id)?.State ?? 0;

        /// <summary>
        /// State 1 marks an activated slot. The first one in slot order is the menu that receives
        /// keys.
        /// </summary>
        private static Definition? GetOpenMenu() =>
            s_slots.Find(s => s.State == 1)?.Definition;

        public static bool AnyMenuOpen => GetOpenMenu() != null;

        /// <summary>
        /// RequestMenuClose skips ids without a slot. Slots 1 and 3 are not in this list and are
        /// left as they are.
        /// </summary>
        public static void CloseInGameMenus()
        {
            foreach (int id in new int[] { 6, 2, 4, 7, 8, 5 })
            {
                RequestMenuClose(id);
            }
        }

        /// <summary>
        /// FirstMenu calls this once per definition, before any Init. It rewrites the definition's
        /// rectangles and text positions in place into screen and frame coordinates.
        /// </summary>
        private static void LayoutMenu(Definition p_menu)
        {
            // The background id is offset by Art.g_artResolution before lookup; -1 means no
            // background.
            HudShape? background = p_menu.BackgroundId != -1 ? Art.Shape11(p_menu.BackgroundId + Art.g_artResolution) : null;
            if (background != null)
            {
                // ShapeBounds packs width in the upper 16 bits and height in the lower 16. Each
                // scale is Div16 of the shape size over the screen size, divided again by the
                // target's inclusive size. The background rectangle is then resized about its
                // center by these factors, before screen conversion.
                int bounds = ShapeBounds(background, 0);
                int scaleX = Fixed.Div16(
                    Fixed.Div16(bounds >> 16, ScreenScale.g_screenWidthMinus1 + 1),
                    p_menu.BackgroundTarget.X1 - p_menu.BackgroundTarget.X0 + 1);
                int scaleY = Fixed.Div16(
                    Fixed.Div16(bounds & 65535, ScreenScale.g_screenHeightMinus1 + 1),
                    p_menu.BackgroundTarget.Y1 - p_menu.BackgroundTarget.Y0 + 1);
                p_menu.BackgroundTarget = ScaleRectAboutCenter(p_menu.BackgroundTarget, scaleX, scaleY);
            }

            // lineY is the row step for LineCount rows plus two. The title is placed at textY,
            // while the cursor, item and control columns all start two steps down. TextOriginY
            // keeps the converted step, which RunMenuItems uses as the gap between rows.
            int lineY = Fixed.Div16(1L, p_menu.LineCount + 2);
            int textY = Fixed.Div16(lineY, 131072L);
            p_menu.Target = ScreenScale.ScaleRectToScreen(p_menu.Target);
            p_menu.BackgroundTarget = ScreenScale.ScaleRectToScreen(p_menu.BackgroundTarget);
            (p_menu.TextOriginX, p_menu.TextOriginY) = ScreenScale.ScalePointToFrame(p_menu.Target, 0, lineY);
            (p_menu.TitleX, p_menu.TitleY) = ScreenScale.ScalePointToFrame(p_menu.Target, p_menu.TitleX, textY);
            (p_menu.CursorX, p_menu.CursorY) = ScreenScale.ScalePointToFrame(p_menu.Target, p_menu.CursorX, lineY + lineY);
            (p_menu.ItemX, p_menu.ItemY) = ScreenScale.ScalePointToFrame(p_menu.Target, p_menu.ItemX, lineY + lineY);
            (p_menu.ControlX, p_menu.ControlY) = ScreenScale.ScalePointToFrame(p_menu.Target, p_menu.ControlX, lineY + lineY);

            // Slides the background horizontally so its left edge lines up with the pane's left
            // edge. offsetX is subtracted from both edges, so the width is unchanged.
            if ((p_menu.Flags & Flags.PortraitGrid) != 0)
            {
                int offsetX = p_menu.BackgroundTarget.X0 - p_menu.Target.X0;
                p_menu.BackgroundTarget.X0 -= offsetX;
                p_menu.BackgroundTarget.X1 -= offsetX;
            }
        }

        /// <summary>
        /// Reads a 32-bit offset from the frame table entry at 8 + 8 × frame, then the 32-bit
        /// bounds word that offset points to. Returns 0 when either read would fall outside the
        /// data or the offset is negative; callers then see zero width and height.
        /// </summary>
        private static int ShapeBounds(HudShape p_shape, int p_frame)
        {
            byte[] shapeData = p_shape.Data;
            int boundsOffset = 8 + (p_frame * 8);
            if (boundsOffset + 4 > shapeData.Length)
            {
                return 0;
            }
            int ofs = BitConverter.ToInt32(shapeData, boundsOffset);
            if (ofs < 0 || ofs + 4 > shapeData.Length)
            {
                return 0;
            }
            return BitConverter.ToInt32(shapeData, ofs);
        }

        /// <summary>
        /// Shift binds looser than +, so the center is X0 plus half the inclusive width. For
        /// example, X0 10 and X1 29 give (20 &gt;&gt; 1) + 10 = 20. Each edge's distance from the
        /// center is scaled, then added back.
        /// </summary>
        private static Pane ScaleRectAboutCenter(Pane p_src, int p_scaleX, int p_scaleY)
        {
            int centerX = ((p_src.X1 - p_src.X0 + 1 >> 1) + p_src.X0);
            int centerY = ((p_src.Y1 - p_src.Y0 + 1 >> 1) + p_src.Y0);
            return new Pane(
                Fixed.Mul16(p_src.X0 - centerX, p_scaleX) + centerX,
                Fixed.Mul16(p_src.Y0 - centerY, p_scaleY) + centerY,
                Fixed.Mul16(p_src.X1 - centerX, p_scaleX) + centerX,
                Fixed.Mul16(p_src.Y1 - centerY, p_scaleY) + centerY);
        }

        /// <summary>
        /// Always restarts the repeat timer and stores the looked-up definition, even when it is
        /// null. On success the page stack is reset to just the root; the root's State and Selected
        /// are left as they were.
        /// </summary>
        private static bool ActivateMenu(Slot p_slot)
        {
            s_repeatStart = RealTicks;
            Definition? def = p_slot.Id >= 1 && p_slot.Id <= 10 ? s_definitions[p_slot.Id] : null;
            p_slot.Definition = def;
            if (def == null)
            {
                return false;
            }
            def.PageDepth = 0;
            // RootPage is non-null here because FirstMenu drops any definition whose root is null.
            PushMenuPage(def, def.RootPage!);
            s_openMenuCount++;
            // A pausing menu takes gameplay input away until DeactivateMenu gives it back.
            if ((def.Flags & Flags.PausesGame) != 0)
            {
                InputMap.GameplayInputEnabled = false;
            }
            return true;
        }

        /// <summary>
        /// Callers invoke this only for a slot holding a definition, which ActivateMenu stores only
        /// on success. Each call therefore pairs with one successful activation.
        /// </summary>
        private static void DeactivateMenu(Slot p_slot)
        {
            Definition? def = p_slot.Definition;
            if (def != null && (def.Flags & Flags.PausesGame) != 0)
            {
                InputMap.GameplayInputEnabled = true;
            }
            p_slot.Definition = null;
            s_openMenuCount--;
        }

        /// <summary>
        /// Clears the key first, so a frame with no accepted input leaves s_menuKey at 0.
        /// Host.Input.BeginMenuKeys gates everything, and only an open menu gets keys. Direct
        /// presses come from Host.Input.MenuKeyPressed. Pausing menus also read InputMap actions,
        /// with axis repeat delayed from s_repeatStart.
        /// </summary>
        public static void UpdateMenuKey()
        {
            s_menuKey = 0;
            if (!Host.Input.BeginMenuKeys())
            {
                return;
            }

            Definition? menu = GetOpenMenu();
            if (menu == null)
            {
                return;
            }

            // A non-pausing menu, such as the systems menu built with only ClampSelection, gets
            // keys only from MenuKeyPressed and never from the InputMap fallbacks.
            bool modal = (menu.Flags & Flags.PausesGame) != 0;
            int key = Host.Input.MenuKeyPressed(modal);
            if (key != 0)
            {
                s_menuKey = key;
            }
            else if (modal)
            {
                if (InputMap.Get("menu.enter") != 0)
                {
                    s_menuKey = 13;
                }
                else if (InputMap.Get("menu.abort") != 0)
                {
                    s_menuKey = 27;
                }

                // Axis input repeats only after a wait since the last accepted key or activation:
                // more than 90 ticks for row movement, more than 45 for value changes. For
                // example, if this runs every tick and a menu opened at tick 1000, holding the
                // value axis gives its first step at tick 1046, then one every 46 ticks, because
                // each accepted key restarts the timer.
                int heldTicks = RealTicks - s_repeatStart;
                if (s_menuKey == 0 && heldTicks > 90)
                {
                    int item = InputMap.Get("menu.item");
                    if (item < 0)
                    {
                        s_menuKey = 198;
                    }
                    else if (item > 0)
                    {
                        s_menuKey = 199;
                    }
                }
                if (s_menuKey == 0 && heldTicks > 45)
                {
                    int value = InputMap.Get("menu.value");
                    if (value < 0)
                    {
                        s_menuKey = 201;
                    }
                    else if (value > 0)
                    {
                        s_menuKey = 32;
                    }
                }
            }

            // Restarting the timer after any accepted key keeps a held axis from firing again at
            // once. Both center actions are set to 1 at the same moment.
            if (s_menuKey != 0 && modal)
            {
                s_repeatStart = RealTicks;
                InputMap.Set("menu.item.center", 1);
                InputMap.Set("menu.value.center", 1);
            }
        }

        /// <summary>
        /// Each slot moves from State toward Requested. Opening needs ActivateMenu to succeed;
        /// otherwise State stays 0 and the request is retried on the next call. Closing always
        /// succeeds. The first open slot found is drawn and run, then the loop stops, so at most
        /// one menu runs per call and later slots are not updated in that call.
        /// </summary>
        public static void UpdateMenus(ICockpitSurface p_hud)
        {
            for (int i = 0; i < s_slots.Count; i++)
            {
                Slot slot = s_slots[i];
                int oldState = slot.State;
                int newState = slot.Requested;
                if (oldState != newState)
                {
                    if (newState == 1)
                    {
                        if (ActivateMenu(slot))
                        {
                            oldState = 1;
                        }
                    }
                    else if (newState == 0)
                    {
                        DeactivateMenu(slot);
                        oldState = 0;
                    }
                }
                slot.State = oldState;
                slot.Requested = newState;
                if (oldState == 1)
                {
                    if (DrawAndRunMenu(p_hud, slot.Definition!))
                    {
                        // Pages remain on the stack, so the menu stays open.
                        break;
                    }
                    // The root page was popped this frame. The zero request closes the slot on the
                    // next call.
                    slot.Requested = 0;
                    break;
                }
            }
        }

        /// <summary>
        /// Draw order is erase, background, border, then rows. Returns whether the page stack is
        /// still non-empty after the rows ran.
        /// </summary>
        private static bool DrawAndRunMenu(ICockpitSurface p_hud, Definition? p_menu)
        {
            if (p_menu == null)
            {
                return false;
            }
            if ((p_menu.Flags & Flags.Erase) != 0)
            {
                p_hud.Wipe(p_menu.Target, 0);
            }

            HudShape? background = p_menu.BackgroundId != -1
                ? Art.Shape11(p_menu.BackgroundId + Art.g_artResolution)
                : null;
            if (background != null)
            {
                p_hud.Shape(p_menu.BackgroundTarget, background, 0, 0, 0, -1);
            }
            if ((p_menu.Flags & Flags.Bordered) != 0)
            {
                Outline(p_hud, p_menu.Target, 1);
            }

            RunMenuItems(p_hud, p_menu);
            return p_menu.PageDepth != 0;
        }

        /// <summary>
        /// Coordinates are relative to the target pane, so the far edges sit at X1 − X0 and Y1 −
        /// Y0.
        /// </summary>
        private static void Outline(ICockpitSurface p_hud, Pane p_target, int p_color)
        {
            int width = p_target.X1 - p_target.X0;
            int height = p_target.Y1 - p_target.Y0;
            p_hud.Line(p_target, 0, 0, width, 0, p_color);
            p_hud.Line(p_target, width, 0, width, height, p_color);
            p_hud.Line(p_target, width, height, 0, height, p_color);
            p_hud.Line(p_target, 0, height, 0, 0, p_color);
        }

        /// <summary>
        /// Writes through ref into page.State, so the chosen action stays pending until
        /// RunMenuItems acts on it after drawing the rows. Moves are +1 or −1. Action 3 opens the
        /// row's subpage, 4 commits and leaves the page, and 5 leaves it so controls cancel. Enter
        /// on row types 1, 3 or 4 does nothing here.
        /// </summary>
        private static void ApplyMenuKey(int p_key, int p_itemType, ref int p_action, ref int p_move)
        {
            switch (p_key)
            {
                case 9:   // tab
                case 199: // menu.item +
                    p_move = 1;
                    return;
                case 198: // menu.item -
                case 521:
                    p_move = -1;
                    return;
                case 13: // enter / menu.enter
                    switch (p_itemType)
                    {
                        case 0:
                            p_action = 3;
                            return;
                        case 2:
                            p_action = 4;
                            return;
                        case 5:
                        case 6:
                            p_action = 5;
                            return;
                        default:
                            return;
                    }
                case 27: // esc / menu.abort
                    p_action = 5;
                    return;
            }
        }

        /// <summary>
        /// Runs one frame of the top page. On the first frame after a push, State only moves from 0
        /// to 1, and the rows then run with State 1 so controls load their values. On the next
        /// frame State moves from 1 to 2 and keys start to apply. Digits pick rows: '0' triggers
        /// the last accept or exit row, and other digits select the matching numbered row and act
        /// as Enter. After all rows draw and run, a pending action in State opens a subpage or pops
        /// this one.
        /// </summary>
        private static void RunMenuItems(ICockpitSurface p_hud, Definition p_menu)
        {
            // 16 stands for no label row; in that case every digit maps to row digit − 1.
            int subpageItem = 16;
            int move = 0;
            int item = 0;
            int number = 0;
            int cursor = 0;
            bool hasSubpage = false;
            VfxFont? font = Art.FontOf(p_menu.FontId + Art.g_artResolution);
            if (font == null)
            {
                return;
            }
            Page? page = PeekMenuPage(p_menu);
            if (page == null)
            {
                return;
            }

            Pane target = p_menu.Target;
            int selected = page.Selected;
            // numberOfDots ends as the last accept or exit row (type 2 or 6), or −1 when there is
            // none. Without such a row, hasSubpage is cleared and the digit range check counts
            // every row.
            int numberOfDots = -1;
            for (int iter = 0; iter < page.ItemCount; iter++)
            {
                if (page.Items[iter].Type == 2 || page.Items[iter].Type == 6)
                {
                    numberOfDots = iter;
                }
                if (page.Items[iter].Type == 3)
                {
                    subpageItem = iter;
                    hasSubpage = true;
                }
            }
            if (numberOfDots == -1)
            {
                hasSubpage = false;
            }

            if (page.State == 0) // NeedsActivated
            {
                page.State = 1; // NeedsInitialized
            }
            else
            {
                if (page.State == 1)
                {
                    page.State = 2; // Ready
                }
                // cursor is the key passed to ApplyMenuKey. A digit key is rewritten to Enter once
                // it picks a row.
                if (s_menuKey != 0)
                {
                    cursor = s_menuKey;
                    if (s_menuKey >= 48 && s_menuKey <= 57)
                    {
                        int jump = s_menuKey - 48;
                        if (jump == 0)
                        {
                            if (numberOfDots != -1)
                            {
                                selected = numberOfDots;
                                cursor = 13;
                            }
                        }
                        else if (jump >= 1 &&
                                 page.ItemCount - (hasSubpage ? 1 : 0) > jump)
                        {
                            // Digits above the last label row select one row further down and bump
                            // s_menuKey by one. Item runners compare s_menuKey − '1' with their
                            // row, so the bump makes them match the chosen row. On an orders page
                            // (label at row 0, seven rows), '1' passes 7 − 1 > 1, selects row 1
                            // and turns s_menuKey into '2'. RunMenuStatus on row 1 then sees 50 −
                            // 49 = 1 and calls Set, while Enter on that type 5 row also exits the
                            // page.
                            if (jump <= subpageItem)
                            {
                                selected = jump - 1;
                            }
                            else
                            {
                                selected = jump;
                                s_menuKey++;
                                if (s_menuKey > 57)
                                {
                                    s_menuKey = 48;
                                }
                            }
                            cursor = 13;
                        }
                    }
                    // For example, Enter on a submenu row (type 0) stores 3 in page.State, which
                    // opens the subpage after the rows are drawn.
                    ApplyMenuKey(cursor, page.Items[selected].Type, ref page.State, ref move);
                    if (move != 0)
                    {
                        // Wraps in both directions: with 7 rows, moving −1 from row 0 gives (7 + 0
                        // − 1) % 7 = 6.
                        selected = (page.ItemCount + selected + move) % page.ItemCount;
                    }
                    if (page.Selected != selected && p_menu.MoveSound != -1)
                    {
                        EffectSound.PlayMenuSound(Host.Anim.MapSoundId(p_menu.MoveSound));
                    }
                }
            }
            // A selected label row is skipped in the last move direction, or forward when nothing
            // moved. A digit still in s_menuKey is bumped again to keep it matching the new row,
            // and the key is reapplied for that row's type.
            if (move == 0)
            {
                move = 1;
            }
            if (page.Items[selected].Type == 3)
            {
                selected = (page.ItemCount + selected + move) % page.ItemCount;
                if (s_menuKey >= 48 && s_menuKey <= 57)
                {
                    s_menuKey++;
                    if (s_menuKey > 57)
                    {
                        s_menuKey = 48;
                    }
                    ApplyMenuKey(cursor, page.Items[selected].Type, ref page.State, ref move);
                    if (move == 0)
                    {
                        move = 1;
                    }
                }
            }

            page.Selected = selected;

            int[] colors = Art.g_textColors;
            // Slot 14 of the shared text color table carries the menu color while this menu draws.
            // It is set back to 14 after the rows.
            colors[14] = p_menu.Color;
            int titleX = p_menu.TitleX;
            int titleY = p_menu.TitleY;
            if (page.Title != null)
            {
                p_hud.String(target, titleX, titleY, font, page.Title, colors);
                // Bordered menus underline the title across the whole pane. Others underline just
                // the title's summed character widths.
                if ((p_menu.Flags & Flags.Bordered) != 0)
                {
                    p_hud.Line(target, 0, titleY + font.Height, target.X1 - target.X0, titleY + font.Height, 1);
                }
                else
                {
                    int length = 0;
                    foreach (char ch in page.Title)
                    {
                        length += font.CharacterWidth(ch);
                    }
                    p_hud.Line(target, titleX, titleY + font.Height, titleX + length - 1, titleY + font.Height, 1);
                }
            }

            int itemX = p_menu.ItemX;
            int itemY = p_menu.ItemY;
            int controlX = p_menu.ControlX;
            int controlY = p_menu.ControlY;
            // The cursor shape is centered on the text line, half a font height below the row's
            // top.
            int cursorY = p_menu.CursorY + font.Height / 2;
            // Row text starts after room for a two-digit number and a dot.
            int digitWidth = font.CharacterWidth('0') * 2 + font.CharacterWidth('.');

            for (int row = 0; row < page.ItemCount; row++)
            {
                colors[14] = selected == row ? p_menu.HighlightColor : p_menu.Color;
                Item rowItem = page.Items[row];
                // Without StickyDots, the accept or exit row is pushed down to the last line. On
                // the systems page (LineCount 6, exit at row 4), the extra gap is (6 − 4 − 1) = 1
                // row step. The command menus set StickyDots, so their exit row follows directly.
                if ((p_menu.Flags & Flags.StickyDots) == 0 && numberOfDots == row)
                {
                    item += (p_menu.LineCount - row - 1) * p_menu.TextOriginY;
                }
                // item is 0 for the first row, so row 0 sits at ItemY. Each later row adds one
                // step plus any gap added above, and that gap carries to every row after it.
                itemY += item;
                controlY += item;
                cursorY += item;
                item = p_menu.TextOriginY;

                HudShape? cursorShape = p_menu.CursorShapeId != -1 ? Art.Shape11(p_menu.CursorShapeId + Art.g_artResolution) : null;
                if (selected == row && cursorShape != null)
                {
                    p_hud.Shape(target, cursorShape, 0, p_menu.CursorX, cursorY, -1);
                }
                if (rowItem.Type != 3)
                {
                    // Numbers skip label rows, and the accept or exit row shows 0, matching the
                    // digit keys. For example, the systems rows read 1 to 4 and its exit row reads
                    // 0.
                    number = numberOfDots == row ? 0 : number + 1;
                    p_hud.String(target, itemX, itemY, font, number.ToString(), colors);
                }
                if (rowItem.Text != null)
                {
                    p_hud.String(target, itemX + digitWidth, itemY, font, rowItem.Text, colors);
                }
                // Runners see page.State before the action below is applied. In a commit or exit
                // frame, every control on the page therefore gets Set or Cancel through
                // RunControlState.
                rowItem.Run?.Invoke(p_menu, rowItem.Control, row, controlX, controlY, page);
            }

            colors[14] = 14;
            // Actions run only after drawing. A pushed subpage starts its own State cycle on the
            // next frame. Popping resets this page to State 0 and row 0, so it starts fresh when
            // shown again. Popping the root leaves depth 0, and DrawAndRunMenu then reports the
            // menu as finished.
            switch (page.State)
            {
                case 3: // HandleKey
                    page.State = 2;
                    Page? subpage = page.Items[selected].Subpage;
                    if (subpage != null)
                    {
                        PushMenuPage(p_menu, subpage);
                        if (p_menu.OpenSound != -1)
                        {
                            EffectSound.PlayMenuSound(Host.Anim.MapSoundId(p_menu.OpenSound));
                        }
                    }
                    break;
                case 4: // HandleActivate
                case 5: // HandleExit
                    page.State = 0;
                    page.Selected = 0;
                    PopMenuPage(p_menu);
                    break;
            }
        }

        /// <summary>
        /// Returns null when the stack is empty.
        /// </summary>
        private static Page? PeekMenuPage(Definition p_menu) =>
            p_menu.PageDepth <= 0 ? null : p_menu.PageStack[p_menu.PageDepth - 1];

        /// <summary>
        /// Pushes beyond eight pages are ignored.
        /// </summary>
        private static void PushMenuPage(Definition p_menu, Page p_page)
        {
            if (p_menu.PageDepth < 8)
            {
                p_menu.PageStack[p_menu.PageDepth++] = p_page;
            }
        }

        /// <summary>
        /// Popping an empty stack does nothing.
        /// </summary>
        private static void PopMenuPage(Definition p_menu)
        {
            if (p_menu.PageDepth > 0)
            {
                p_menu.PageDepth--;
            }
        }

        /// <summary>
        /// Shared page-state handling for controls. On the first frame after a push it runs Init
        /// and loads Value from Get (0 without Get), overwriting the caller's value. On commit it
        /// calls Set with the current value; on exit it calls Cancel. Returns false in those two
        /// cases, which callers use to skip Preview.
        /// </summary>
        private static bool RunControlState(Control p_control, Page p_page, ref int p_value)
        {
            switch (p_page.State)
            {
                case 1: // NeedsInitialized
                    p_control.Init?.Invoke(p_page, p_control);
                    p_control.Value = p_control.Get != null ? p_control.Get(p_control.Arg) : 0;
                    p_value = p_control.Value;
                    break;
                case 4:
                    p_control.Set?.Invoke(p_control.Arg, p_value);
                    return false;
                case 5:
                    p_control.Cancel?.Invoke(p_control.Arg);
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Shows a read-only status text chosen from Data by value. With empty Data, as on order
        /// and formation rows, only the row's own text shows. For type 5 rows, Set fires only when
        /// s_menuKey is the digit mapped to this row, not on a plain Enter.
        /// </summary>
        private static void RunMenuStatus(Definition p_menu, Control? p_control, int p_index, int p_x, int p_y, Page p_page)
        {
            if (p_control?.Data == null)
            {
                return;
            }
            VfxFont? font = Art.FontOf(p_menu.FontId + Art.g_artResolution);
            if (font == null)
            {
                return;
            }

            bool key = s_menuKey - 49 == p_index;
            // With Dynamic, the shown value is re-read through Get every frame instead of taken
            // from the cached Value.
            int value = (p_control.Flags & Flags.Dynamic) != 0 && p_control.Get != null ? p_control.Get(p_control.Arg) : p_control.Value;
            bool selected = p_page.Selected == p_index;
            bool state = RunControlState(p_control, p_page, ref value);
            Choices choices = p_control.Data;
            if (choices.Count > 0)
            {
                // Brings any value into range, negatives included. With 6 texts, −7 gives (6 − 7)
                // % 6 = −1 in C#, then (−1 + 6) % 6 = 5.
                value = ((choices.Count + value) % choices.Count + choices.Count) % choices.Count;
                string text = choices.Texts[value];
                // Star-mate status rows append the current goal name here.
                string? suffix = choices.Suffix?.Invoke(p_menu, p_control, p_index, p_page);
                if (suffix != null)
                {
                    text += suffix;
                }
                // The shown text is capped at 127 characters.
                if (text.Length > 0x7f)
                {
                    text = text.Substring(0, 0x7f);
                }
                CurrentHud.String(p_menu.Target, p_x, p_y, font, text, Art.g_textColors);
            }
            if (selected)
            {
                if (key && p_page.Items[p_index].Type == 5)
                {
                    p_control.Set?.Invoke(p_control.Arg, value);
                }
                if (p_control.Preview != null && state)
                {
                    p_control.Preview(p_control.Arg, value);
                }
            }
            p_control.Value = value;
        }

        /// <summary>
        /// CurrentHud is only valid for the duration of UpdateMenus.
        /// </summary>
        public static void Draw(ICockpitSurface p_hud)
        {
            CurrentHud = p_hud;
            UpdateMenus(p_hud);
            CurrentHud = null;
        }

        private static readonly string[] OffOn = { "Off", "On" };
        private static readonly string[] LowHigh = { "Low", "High" };
        /// <summary>
        /// Only the even entries are read: left cap, track, right cap and cursor shape ids, in that
        /// order.
        /// </summary>
        private static readonly int[] SliderShapes = { 67, 0, 64, 0, 70, 0, 82, 0 };

        /// <summary>
        /// Value stays within 0 to 65536. Each value key moves it by 6554, so ten steps up from 0
        /// reach 65540, which clamps to 65536. Steps apply only on the selected row in State 2.
        /// Type 4 rows commit each step through Set. Type 1 rows, as on the audio and brightness
        /// pages, only preview until the accept row commits or Esc restores through Cancel.
        /// </summary>
        private static void RunMenuSlider(Definition p_menu, Control? p_control, int p_index, int p_x, int p_y, Page p_page)
        {
            if (p_control?.Shapes == null)
            {
                return;
            }
            VfxFont? font = Art.FontOf(p_menu.FontId + Art.g_artResolution);
            if (font == null)
            {
                return;
            }

            int step = 0;
            bool numberKey = s_menuKey - 49 == p_index;
            int value = (p_control.Flags & Flags.Dynamic) != 0 && p_control.Get != null ? p_control.Get(p_control.Arg) : p_control.Value;
            bool selected = p_page.Selected == p_index;
            if (p_page.State == 2 && selected)
            {
                switch (s_menuKey)
                {
                    case 200:
                    case 32:
                        step = 6554;
                        break;
                    case 201:
                        step = -6554;
                        break;
                    default:
                        if (numberKey)
                        {
                            step = 6554;
                        }
                        break;
                }
            }

            bool state = RunControlState(p_control, p_page, ref value);
            HudShape? left = Art.Shape11(p_control.Shapes[0] + Art.g_artResolution);
            HudShape? track = Art.Shape11(p_control.Shapes[2] + Art.g_artResolution);
            HudShape? cursor = Art.Shape11(p_control.Shapes[6] + Art.g_artResolution);
            HudShape? right = Art.Shape11(p_control.Shapes[4] + Art.g_artResolution);
            if (track != null && cursor != null)
            {
                // The track width comes from the shape's bounds. The cursor is placed
                // Fixed.Mul16(value, trackWidth) past the track start, then centered by
                // subtracting half its own width.
                int trackWidth = ShapeBounds(track, 0) >> 16;
                value += step;
                if (value < 0)
                {
                    value = 0;
                }
                if (value > 65536)
                {
                    value = 65536;
                }
                int offset = Fixed.Mul16(value, trackWidth);
                int centerY = p_y + font.Height / 2;
                int curX = p_x;
                if (left != null)
                {
                    CurrentHud.Shape(p_menu.Target, left, 0, curX, centerY, -1);
                    curX += ShapeBounds(left, 0) >> 16;
                }
                CurrentHud.Shape(p_menu.Target, track, 0, curX, centerY, -1);
                if (right != null)
                {
                    CurrentHud.Shape(p_menu.Target, right, 0, curX + trackWidth, centerY, -1);
                }
                curX += offset;
                curX -= (ShapeBounds(cursor, 0) >> 16) / 2;
                CurrentHud.Shape(p_menu.Target, cursor, 0, curX, centerY, -1);
                if (selected)
                {
                    if ((step != 0 && p_page.Items[p_index].Type == 4) ||
                        (numberKey && p_page.Items[p_index].Type == 5))
                    {
                        p_control.Set?.Invoke(p_control.Arg, value);
                    }
                    if (p_control.Preview != null && state)
                    {
                        p_control.Preview(p_control.Arg, value);
                    }
                }
            }
            p_control.Value = value;
        }

        /// <summary>
        /// Works like the slider but with whole steps that wrap. On the two-entry Off/On list,
        /// stepping up from 1 gives (2 + 1 + 1) % 2 = 0. The systems page uses type 4 rows, so each
        /// change applies at once through Set. The combat page uses type 1 rows, which commit only
        /// through its accept row.
        /// </summary>
        private static void RunMenuChoice(Definition p_menu, Control? p_control, int p_index, int p_x, int p_y, Page p_page)
        {
            if (p_control?.Data == null)
            {
                return;
            }
            VfxFont? font = Art.FontOf(p_menu.FontId + Art.g_artResolution);
            if (font == null)
            {
                return;
            }

            int step = 0;
            bool key = s_menuKey - 49 == p_index;
            int value = (p_control.Flags & Flags.Dynamic) != 0 && p_control.Get != null ? p_control.Get(p_control.Arg) : p_control.Value;
            bool selected = p_page.Selected == p_index;
            if (p_page.State == 2 && selected)
            {
                switch (s_menuKey)
                {
                    case 200:
                    case 32:
                        step = 1;
                        break;
                    case 201:
                        step = -1;
                        break;
                    default:
                        if (key)
                        {
                            step = 1;
                        }
                        break;
                }
            }

            bool state = RunControlState(p_control, p_page, ref value);
            Choices choices = p_control.Data;
            if (choices.Count > 0)
            {
                value = ((choices.Count + step + value) % choices.Count + choices.Count) % choices.Count;
                CurrentHud.String(p_menu.Target, p_x, p_y, font, choices.Texts[value], Art.g_textColors);
            }
            if (selected)
            {
                if ((step != 0 && p_page.Items[p_index].Type == 4) ||
                    (key && p_page.Items[p_index].Type == 5))
                {
                    p_control.Set?.Invoke(p_control.Arg, value);
                }
                if (p_control.Preview != null && state)
                {
                    p_control.Preview(p_control.Arg, value);
                }
            }
            p_control.Value = value;
        }

        /// <summary>
        /// Fires on Enter while its row is selected, or on the digit mapped to its row; on the
        /// abort page, '1' selects row 1 and is bumped to '2', which matches. Invulnerability is
        /// cleared, and hostile atmosphere is switched off only around the eject, then restored.
        /// FreeMenus removes every slot, so no menu opens again until FirstMenu runs.
        /// </summary>
        private static void AbortMissionAction(Definition p_menu, Control? p_control, int p_index, int p_x, int p_y, Page? p_page)
        {
            if (p_page == null)
            {
                return;
            }
            bool key = s_menuKey - 49 == p_index;
            if ((p_page.Selected == p_index && s_menuKey == 13) || key)
            {
                SimMain.g_difficulty.m_invulnerable = false;
                bool oldAtmosphere = Host.Cockpit.SwapHostileAtmosphere(false);
                SimMain.LocalMech?.EjectPlayer(true);
                Host.Cockpit.SwapHostileAtmosphere(oldAtmosphere);
                FreeMenus();
            }
        }

        /// <summary>
        /// Uses the same trigger as the abort action. Here FleeToWindows runs first, and the eject
        /// is made with false and without the atmosphere swap.
        /// </summary>
        private static void FleeToWindowsAction(Definition p_menu, Control? p_control, int p_index, int p_x, int p_y, Page? p_page)
        {
            if (p_page == null)
            {
                return;
            }
            bool key = s_menuKey - 49 == p_index;
            if ((p_page.Selected == p_index && s_menuKey == 13) || key)
            {
                Host.Cockpit.FleeToWindows();
                SimMain.g_difficulty.m_invulnerable = false;
                SimMain.LocalMech?.EjectPlayer(false);
                FreeMenus();
            }
        }

        /// <summary>
        /// Builds the main menu (id 4) and the systems menu (id 5).
        /// </summary>
        private static void BuildMainMenus()
        {
            // Sound sliders pass their setting index as Arg. Perf adapts argument-free getters and
            // setters by ignoring Arg.
            Control Sound(int p_setting) => new Control
            {
                Flags = Flags.ClampSelection,
                Shapes = SliderShapes,
                Arg = p_setting,
                Get = Audio.GetSoundSetting,
                Preview = Audio.PreviewSoundSetting,
                Set = Audio.SetSoundSetting,
                Cancel = Audio.RestoreSoundSetting
            };
            Control Perf(Choices p_choices, Func<int> p_get, Action<int> p_set) => new Control
            {
                Flags = Flags.ClampSelection,
                Data = p_choices,
                Get = p_arg => p_get(),
                Set = (p_arg, p_value) => p_set(p_value)
            };

            Choices offOn = new Choices { Texts = OffOn };
            Choices lowHigh = new Choices { Texts = LowHigh };
            // Shared by both confirmation rows. It carries no data or delegates; those rows act
            // through their ItemRun instead.
            Control confirmationRequest = new Control
            {
                Flags = Flags.ClampSelection
            };

            // The label row comes first, so the action row is the one left selected. With no
            // accept or exit row on this page, Esc is the way out.
            Page abort = new Page { Title = "ABORT MISSION", ItemCount = 2 };
            Fill(abort,
                av(3, "Confirmation requested", null),
                av(1, AcceptText, AbortMissionAction, confirmationRequest));

            Page monitorBrightness = new Page { Title = "MONITOR BRIGHTNESS", ItemCount = 2 };
            Control brightness = new Control
            {
                Flags = Flags.ClampSelection,
                Shapes = SliderShapes,
                Get = Host.Cockpit.GetBrightness,
                Preview = Host.Cockpit.PreviewBrightness,
                Set = Host.Cockpit.SetBrightness,
                Cancel = Host.Cockpit.RestoreBrightness
            };
            // A slider on a type 1 row plus a type 2 accept row. Moving the slider only previews;
            // accept commits through Set, and Esc restores through Cancel.
            Fill(monitorBrightness,
                av(1, "Monitor Brightness", RunMenuSlider, brightness),
                av(2, AcceptText));

            Page audio = new Page { Title = "SET AUDIO VOLUME", ItemCount = 4 };
            Fill(audio,
                av(1, "Music", RunMenuSlider, Sound(2)),
                av(1, "Sound Effects", RunMenuSlider, Sound(0)),
                av(1, "Voice", RunMenuSlider, Sound(1)),
                av(2, AcceptText));

            Page combatVariables = new Page { Title = "COMBAT VARIABLES", ItemCount = 6 };
            Fill(combatVariables,
                av(1, "Object textmaps", RunMenuChoice, Perf(offOn, () => Audio.Saved.ObjectTextmaps, v => Audio.Saved.ObjectTextmaps = v)),
                av(1, "Terrain textmaps", RunMenuChoice, Perf(offOn, () => Audio.Saved.TerrainTextmaps, v => Audio.Saved.TerrainTextmaps = v)),
                av(1, "Display detail", RunMenuChoice, Perf(lowHigh, () => Audio.Saved.DisplayDetail, v => Audio.Saved.DisplayDetail = v)),
                av(1, "Object density", RunMenuChoice, Perf(lowHigh, () => Audio.Saved.ObjectDensity, v => Audio.Saved.ObjectDensity = v)),
                av(1, "Explosion chunks", RunMenuChoice, Perf(offOn, () => Audio.Saved.ExplosionChunks, v => Audio.Saved.ExplosionChunks = v)),
                av(2, AcceptText));

            // Dynamic, so the shown state follows changes made elsewhere. There is no Cancel, so
            // leaving the systems page keeps whatever was set.
            Control Setting(int p_id) => new Control
            {
                Flags = Flags.ClampSelection | Flags.Dynamic,
                Data = offOn,
                Arg = p_id,
                Get = SystemSettings.GetSystemSetting,
                Set = SystemSettings.SetSystemSetting
            };

            Page fleeToWindows = new Page { Title = "FLEE TO WINDOWS", ItemCount = 2 };
            Fill(fleeToWindows,
                av(3, "Confirm your cowardice", null),
                av(1, AcceptText, FleeToWindowsAction, confirmationRequest));

            // Five submenu rows, then accept. Enter on accept pops the root, which closes the menu
            // on the next update.
            Page main = new Page { Title = "MAIN MENU", ItemCount = 6 };
            Fill(main,
                av(0, "Abort Mission", null, null, abort),
                av(0, "Monitor Brightness", null, null, monitorBrightness),
                av(0, "Audio Ctrl", null, null, audio),
                av(0, "Combat Variables", null, null, combatVariables),
                av(0, "Flee to Windows", null, null, fleeToWindows),
                av(2, AcceptText));

            // PausesGame makes this menu take gameplay input and use the InputMap keys.
            // PortraitGrid aligns its background with the pane's left edge during layout.
            s_definitions[4] = new Definition
            {
                Target = new Pane(16384, 13107, 65536, 52429),
                BackgroundTarget = new Pane(0, 0, 65536, 65536),
                Flags = Flags.PausesGame | Flags.PortraitGrid,
                BackgroundId = 274,
                OpenSound = 225,
                MoveSound = 219,
                FontId = 1,
                Color = 250,
                HighlightColor = 10,
                LineCount = 6,
                TitleX = 2621,
                CursorX = 2621,
                ItemX = 2621,
                ControlX = 30802,
                RootPage = main
            };

            Page systems = new Page { Title = "SYSTEMS STATUS", ItemCount = 5 };
            Fill(systems,
                av(4, "Light Amplification", RunMenuChoice, Setting(166)),
                av(4, "Image Emhancement", RunMenuChoice, Setting(167)),
                av(4, "HUD", RunMenuChoice, Setting(19)),
                av(4, "Auto Eject", RunMenuChoice, Setting(60)),
                av(6, EscToExit));
            // Without PausesGame, gameplay input stays on and only direct key presses reach this
            // menu.
            s_definitions[5] = new Definition
            {
                Target = new Pane(36045, 21627, 65536, 40632),
                BackgroundTarget = new Pane(36045, 21627, 65536, 40632),
                Flags = Flags.ClampSelection,
                OpenSound = 225,
                MoveSound = 219,
                FontId = 1,
                Color = 14,
                HighlightColor = 14,
                LineCount = 6,
                CursorX = 1311,
                ItemX = 1311,
                ControlX = 52429,
                RootPage = systems
            };
        }

        private static CreditPage[] CreditPages => SimTables.CreditPages;

        /// <summary>
        /// Builds the credit pages menu (id 3). Each root row opens a subpage whose text box row is
        /// a label, so selection sits on that subpage's closing row. CreditPages may have at most
        /// 15 entries, because the final root row goes at index CreditPages.Length of a 16-item
        /// array.
        /// </summary>
        private static void BuildDorcsMenu()
        {
            Page root = new Page { Title = "MW2 Programmer Dorcs Page", ItemCount = CreditPages.Length + 1 };
            for (int i = 0; i < CreditPages.Length; i++)
            {
                Control textControl = new Control
                {
                    TextRect = new Pane(0, 9830, 65536, 65536),
                    Text = CreditPages[i].body
                };
                Page subpage = new Page { Title = CreditPages[i].heading, ItemCount = 2 };
                subpage.Items[0] = new Item
                {
                    Type = 3,
                    Run = RunMenuTextBox,
                    Control = textControl
                };
                subpage.Items[1] = new Item
                {
                    Type = 2,
                    Text = "This is boring!"
                };
                root.Items[i] = new Item
                {
                    Type = 0,
                    Text = CreditPages[i].heading,
                    Subpage = subpage
                };
            }
            root.Items[CreditPages.Length] = new Item
            {
                Type = 2,
                Text = "This is boring!"
            };

            // Erase clears the pane every frame before the border and rows are drawn.
            s_definitions[3] = new Definition
            {
                Target = new Pane(6554, 6554, 58982, 58982),
                BackgroundTarget = new Pane(6554, 6554, 58982, 58982),
                Flags = Flags.Erase | Flags.Bordered | Flags.PausesGame,
                OpenSound = 225,
                MoveSound = 219,
                FontId = 1,
                Color = 16,
                HighlightColor = 1,
                LineCount = 0xf,
                CursorX = 1311,
                ItemX = 1311,
                ControlX = 0xc000,
                RootPage = root
            };
        }

        /// <summary>
        /// TextRect is converted into the menu's frame once, on first draw, and TextRectPlaced
        /// keeps it from being converted again.
        /// </summary>
        private static void RunMenuTextBox(
            Definition p_menu,
            Control? p_control,
            int p_index,
            int p_x,
            int p_y,
            Page p_page)
        {
            if (p_menu == null || p_page == null || p_control == null || p_control.Text == null)
            {
                return;
            }
            VfxFont? font = Art.FontOf(p_menu.FontId + Art.g_artResolution);
            if (font == null)
            {
                return;
            }

            if (!p_control.TextRectPlaced)
            {
                p_control.TextRect = ScreenScale.ScaleRectToFrame(p_menu.Target, p_control.TextRect);
                p_control.TextRectPlaced = true;
            }
            Cockpit.DrawWrappedText(CurrentHud, p_control.TextRect, p_control.Text, font);
            // No preview in commit or exit frames, matching the other runners.
            if (p_control.Preview != null && p_page.State != 4 && p_page.State != 5)
            {
                p_control.Preview(p_control.Arg, 0);
            }
        }

        private static LanceMenuFile LanceMenu => SimTables.LanceMenuTexts;

        /// <summary>
        /// Cloned on first use, so FirstMenu's copy writes into this array and not into the
        /// starting orders.
        /// </summary>
        private static int[] SlotOrders => s_slotOrderState ??= (int[])LanceMenu.startingOrders.Clone();

        private static string[] FormationTexts => LanceMenu.formations;

        private static string[] OrderTexts => LanceMenu.orders;

        private static string[] AiStateTexts => LanceMenu.slotStates;

        /// <summary>
        /// Builds the command computer (id 1) and the order menus for points 2 and 3 (ids 7 and 8),
        /// all with the same layout.
        /// </summary>
        private static void BuildCommandMenus()
        {
            // StickyDots keeps the exit row right after the last item instead of on the last line.
            Definition Menu(Page p_root) => new Definition
            {
                Target = new Pane(14418, 19661, 65536, 39322),
                BackgroundTarget = new Pane(14418, 19661, 65536, 39322),
                Flags = Flags.ClampSelection | Flags.StickyDots,
                OpenSound = 225,
                MoveSound = 219,
                FontId = 1,
                Color = 14,
                HighlightColor = 14,
                LineCount = 8,
                CursorX = 1311,
                ItemX = 1311,
                ControlX = 26214,
                RootPage = p_root
            };

            Choices formation = new Choices { Texts = FormationTexts };
            Choices order = new Choices { Texts = OrderTexts };
            // Every star-mate status control shares this one Choices object, so the suffix set
            // here and by InstallGoalSuffix is the same for all of them.
            Choices aiStateChoices = new Choices { Texts = AiStateTexts, Suffix = GetSlotGoalName };
            Choices noChoices = new Choices { Texts = Array.Empty<string>() };

            Control commandFormation = new Control
            {
                Flags = Flags.ClampSelection | Flags.Dynamic,
                Data = formation,
                Get = p_arg => Teams.GetTeamFormation(SimMain.g_world, SimMain.g_world.m_localStar)
            };
            // Reads the order stored for the position given by Arg; Arg stays 0 here, and COMMAND
            // ALL writes that position.
            Control commandOrder = new Control
            {
                Flags = Flags.ClampSelection | Flags.Dynamic,
                Data = order,
                Get = GetLanceOrder
            };
            Control SlotStatus(int p_slot) => new Control
            {
                Flags = Flags.ClampSelection | Flags.Dynamic,
                Data = aiStateChoices,
                Arg = p_slot,
                Init = InstallGoalSuffix,
                Get = GetSlotAiState
            };
            // Command All's status row uses the same control as the orders status.
            Control statusAll = commandOrder;
            Control statusPoint2 = SlotStatus(1);
            Control statusPoint3 = SlotStatus(2);
            Control statusPoint4 = SlotStatus(3);
            Control statusPoint5 = SlotStatus(4);
            // Set receives the formation index as Arg. Empty Data means only the row text shows.
            Control Formation(int p_index) => new Control
            {
                Flags = Flags.ClampSelection,
                Data = noChoices,
                Arg = p_index,
                Set = SelectFormation
            };
            // The same order controls serve every orders page. SetControlSlot points Arg at the
            // page's AiSlot each time a page starts, so orders go to the page shown last.
            Control Order(Action<int, int> p_set) => new Control
            {
                Flags = Flags.ClampSelection,
                Data = noChoices,
                Init = SetControlSlot,
                Set = p_set
            };
            Control attackOrder = Order(OrderAttack);
            Control engageOrder = Order(OrderEngageAtWill);
            Control joinOrder = Order(OrderJoinFormation);
            Control defendOrder = Order(OrderDefend);
            Control disengageOrder = Order(OrderDisengage);
            Control shutdownOrder = Order(OrderShutdown);

            Page changeFormation = new Page
            {
                Title = "CHANGE FORMATION",
                ItemCount = 8
            };
            // Formation rows are type 5 and act on their digit: '1' selects row 1 and becomes '2',
            // which calls SelectFormation with 0. FormationTexts needs at least six entries.
            Fill(changeFormation,
                bc(3, "Current Form:", RunMenuStatus, commandFormation),
                bc(5, FormationTexts[0], RunMenuStatus, Formation(0)),
                bc(5, FormationTexts[1], RunMenuStatus, Formation(1)),
                bc(5, FormationTexts[2], RunMenuStatus, Formation(2)),
                bc(5, FormationTexts[3], RunMenuStatus, Formation(3)),
                bc(5, FormationTexts[4], RunMenuStatus, Formation(4)),
                bc(5, FormationTexts[5], RunMenuStatus, Formation(5)),
                bc(6, EscToExit));

            // Point pages run PrepareCommandPointPage and carry a hidden eighth row. COMMAND ALL
            // has neither.
            Page OrdersPage(string p_title, int p_slot, Control p_status, bool p_point)
            {
                Page page = new Page
                {
                    Title = p_title,
                    AiSlot = p_slot,
                    ItemCount = 7,
                    Init = p_point ? PrepareCommandPointPage : null
                };
                Fill(page,
                    bc(3, "Status:", RunMenuStatus, p_status),
                    bc(5, "Attack My Target", RunMenuStatus, attackOrder),
                    bc(5, "Defend My Target", RunMenuStatus, defendOrder),
                    bc(5, "Join Formation", RunMenuStatus, joinOrder),
                    bc(5, "Engage at Will", RunMenuStatus, engageOrder),
                    bc(5, "Shutdown", RunMenuStatus, shutdownOrder),
                    bc(6, EscToExit),
                    p_point ? bc(3, "NOT AVAILABLE", null) : null!);
                return page;
            }

            Page commandAll = OrdersPage("COMMAND ALL", 0, statusAll, false);
            Page commandPoint2 = OrdersPage("COMMAND POINT 2", 1, statusPoint2, true);
            Page commandPoint3 = OrdersPage("COMMAND POINT 3", 2, statusPoint3, true);
            Page commandPoint4 = OrdersPage("COMMAND POINT 4", 3, statusPoint4, true);
            Page commandPoint5 = OrdersPage("COMMAND POINT 5", 4, statusPoint5, true);

            // ItemCount starts at 8, but PrepareCommandComputerPage rewrites it when FirstMenu
            // runs. Rows 5 and 6 also serve as templates that Init copies upward.
            Page commandComputer = new Page
            {
                Title = "COMMAND COMPUTER",
                ItemCount = 8,
                Init = PrepareCommandComputerPage
            };
            Fill(commandComputer,
                bc(0, "Change Formation", RunMenuStatus, commandFormation, changeFormation),
                bc(0, "Command Point 2", RunMenuStatus, statusPoint2, commandPoint2),
                bc(0, "Command Point 3", RunMenuStatus, statusPoint3, commandPoint3),
                bc(0, "Command Point 4", RunMenuStatus, statusPoint4, commandPoint4),
                bc(0, "Command Point 5", RunMenuStatus, statusPoint5, commandPoint5),
                bc(0, "Command All", RunMenuStatus, statusAll, commandAll),
                bc(6, EscToExit),
                bc(3, "NO STAR MATES", null));

            // Only points 2 and 3 get their own menu ids.
            s_definitions[1] = Menu(commandComputer);
            s_definitions[7] = Menu(commandPoint2);
            s_definitions[8] = Menu(commandPoint3);
        }

        /// <summary>
        /// Copies at most 16 items and leaves ItemCount alone, so rows past ItemCount stay stored
        /// but hidden.
        /// </summary>
        private static void Fill(Page p_page, params Item[] p_items)
        {
            for (int i = 0; i < p_items.Length && i < 16; i++)
            {
                p_page.Items[i] = p_items[i];
            }
        }

        /// <summary>
        /// av and bc build identical rows.
        /// </summary>
        internal static Item av(
            int p_type,
            string p_text,
            ItemRun? p_run = null,
            Control? p_control = null,
            Page? p_subpage = null) => new Item
            {
                Type = p_type,
                Text = p_text,
                Run = p_run,
                Control = p_control,
                Subpage = p_subpage
            };

        internal static Item bc(
            int p_type,
            string p_text,
            ItemRun? p_run = null,
            Control? p_control = null,
            Page? p_subpage = null) => new Item
            {
                Type = p_type,
                Text = p_text,
                Run = p_run,
                Control = p_control,
                Subpage = p_subpage
            };

        /// <summary>
        /// starSize is the number of star mates. With mates, the Command All and exit rows are
        /// copied up to follow the last mate row; for 2 mates, rows 3 and 4 become copies of rows 5
        /// and 6, and ItemCount becomes 5. A mate whose mech is in AI state 12 gets type 1, so
        /// Enter no longer opens its page. With no mates, or all mates in that state, only the NO
        /// STAR MATES label and exit remain.
        /// </summary>
        private static bool PrepareCommandComputerPage(Definition p_menu, Page p_page)
        {
            if (p_page == null)
            {
                return false;
            }

            int localStarMates = 0;
            int starSize = StarOrders.GetLocalStarSize() - 1;
            if (starSize != 0)
            {
                int line = starSize + 1;
                p_page.Items[line] = p_page.Items[5].Copy();
                line++;
                p_page.Items[line] = p_page.Items[6].Copy();
                p_page.ItemCount = line + 1;
                for (int pointIndex = 0; pointIndex < starSize; pointIndex++)
                {
                    int slot = StarOrders.FindStarSlotPlayer(pointIndex + 1);
                    Mech? mech = SimMain.MechOf(slot);
                    if (slot >= 0 && slot < SimMain.PlayerCount && mech != null && mech.m_aiState == 12)
                    {
                        p_page.Items[pointIndex + 1].Type = 1;
                        localStarMates++;
                    }
                }
            }

            if (starSize == 0 || localStarMates == starSize)
            {
                p_page.Items[0] = p_page.Items[7].Copy();
                p_page.Items[1] = p_page.Items[6].Copy();
                p_page.ItemCount = 2;
            }
            return true;
        }

        /// <summary>
        /// The page stays usable when its AiSlot is within the star size and that position maps to
        /// a valid player whose mech is absent or not in AI state 12. Otherwise it is cut down as
        /// the comment below describes.
        /// </summary>
        private static bool PrepareCommandPointPage(Definition p_menu, Page p_page)
        {
            if (p_page == null)
            {
                return false;
            }

            int starSize = StarOrders.GetLocalStarSize() - 1;
            bool hasStarMate = p_page.AiSlot <= starSize;
            if (hasStarMate)
            {
                int slot = StarOrders.FindStarSlotPlayer(p_page.AiSlot);
                Mech? mech = SimMain.MechOf(slot);
                hasStarMate = slot >= 0 && slot < SimMain.PlayerCount && (mech == null || mech.m_aiState != 12);
            }
            if (!hasStarMate)
            {
                // Items[7] is the hidden 8th row, "NOT AVAILABLE", which sits past the 7 shown
                // items. The page then shrinks to that row and exit; the page is a subpage of the
                // command computer and a menu's root too, so this runs twice.
                p_page.Items[0] = p_page.Items[7].Copy();
                p_page.Items[1] = p_page.Items[6].Copy();
                p_page.ItemCount = 2;
            }
            return true;
        }

        /// <summary>
        /// Positions 8 and up read as order text index 7.
        /// </summary>
        private static int GetLanceOrder(int p_index) =>
            p_index >= 8 ? 7 : SlotOrders[p_index];

        /// <summary>
        /// Resets position 0's order to 0 and closes slot 1 only.
        /// </summary>
        private static void SelectFormation(int p_formation, int p_value)
        {
            SlotOrders[0] = 0;
            Teams.SetTeamFormation(SimMain.g_world, SimMain.g_world.m_localStar, p_formation);
            RequestMenuClose(1);
        }

        /// <summary>
        /// Returns the mech's AI state plus one. The result is 0, the first state text, when the
        /// index is 8 or more or that position has no slot or mech.
        /// </summary>
        private static int GetSlotAiState(int p_index)
        {
            int state = -1;
            if (p_index < 8)
            {
                int slot = StarOrders.FindStarSlotPlayer(p_index);
                Mech? mech = slot != -1 ? SimMain.MechOf(slot) : null;
                if (mech != null)
                {
                    state = mech.m_aiState;
                }
            }
            return state + 1;
        }

        /// <summary>
        /// Called from RunControlState on the first frame of a page.
        /// </summary>
        private static void SetControlSlot(Page? p_page, Control? p_control)
        {
            if (p_page != null && p_control != null)
            {
                p_control.Arg = p_page.AiSlot;
            }
        }

        /// <summary>
        /// Writes the same GetSlotGoalName that the shared Choices already held when built.
        /// </summary>
        private static void InstallGoalSuffix(Page? p_page, Control? p_control)
        {
            if (p_page != null && p_control?.Data != null)
            {
                p_control.Data.Suffix = GetSlotGoalName;
            }
        }

        /// <summary>
        /// Each wrapper maps to an order text index stored in SlotOrders and a star command passed
        /// to the cockpit. p_value is ignored.
        /// </summary>
        private static void OrderAttack(int p_index, int p_value) => Order(p_index, 2, 2);
        private static void OrderEngageAtWill(int p_index, int p_value) => Order(p_index, 1, 3);
        private static void OrderJoinFormation(int p_index, int p_value) => Order(p_index, 3, 5);
        private static void OrderDefend(int p_index, int p_value) => Order(p_index, 4, 7);
        private static void OrderDisengage(int p_index, int p_value) => Order(p_index, 5, 8);
        private static void OrderShutdown(int p_index, int p_value) => Order(p_index, 6, 0xb);

        /// <summary>
        /// Positions 8 and up only close the menu. Closing always targets slot 1.
        /// </summary>
        private static void Order(int p_index, int p_order, int p_command)
        {
            if (p_index < 8)
            {
                SlotOrders[p_index] = p_order;
                Host.Cockpit.RunStarCommand(p_command, p_index);
            }
            RequestMenuClose(1);
        }

        /// <summary>
        /// m_aiGoal keeps a list index in its low 8 bits and the list kind in bits 8 to 11: 0x100
        /// navs, 0x200 players, 0x400 game things. For example, 0x203 names players[3]. Returns
        /// null, meaning no suffix, for an out-of-range slot, no mech, AI state 5, an unknown kind
        /// or an index past the list.
        /// </summary>
        private static string? GetSlotGoalName(Definition p_menu, Control p_control, int p_index, Page p_page)
        {
            int slot = StarOrders.FindStarSlotPlayer(p_control.Arg);
            if (slot < 0 || slot >= SimMain.PlayerCount)
            {
                return null;
            }
            Mech? mech = SimMain.MechOf(slot);
            if (mech == null || mech.m_aiState == 5)
            {
                return null;
            }

            int goal = mech.m_aiGoal;
            int index = goal & 255;
            World world = SimMain.g_world;
            switch (goal & 0xF00)
            {
                case 0x100:
                    if (index >= world.m_navs.Count)
                    {
                        return null;
                    }
                    return world.m_navs[index].m_name;
                case 0x400:
                    if (index >= world.m_gameThings.Count)
                    {
                        return null;
                    }
                    return world.m_gameThings[index].m_name;
                case 0x200:
                    if (index >= world.m_players.Count)
                    {
                        return null;
                    }
                    return world.m_players[index].m_name;
            }
            return null;
        }

        /// <summary>
        /// Called once per visible row each frame, with the row's control and the pixel position of
        /// the control column.
        /// </summary>
        public delegate void ItemRun(Definition p_menu, Control? p_control, int p_index, int p_x, int p_y, Page p_page);

        /// <summary>
        /// Texts is indexed by a control's value, and Suffix adds text after the chosen entry.
        /// </summary>
        public sealed class Choices
        {
            public Func<Definition, Control, int, Page, string?>? Suffix;
            public string[] Texts;
            public int Count => Texts.Length;
        }

        /// <summary>
        /// Value caches the last shown value between frames. Get, Preview, Set and Cancel take Arg
        /// as their first argument, and Init runs on the first frame of the page.
        /// </summary>
        public sealed class Control
        {
            public int Flags;
            public int Value;
            public Choices? Data;
            public int[]? Shapes;
            public int Arg;
            public Action<Page?, Control?>? Init;
            public Func<int, int>? Get;
            public Action<int, int>? Preview;
            public Action<int, int>? Set;
            public Action<int>? Cancel;
            public Pane TextRect;
            public bool TextRectPlaced;
            public string? Text;
        }

        /// <summary>
        /// Type drives behavior: 0 opens Subpage on Enter, 1 has no Enter action, 2 commits and
        /// leaves, 3 is a label skipped by selection and numbering, 4 commits each change, 5
        /// commits on its digit and leaves on Enter, and 6 leaves. Run draws the row's control.
        /// </summary>
        public sealed class Item
        {
            public int Type;
            public string? Text;
            public ItemRun? Run;
            public Control? Control;
            public Page? Subpage;

            /// <summary>
            /// Shallow copy: the clone shares Control and Subpage with the original.
            /// </summary>
            public Item Copy() => (Item)MemberwiseClone();
        }

        /// <summary>
        /// State also holds the pending action between key handling and the end of RunMenuItems.
        /// Items holds 16 rows, of which the first ItemCount are shown. Selected survives closing
        /// the menu and is reset only when the page is popped.
        /// </summary>
        public sealed class Page
        {
            public int State;
            public readonly Item[] Items = new Item[16];
            public string? Title;
            public int AiSlot;
            public int ItemCount;
            public int Selected;
            public Func<Definition, Page, bool>? Init;
        }

        /// <summary>
        /// LayoutMenu rewrites the layout fields in place, and TextOriginY ends up holding the row
        /// step. PageStack holds at most 8 pages, PageDepth of them in use.
        /// </summary>
        public sealed class Definition
        {
            public Pane Target;
            public Pane BackgroundTarget;
            public int Flags;
            public int PageDepth;
            public int FontId;
            public int Color;
            public int HighlightColor;
            public int LineCount;
            public int BackgroundId = -1;
            public int CursorShapeId = -1;
            public int TextOriginX;
            public int TextOriginY;
            public int TitleX;
            public int TitleY;
            public int CursorX;
            public int CursorY;
            public int ItemX;
            public int ItemY;
            public int ControlX;
            public int ControlY;
            public int OpenSound = -1;
            public int MoveSound = -1;
            public Page? RootPage;
            public readonly Page[] PageStack = new Page[8];
        }

        /// <summary>
        /// State is 1 while activated. Requested is what callers asked for, and UpdateMenus applies
        /// it.
        /// </summary>
        private sealed class Slot
        {
            public int Id;
            public int State;
            public int Requested;
            public Definition? Definition;
        }
    }
}

using System;
using System.Collections.Generic;

/// <summary>The cockpit controls: the key actions a page at a time, each with its key; Set waits
/// for the next key press and binds it (Escape keeps the old one). OK saves the set to
/// controls.json, Cancel drops it.</summary>
public static class CockpitControlsDialog
{
	private const int IdCancel = 2, IdPrev = 3, IdNext = 4;
	private const int LabelBase = 100, KeyBase = 200, SetBase = 300;
	private const int Rows = 12;

	public static void Open()
	{
		// The dialog edits a clone, so Cancel leaves the current bindings untouched.
		Dictionary<string, ControlBindings.ActionBindings> keys = ControlBindings.Clone(ControlBindings.Current);
		// Only visible button actions are listed; row indexes count into this filtered array.
		ControlBindings.Action[] actions = Array.FindAll(ControlBindings.Actions, a => !a.Hidden && a.Kind == ControlBindings.Kind.Button);
		int page = 0;
		VoiceDialog.KeyCatcher catcher = VoiceDialog.KeyCatcher.Create();
		ShellDialog.Template template = new ShellDialog.Template
		{
			caption = "COCKPIT CONTROLS", x = 63, y = 30, width = 300, height = 8 + Rows * 14 + 24
		};
		for (int row = 0; row < Rows; row++)
		{
			float y = 6 + row * 14;
			template
				.Text(LabelBase + row, "", 10, y + 1, 160, 10)
				.Text(KeyBase + row, "", 174, y + 1, 80, 10)
				.Button(SetBase + row, "Set", 258, y, 32, 12, false);
		}
		float bottom = 10 + Rows * 14;
		template
			.Button(IdPrev, "<", 10, bottom, 20, 14, false)
			.Button(IdNext, ">", 34, bottom, 20, 14, false)
			.Button(ShellDialog.IdOk, "OK", 176, bottom, 50, 14, true)
			.Button(IdCancel, "&Cancel", 236, bottom, 54, 14, false);

		void Show(ShellDialog dialog)
		{
			for (int row = 0; row < Rows; row++)
			{
				// For example, page 1 row 3 is action 15.
				int index = page * Rows + row;
				ControlBindings.Action action = index < actions.Length ? actions[index] : null;
				string key = "";
				if (action != null)
				{
					ControlBindings.ActionBindings slots = ControlBindings.Get(keys, action);
					key = ControlBindings.Describe(slots.slots[0]);
					// The first slot is shown, or the second when the first is empty.
					if (key.Length == 0) { key = ControlBindings.Describe(slots.slots[1]); }
					if (key.Length == 0) { key = "None"; }
				}
				dialog.SetText(LabelBase + row, action == null ? "" : action.Heading + ": " + action.Label);
				dialog.SetText(KeyBase + row, key);
			}
		}

		ShellDialog.Open(template,
			(ShellDialog dialog) =>
			{
				Show(dialog);
				catcher.Caught = (int row, string path) =>
				{
					// The index uses the page that is showing when the key arrives.
					int index = page * Rows + row;
					// A null path (Escape) keeps the old binding.
					if (path != null && index < actions.Length)
					{
						// Only the first slot is rebound, and its modifiers are cleared.
						ControlBindings.Binding first = ControlBindings.Get(keys, actions[index]).slots[0];
						first.path = path;
						first.mods = 0;
					}
					Show(dialog);
				};
			},
			(ShellDialog dialog, int id) =>
			{
				switch (id)
				{
					case ShellDialog.IdOk:
						ControlBindings.Save(keys);
						dialog.End(0);
						return true;
					case IdCancel:
						dialog.End(1);
						return true;
					case IdPrev:
					case IdNext:
						// The last page is (Length - 1) / Rows, so 25 actions give pages 0 to 2,
						// and no actions give page 0 only.
						page = Math.Clamp(page + (id == IdNext ? 1 : -1), 0, (actions.Length - 1) / Rows);
						Show(dialog);
						return true;
				}
				// Set on an empty row does nothing.
				if (id >= SetBase && page * Rows + id - SetBase < actions.Length)
				{
					catcher.Wait(id - SetBase);
					dialog.SetText(KeyBase + id - SetBase, "Press a key...");
				}
				return true;
			},
			(int result) => catcher.Close());
	}
}

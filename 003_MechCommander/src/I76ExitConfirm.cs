using System.Collections.Generic;

/// <summary>Exit confirmation: "Are you gonna leave me, Sweetheart?", Yes and No.</summary>
public sealed class I76ExitConfirm : I76Pad
{
    private const string Question = "Are you gonna leave me, Sweetheart?";
    // Nitro Riders' pad picture moved on past the items Interstate '76 has before it (inferred).
    private const int Picture = 7;

    private int result;

    public I76ExitConfirm(ShellMain shell) : base(shell, Picture) { }

    protected override void Build()
    {
        VfxFont font = I76Shell.Font(3);
        // Only the first two wrapped lines are placed.
        List<string> lines = font == null ? new List<string> { Question } : Wrap(font, Question, 258);
        if (lines.Count > 0)
            Label(213, 142, 3, lines[0]);
        if (lines.Count > 1)
            Label(208, 164, 3, lines[1]);
        Add(218, 254, 3, () => "Yes", () => result = 1);
        Add(318, 254, 3, () => "No", () => result = 2);
    }

    protected override void Run()
    {
        if (Shell.Mouse.LeftPressed)
        {
            Entry entry = Hit(Shell.Mouse.X, Shell.Mouse.Y);
            if (entry == null)
                return;
            entry.Click();
            if (result == 1)
                Go(I76Options.Exit);
            else if (result == 2)
                Go(I76Options.OptionsMenu);
            return;
        }
        if (Escape)
            Go(I76Options.OptionsMenu);
    }
}

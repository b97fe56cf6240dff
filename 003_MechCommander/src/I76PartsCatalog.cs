/*
 * Shows the parts catalog page. Open loads background 4 and builds the screen. A left click inside
 * the go-back box, or any Interrupt, makes Leave unregister the screen and post the leaving
 * message followed by message 49183.
 */
using static I76Shell;

/// <summary>Parts catalog screen.</summary>
public sealed class I76PartsCatalog : IShellScreen
{
    private ShellMain shell;
    private I76PartsCatalog(ShellMain p_shell)
    {
        this.shell = p_shell;
    }

    /// <summary>Opens the parts catalog page.</summary>
    public static I76PartsCatalog Open(ShellMain p_shell)
    {
        // load the catalog background...
        p_shell.View.LoadBackground(p_shell.Database, 4);
        return new I76PartsCatalog(p_shell);
    }

    public void Frame(float deltaTime)
    {
        ShellMouse click = shell.Mouse;
        // Bounds are strict, so a click exactly on an edge, such as X of 249 or 388, does not
        // count.
        if (click.LeftPressed &&
            249 < click.X && click.X < 388 &&
            452 < click.Y && click.Y < 469) // go back input...
        {
            Leave(49167);
        }
    }
    public void Interrupt(ShellMessage message)
    {
        Leave((int)message);
    }

    private void Leave(int message)
    {
        shell.Unregister(this);
        shell.PostMessage(Message(message), Message(49183));
    }
}

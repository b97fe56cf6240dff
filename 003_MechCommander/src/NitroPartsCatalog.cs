public sealed class NitroPartsCatalog : IShellScreen
{
    const int Background = 2;
    readonly ShellMain shell;
    NitroPartsCatalog(ShellMain p_shell) { shell = p_shell; }
    /// <summary>
    /// Loads background 2 from the shell's database before the screen is built.
    /// </summary>
    public static NitroPartsCatalog Open(ShellMain p_shell) { p_shell.View.LoadBackground(p_shell.Database, Background); return new NitroPartsCatalog(p_shell); }
    /// <summary>
    /// A left press leaves only when strictly inside x 250–387, y 453–468, so edge pixels don't
    /// count.
    /// </summary>
    public void Frame(float deltaTime) { ShellMouse m = shell.Mouse; if (m.LeftPressed && 249 < m.X && m.X < 388 && 452 < m.Y && m.Y < 469) Leave(49167); }
    public void Interrupt(ShellMessage message) { Leave((int)message); }
    /// <summary>
    /// Unregisters first, then posts the given message together with 49183.
    /// </summary>
    void Leave(int message) { shell.Unregister(this); shell.PostMessage(NitroShell.Message(message), NitroShell.Message(49183)); }
}

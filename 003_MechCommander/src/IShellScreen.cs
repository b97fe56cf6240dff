/// <summary>
/// A screen of the shell. The shell calls Frame every frame while the screen is registered;
/// Interrupt asks it to leave at once with the given message, as if it had chosen it itself.
/// </summary>
public interface IShellScreen
{
    void Frame(float deltaTime);
    void Interrupt(ShellMessage message);
}

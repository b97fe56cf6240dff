/// <summary>
/// A piece of shell music. Stop pauses it where it is, Resume carries on from there, Start plays
/// it from its beginning.
/// </summary>
public interface IShellSong : System.IDisposable
{
    bool IsPlaying { get; }
    void Start();
    void Stop();
    void Resume();
}

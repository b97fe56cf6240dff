using System.Collections;
using System.Threading.Tasks;

/// <summary>
/// Runs a loader written as steps: as a coroutine, a frame apart, or all at once. A step may
/// yield a nested loader, a Task to wait for, or <see cref="NextFrame"/>.
/// </summary>
public static class LoadSteps
{
    /// <summary>Gives the frame back before the next step.</summary>
    public static object NextFrame => null;

    /// <summary>The steps as one coroutine step: nested loaders run in line, a Task holds frames until it completes.</summary>
    public static object Run(IEnumerator p_steps)
    {
        return Walk(p_steps);
    }

    /// <summary>Runs every step now, waiting on the Tasks.</summary>
    public static void Drain(IEnumerator p_steps)
    {
        while (p_steps.MoveNext())
        {
            if (p_steps.Current is IEnumerator nested)
                Drain(nested);
            else if (p_steps.Current is Task task)
                task.Wait();
        }
    }

    private static IEnumerator Walk(IEnumerator p_steps)
    {
        while (p_steps.MoveNext())
        {
            object step = p_steps.Current;
            if (step is IEnumerator nested)
                yield return Walk(nested);
            else if (step is Task task)
                while (!task.IsCompleted)
                    yield return null;
            else
                yield return step;
        }
    }
}

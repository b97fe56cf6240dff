using UnityEngine;

/// <summary>
/// Blends values between the previous and the current simulation step by how
/// far the clock has come towards the next one.
/// </summary>
public static class SimRenderLerp
{
    /// <summary>
    /// A full turn in the fixed point angle unit, 360 degrees in 16.16.
    /// </summary>
    private const int FullTurn = 23592960;

    /// <summary>
    /// One value the clock's alpha of the way from <paramref name="p_prev"/>
    /// to <paramref name="p_cur"/>.
    /// </summary>
    public static int Fixed(int p_prev, int p_cur)
    {
        // The difference is taken in long so that it cannot overflow int; the product is truncated
        // toward zero by the cast.
        return p_prev + (int)((p_cur - (long)p_prev) * SimClock.Alpha);
    }

    /// <inheritdoc cref="Fixed(int,int)"/>
    public static float Float(float p_prev, float p_cur)
    {
        return p_prev + (p_cur - p_prev) * SimClock.Alpha;
    }

    /// <summary>
    /// One angle the clock's alpha of the way from <paramref name="p_prev"/>
    /// to <paramref name="p_cur"/>, the shorter way round. When both lie
    /// within one turn, so does the result.
    /// </summary>
    public static int FixedAngle(int p_prev, int p_cur)
    {
        // Done twice with modulo so that a negative difference also ends in 0..FullTurn-1; a
        // result above half a turn is then taken the other way round.
        long wrapped = ((p_cur - (long)p_prev) % FullTurn + FullTurn) % FullTurn;
        if (wrapped > FullTurn >> 1)
        {
            wrapped -= FullTurn;
        }

        // Works back from p_cur, so alpha 1 gives exactly p_cur and alpha 0 gives p_prev plus or
        // minus a whole turn.
        long angle = p_cur - (long)(wrapped * (1.0f - SimClock.Alpha));

        // Wrapped back into range only when both inputs were in range; otherwise the value is
        // passed on as it is.
        if (p_prev >= 0 && p_prev < FullTurn && p_cur >= 0 && p_cur < FullTurn)
        {
            if (angle < 0)
            {
                angle += FullTurn;
            }
            else if (angle >= FullTurn)
            {
                angle -= FullTurn;
            }
        }

        return (int)angle;
    }

    /// <inheritdoc cref="Fixed(int,int)"/>
    public static Vector3 Vector(Vector3 p_prev, Vector3 p_cur)
    {
        return Vector3.Lerp(p_prev, p_cur, SimClock.Alpha);
    }

    /// <inheritdoc cref="Fixed(int,int)"/>
    public static Vector3Int VectorInt(Vector3Int p_prev, Vector3Int p_cur)
    {
        return new Vector3Int(
            Fixed(p_prev.x, p_cur.x),
            Fixed(p_prev.y, p_cur.y),
            Fixed(p_prev.z, p_cur.z));
    }

    /// <summary>
    /// A distance in hundredths of a metre, the 50 metres at which
    /// <see cref="SimInterpolation"/> snaps.
    /// </summary>
    public static float SnapUnits
    {
        get
        {
            return 5000.0f;
        }
    }
}

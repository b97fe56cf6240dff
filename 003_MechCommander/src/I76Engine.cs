using UnityEngine;

/// <summary>
/// The engine and gearbox: peak and falloff curve around
/// 3500 rpm, fixed gear ratios, auto shift with throttle
/// hysteresis and forcedown bands, and the smoothed revs.
/// </summary>
public sealed class I76Engine
{
    /// <summary>Engine wattage at peak.</summary>
    public float Peak;
    /// <summary>Watts lost per rpm squared.</summary>
    public float Curve;
    /// <summary>Thrust at the wheel.</summary>
    public float Torque;
    /// <summary>Engine speed in rpm.</summary>
    public float Rpm = 1050f;
    /// <summary>Wheel speed.</summary>
    public float WheelSpeed;
    /// <summary>Power fraction left after damage.</summary>
    public float Health = 1f;
    /// <summary>Gear in play, 0 reverse, 1 to 4.</summary>
    public int Gear = 1;
    public float Fraction = 1f;
    private static readonly float[] GearRatios = { 3.0f, 0f, 1.67f, 0.96f, 0.67f };

    public I76Engine(float p_peak)
    {
        Peak = p_peak;
        // The factor is about 1 / 3500², so torque peaks at 3500 rpm. At 0 and 7000 rpm it falls
        // to zero, and beyond that range it turns negative.
        Curve = p_peak * 8.16327e-08f;
    }

    /// <summary>
    /// Shifts the gear and settles the revs for one step.
    /// </summary>
    /// <param name="p_throttle">Throttle, 0 to 1.</param>
    /// <param name="p_speed">Speed along the vehicle, m/s.</param>
    /// <param name="p_flags">Flags, bit 0 runs the engine, bits 1 and 2 rev without shifting.</param>
    /// <param name="p_reverse">Reverse selected.</param>
    /// <param name="p_mode">Drive mode; 0 and 2 stay in first, 4 and 5 cap the top gear.</param>
    /// <param name="p_dt">Step length, a negative sets the revs outright.</param>
    public void Update(
        float p_throttle,
        float p_speed,
        uint p_flags,
        bool p_reverse,
        int p_mode,
        float p_dt)
    {
        float speed = Mathf.Abs(p_speed);
        float mph = speed * 0.597384f * 60f;
        // Once blend is 0.95 or more, or when p_dt is negative, the revs jump to the target
        // instead of smoothing toward it.
        float blend = p_dt * 2f;
        // Driving forward with Gear left at 0 puts it back to 1.
        int gear = (!p_reverse)
            ? (Gear != 0 ? Gear : Gear = 1)
            : 0;
        if (p_mode == 2 || p_mode == 0)
        {
            gear = Gear = 1;
        }
        float rpm;
        if ((p_flags & 1) != 0)
        {
            if ((p_flags & 6) == 0 && p_mode != 2 && p_mode != 0)
            {
                // Automatic: shift up along the ladder, then
                // let the downshift bands pull it back.
                int shift = 0;
                if (gear != 0)
                {
                    float speedKmh = Mathf.Abs(p_speed * 3.6f);
                    if (gear == 1)
                    {
                        if (p_throttle > 0.002f)
                        {
                            gear = 2;
                        }
                    }
                    else if (gear == 2 && p_mode != 5)
                    {
                        if (!Holds(p_throttle, speedKmh, 25f, 62f, 0.027027f))
                        {
                            gear = 3;
                        }
                    }
                    else if (gear == 3 && p_mode != 5 && p_mode != 4)
                    {
                        if (!Holds(p_throttle, speedKmh, 40f, 106f, 0.0151515f))
                        {
                            gear = 4;
                        }
                    }
                    // ShiftDown runs after the upshift in the same step, so a mode cap can undo
                    // it. Reverse (gear 0) passes through ShiftDown unchanged.
                    shift = ShiftDown(p_throttle, p_speed, gear, p_mode);
                }
                Gear = shift;
                // First gear always idles at 1050, which is why ratio slot 1 is never used. The
                // other gears follow the ratio times mph times 3.538, plus 850.
                rpm = (shift == 1)
                    ? 1050f
                    : GearRatios[shift] * mph * 3.538f + 850f;
                WheelSpeed = mph * 1.67397f * 0.0166667f * 2.23694f;
                Finish(rpm);
                return;
            }
            float target = (p_throttle < 0.002f)
                ? 1050f
                : Mathf.Min(p_throttle * 4950f + 1050f, 6000f);
            rpm = blend < 0f || blend >= 0.95f
                ? target
                : I76VehicleSim.SmoothToward(Rpm, target, blend, target);
            WheelSpeed = blend < 0f || blend >= 0.95f
                ? speed
                : I76VehicleSim.SmoothToward(WheelSpeed, speed, blend, speed);
        }
        else
        {
            rpm = blend < 0f || blend >= 0.95f
                ? 0f
                : I76VehicleSim.SmoothToward(Rpm, 0f, blend, 0f);
            WheelSpeed = I76VehicleSim.SmoothToward(WheelSpeed, speed, blend, speed);
        }
        Finish(rpm);
    }

    /// <summary>
    /// Sets the revs and the torque of the curve at them.
    /// </summary>
    private void Finish(float p_rpm)
    {
        float sag = p_rpm - 3500f;
        Torque = (Peak - Curve * sag * sag) * Health;
        Rpm = p_rpm;
    }

    /// <summary>
    /// The in-gear ladder with throttle hysteresis: a low
    /// speed holds off throttle, between the bounds the
    /// throttle fraction decides.
    /// </summary>
    private static bool Holds(
        float p_throttle,
        float p_kmh,
        float p_low,
        float p_high,
        float p_slope)
    {
        // With throttle under 0.0625, the gear holds only at or below the low speed and otherwise
        // shifts up.
        if (p_throttle < 0.0625f && p_kmh <= p_low)
        {
            return true;
        }
        if (p_throttle < 0.0625f)
        {
            return false;
        }
        // Inside the band kmh ≤ p_high, so the right-hand side is never positive while the
        // throttle is at least 0.0625, and ladder comes out as 1. In effect, with throttle, the
        // gear holds while kmh stays at or below p_high.
        int ladder = p_throttle <= 0.875f && p_kmh >= p_low && p_kmh <= p_high
            ? (p_throttle <= (p_kmh - p_high) * 0.8125f * p_slope * 0.875f ? 0 : 1)
            : -1;
        return ladder != 0 && p_kmh <= p_high;
    }

    /// <summary>
    /// Downward shifts: off throttle, a forcedown band, or
    /// the mode's top gear cap.
    /// </summary>
    private static int ShiftDown(float p_throttle, float p_speed, int p_gear, int p_mode)
    {
        float kmh = Mathf.Abs(p_speed * 3.6f);
        // The mode caps take precedence over the speed bands.
        if (p_mode == 5 && p_gear > 2)
        {
            return 2;
        }
        if (p_mode == 4 && p_gear > 3)
        {
            return 3;
        }
        if (p_gear == 2)
        {
            // Second drops to first only off throttle and under 0.5 km/h.
            return p_throttle < 0.002f && kmh < 0.5f ? 1 : 2;
        }
        if (p_gear == 3)
        {
            if (p_throttle <= 0.875f || kmh >= 60f)
            {
                // As in Holds, inside this band the product is never positive, so band is 1 and
                // the gearbox drops to second. Third is kept only outside the band and at 12 km/h
                // or more.
                int band = p_throttle >= 0.3125f && p_throttle <= 0.875f && kmh >= 12f && kmh <= 60f
                    ? (p_throttle <= (kmh - 60f) * 0.5625f * 0.0208333f * 0.875f ? 0 : 1)
                    : -1;
                if (band != 1 && kmh >= 12f)
                {
                    return 3;
                }
            }
            return 2;
        }
        if (p_gear == 4)
        {
            if (p_throttle <= 0.87f || kmh >= 98f)
            {
                // The same rule applies to fourth, using a 31 to 98 km/h band.
                int band = p_throttle >= 0.25f && p_throttle <= 0.875f && kmh >= 31f && kmh <= 98f
                    ? (p_throttle <= (kmh - 98f) * 0.625f * 0.0149254f * 0.875f ? 0 : 1)
                    : -1;
                if (band != 1 && kmh >= 31f)
                {
                    return 4;
                }
            }
            return 3;
        }
        return p_gear;
    }
}

/*
 * Builds one car description from a .vcf byte array in three passes, each walking the chunks that
 * I76Catalog.Chunks yields. The VCFC chunk names the body file and three wheel files and gives the
 * engine, suspension and brake indices, while SPEC chunks set the special flags. The named body
 * file then supplies mass, drag, type, the collision box and six wheel locators. Each wheel file
 * adds its mass and friction, and compnent.cdf supplies the chosen engine, brake and suspension
 * rows. Mass keeps accumulating across every pass, so it is only final once Read returns.
 */
using System;
using UnityEngine;

/// <summary>
/// One car as read from its .vcf: the VDF body with mass,
/// drag and collision box, the wheel places and grips, the
/// specials, and the engine, brake and suspension levels
/// of the compnent.cdf chunks the .vcf names.
/// </summary>
public sealed class I76VehicleSetup
{
    public float Mass;
    public float Unknown124;
    public float Drag;
    public int VehicleType;
    public float MiddleGrip;
    public bool Nitrous;
    public bool Blower;
    public bool XAustBrake;
    /// <summary>
    /// Number of SPEC ids stored in Special; only the first three are kept, but later SPEC chunks
    /// still set the flags.
    /// </summary>
    private int specials;
    public string Vdf;
    public int EngineLevel;
    public I76EngSnd EngineSound;

    /// <summary>Engine peak in watts.</summary>
    public float EnginePeak = 100000f;

    /// <summary>Brake level, compnent.cdf.</summary>
    public float BrakeLevel = 1f;

    /// <summary>Suspension grip, compnent.cdf.</summary>
    public float SuspensionGrip = 1f;

    /// <summary>Suspension stiffness, compnent.cdf.</summary>
    public float SuspensionStiff = 1f;

    /// <summary>Corner order LF, LR, RF, RR.</summary>
    public static readonly int[] WheelSlots = { 1, 0, 5, 4 };

    /// <summary>
    /// Per-corner friction and places, middle wheels,
    /// collision box and the specials.
    /// </summary>
    public readonly float[] WheelGrip = { 1f, 1f, 1f, 1f };
    /// <summary>
    /// Indexed by corner in WheelSlots order and filled from the locator at that corner's slot.
    /// </summary>
    public readonly Vector3[] WheelPlace = new Vector3[4];
    public readonly bool[] HasWheel = new bool[4];
    /// <summary>
    /// Locators 2 and 3; whether they exist follows the second wheel file name.
    /// </summary>
    public readonly Vector3[] MiddlePlace = new Vector3[2];
    public readonly bool[] HasMiddle = new bool[2];
    /// <summary>
    /// Default box centered 0.8 up, sized 2 by 1.2 by 4.5; it is replaced only when the COLP box
    /// has positive extent on every axis.
    /// </summary>
    public Bounds Box = new Bounds(
        new Vector3(0f, 0.8f, 0f),
        new Vector3(2f, 1.2f, 4.5f));
    public readonly int[] Special = new int[3];

    /// <summary>
    /// Parses a vehicle .vcf together with its VDF, wheel
    /// files and the compnent.cdf chunks it names.
    /// </summary>
    /// <param name="p_resources">Game resources.</param>
    /// <param name="p_vcf">The .vcf bytes.</param>
    /// <returns>The vehicle setup.</returns>
    public static I76VehicleSetup Read(I76Resources p_resources, byte[] p_vcf)
    {
        I76VehicleSetup setup = new I76VehicleSetup();
        // A null .vcf returns the defaults: mass 0, engine peak 100000 watts, levels of 1 and the
        // default box.
        if (p_vcf == null)
        {
            return setup;
        }
        // Wheel file names for the slot pairs 0-1, 2-3 and 4-5, so slot / 2 picks one.
        string[] wheels = new string[3];
        int engine = 0;
        int suspension = 0;
        int brakes = 0;
        foreach ((string cid, int body, int size) in I76Catalog.Chunks(p_vcf))
        {
            // The name is read at offset 16, engine at 42, suspension at 46, brakes at 50, then
            // three 13-byte wheel names from 54 up to 93.
            if (cid == "VCFC" && size >= 137)
            {
                setup.Vdf = I76Catalog.Text(p_vcf, body + 16, 13);
                setup.EngineLevel = engine = BitConverter.ToInt32(p_vcf, body + 42);
                suspension = BitConverter.ToInt32(p_vcf, body + 46);
                brakes = BitConverter.ToInt32(p_vcf, body + 50);
                for (int i = 0; i < 3; i++)
                {
                    wheels[i] = I76Catalog.Text(p_vcf, body + 54 + (i * 13), 13);
                }
                continue;
            }
            if (cid == "SPEC" && size >= 12)
            {
                int id = BitConverter.ToInt32(p_vcf, body);
                if (setup.specials < 3)
                {
                    setup.Special[setup.specials++] = id;
                }
                if (id == 2)
                {
                    setup.Nitrous = true;
                }
                else if (id == 3)
                {
                    setup.Blower = true;
                }
                else if (id == 4)
                {
                    setup.XAustBrake = true;
                }
            }
        }
        byte[] vdf = p_resources.Read(setup.Vdf);
        Vector3[] locators = new Vector3[6];
        foreach ((string cid, int body, int size) in I76Catalog.Chunks(vdf))
        {
            if (cid == "VDFC" && size >= 68)
            {
                setup.Mass = BitConverter.ToSingle(vdf, body + 48);
                setup.Unknown124 = BitConverter.ToSingle(vdf, body + 52);
                setup.Drag = BitConverter.ToSingle(vdf, body + 56);
                setup.VehicleType = BitConverter.ToInt32(vdf, body + 24);
                continue;
            }
            if (cid == "COLP" && size >= 56)
            {
                // The minimum corner takes x, y and z from offsets 28, 40 and 12; the maximum
                // takes them from 16, 32 and 0.
                Vector3 low = new Vector3(
                    Single(vdf, body + 28),
                    Single(vdf, body + 40),
                    Single(vdf, body + 12));
                Vector3 high = new Vector3(
                    Single(vdf, body + 16),
                    Single(vdf, body + 32),
                    Single(vdf, body + 0));
                if (high.x > low.x && high.y > low.y && high.z > low.z)
                {
                    setup.Box.SetMinMax(low, high);
                }
                continue;
            }
            if (cid == "WLOC")
            {
                // Reads up to six 56-byte locator records, each with its position at byte 40, and
                // stops where a whole record would run past the file end.
                for (int i = 0; i < 6 && body + ((i + 1) * 56) <= vdf.Length; i++)
                {
                    locators[i] = I76Geo.Vec(vdf, body + (i * 56) + 40);
                }
            }
        }
        float[] friction = new float[3];
        for (int i = 0; i < 3; i++)
        {
            string wheel = wheels[i];
            // A missing name or "null" in any case means no wheel file for that pair, so its
            // friction stays 0.
            if (string.IsNullOrEmpty(wheel) ||
                wheel.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            byte[] wdf = p_resources.Read(wheel);
            foreach ((string cid, int body, int size) in I76Catalog.Chunks(wdf))
            {
                if (cid == "WDFC" && size >= 60)
                {
                    // Pair mass together with the friction slot.
                    setup.Mass += BitConverter.ToSingle(wdf, body + 44) * 2f;
                    friction[i] = BitConverter.ToSingle(wdf, body + 48);
                    // Only the first WDFC chunk in each wheel file counts.
                    break;
                }
            }
        }
        for (int i = 0; i < 4; i++)
        {
            // Example: corner 2 (RF) uses slot 5, so wheels[2] names its tire and locators[5]
            // places it.
            int slot = WheelSlots[i];
            int ends = slot / 2;
            setup.HasWheel[i] =
                !string.IsNullOrEmpty(wheels[ends]) &&
                !wheels[ends].Equals("null", StringComparison.OrdinalIgnoreCase);
            setup.WheelPlace[i] = locators[slot];
            // A corner without a wheel gets zero grip.
            setup.WheelGrip[i] = setup.HasWheel[i] ? friction[ends] : 0f;
        }
        for (int i = 0; i < 2; i++)
        {
            setup.HasMiddle[i] =
                !string.IsNullOrEmpty(wheels[1]) &&
                !wheels[1].Equals("null", StringComparison.OrdinalIgnoreCase);
            setup.MiddlePlace[i] = locators[2 + i];
        }
        setup.MiddleGrip = friction[1];
        setup.EngineSound = I76EngSnd.Find(p_resources, engine);
        // This is -1 when no engine sound entry is found; no ENGN row can then match, so
        // EnginePeak keeps its 100000 default.
        int index = setup.EngineSound != null ? setup.EngineSound.Component : -1;
        if (index < 0)
        {
            UnityEngine.Debug.LogWarning(string.Format(
                "I76VehicleSetup: Engine {0} not found in compnent.cdf", setup.EngineLevel));
        }
        int snd = 0;
        int suspensions = 0;
        int brakeSets = 0;
        byte[] components = p_resources.Read("compnent.cdf");
        // Because of the short-circuit &&, each counter only advances on its own chunk id, so the
        // n-th ENGN, BRAK and SUSP chunks in file order are matched against index, brakes and
        // suspension respectively.
        foreach ((string cid, int body, int size) in I76Catalog.Chunks(components))
        {
            if (cid == "ENGN" && snd++ == index)
            {
                setup.EnginePeak = BitConverter.ToSingle(components, body + 4);
                setup.Mass += BitConverter.ToSingle(components, body + 8);
            }
            else if (cid == "BRAK" && suspensions++ == brakes)
            {
                setup.BrakeLevel = BitConverter.ToSingle(components, body + 4);
                setup.Mass += BitConverter.ToSingle(components, body + 8);
            }
            else if (cid == "SUSP" && brakeSets++ == suspension)
            {
                setup.SuspensionGrip = BitConverter.ToSingle(components, body + 4);
                // The stored value is read as a percentage and inverted: 25 gives (100 - 25) *
                // 0.01 = 0.75.
                setup.SuspensionStiff =
                    (100f - BitConverter.ToSingle(components, body + 8)) * 0.01f;
                setup.Mass += BitConverter.ToSingle(components, body + 12);
            }
        }
        // A total mass of zero or less falls back to 1500.
        if (setup.Mass <= 0f)
        {
            setup.Mass = 1500f;
        }
        return setup;
    }

    private static float Single(byte[] p_bytes, int p_offset)
    {
        return BitConverter.ToSingle(p_bytes, p_offset);
    }
}

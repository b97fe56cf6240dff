/*
 * Collects one mission's career counters in public fields and packs them into a fixed 214-byte
 * record. Callers fill the counters, SideCounts and Kills, then call Save, which reads them only
 * at that moment. ToBytes puts each counter at a fixed offset, and Save hands the bytes to
 * SimHandoff before writing them to the result file.
 */
using System;
using System.IO;

/// <summary>
/// The career totals of one mission, laid out as the fixed-size record the result file holds.
/// </summary>
public sealed class CareerRecord
{
    public int DirectMechKills;
    public int DirectNeutralMechKills;
    public int DirectFriendlyMechKills;
    public int DirectThingKills;
    public int DirectNeutralThingKills;
    public int DirectFriendlyThingKills;
    public int ShotsFired;
    public int Hits;
    public int NeutralHits;
    public int FriendlyHits;
    public int HitsTaken;
    public int Outcome;
    public int MechKills;
    public int NeutralMechKills;
    public int FriendlyMechKills;
    public int TeamThingKills;
    public int TeamNeutralThingKills;
    public int TeamFriendlyThingKills;
    public int TeamShotsFired;
    public int TeamFriendlyHits;
    public int TeamNeutralHits;
    public int TeamHits;
    public int TeamHitsTaken;
    public int WingmenLost;
    public int WingmenEjected;
    public int DirectVehicleKills;
    public int DirectNeutralVehicleKills;
    public int DirectFriendlyVehicleKills;
    public int VehicleKills;
    public int NeutralVehicleKills;
    public int FriendlyVehicleKills;
    public int PlayerCount;
    public int Winner;

    /// <summary>The record's size in bytes.</summary>
    public const int c_size = 214;

    /// <summary>Mechs and things per side.</summary>
    public readonly int[] SideCounts = new int[6];

    /// <summary>Kills by player against player.</summary>
    public readonly int[,] Kills = new int[8, 8];

    /// <summary>The record as bytes: little-endian 16-bit counters, the winner as a 32-bit value at the end.</summary>
    public byte[] ToBytes()
    {
        // Bytes 0 to 6 are never written, so they stay zero; the first counter starts at offset 7.
        byte[] data = new byte[c_size];
        U16(data, 7, DirectMechKills);
        U16(data, 9, DirectNeutralMechKills);
        U16(data, 11, DirectFriendlyMechKills);
        U16(data, 13, DirectThingKills);
        U16(data, 15, DirectNeutralThingKills);
        U16(data, 17, DirectFriendlyThingKills);
        U16(data, 19, ShotsFired);
        U16(data, 21, Hits);
        U16(data, 23, NeutralHits);
        U16(data, 25, FriendlyHits);
        U16(data, 27, HitsTaken);
        // Outcome takes a single byte, so only its low 8 bits are kept, and the 16-bit counters
        // after it start at the even offset 30.
        data[29] = (byte)Outcome;
        U16(data, 30, MechKills);
        U16(data, 32, NeutralMechKills);
        U16(data, 34, FriendlyMechKills);
        U16(data, 36, TeamThingKills);
        U16(data, 38, TeamNeutralThingKills);
        U16(data, 40, TeamFriendlyThingKills);
        U16(data, 42, TeamShotsFired);
        U16(data, 44, TeamFriendlyHits);
        U16(data, 46, TeamNeutralHits);
        U16(data, 48, TeamHits);
        U16(data, 50, TeamHitsTaken);
        U16(data, 52, WingmenLost);
        U16(data, 54, WingmenEjected);
        for (int i = 0; i < 6; i++)
        {
            // The six side counts fill offsets 56 to 67, two bytes each, so the vehicle counters
            // resume at 68.
            U16(data, 56 + i * 2, SideCounts[i]);
        }
        U16(data, 68, DirectVehicleKills);
        U16(data, 70, DirectNeutralVehicleKills);
        U16(data, 72, DirectFriendlyVehicleKills);
        U16(data, 74, VehicleKills);
        U16(data, 76, NeutralVehicleKills);
        U16(data, 78, FriendlyVehicleKills);
        U16(data, 80, PlayerCount);
        for (int killer = 0; killer < 8; killer++)
        {
            for (int victim = 0; victim < 8; victim++)
            {
                // The 8 by 8 matrix is stored killer-major: Kills[2, 3] lands at 82 + (2 * 8 + 3)
                // * 2 = 120, and the last entry ends at 209, right before Winner.
                U16(data, 82 + (killer * 8 + victim) * 2, Kills[killer, victim]);
            }
        }
        // BitConverter.GetBytes follows the host byte order, so Winner's four bytes fill offsets
        // 210 to 213 and end the record exactly at c_size.
        BitConverter.GetBytes(Winner).CopyTo(data, 210);
        return data;
    }

    /// <summary>
    /// Keeps only the low 16 bits, low byte first: 70000 is stored as 0x70, 0x11 and reads back as
    /// 4464, and -1 becomes 0xFF, 0xFF.
    /// </summary>
    private static void U16(byte[] p_data, int p_at, int p_value)
    {
        p_data[p_at] = (byte)p_value;
        p_data[p_at + 1] = (byte)(p_value >> 8);
    }

    /// <summary>Hands the record over and writes it to the result file: 0 on success, -1 when the file cannot be written.</summary>
    public int Save()
    {
        // The handoff copy is set before the file is opened, so it is in place even when the write
        // fails and Save returns -1.
        SimHandoff.CareerRecord = ToBytes();
        try
        {
            // OpenOrCreate writes from the start of the file without truncating it first.
            using (FileStream stream = new FileStream(SimCommandLine.ResultFile("MW2CAR.CFG"), FileMode.OpenOrCreate, FileAccess.Write))
            {
                stream.Write(SimHandoff.CareerRecord, 0, c_size);
            }
            return 0;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // Only I/O and access errors become -1; any other exception propagates to the caller.
            return -1;
        }
    }
}

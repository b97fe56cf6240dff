/*
 * Names equipment kinds by constant, each constant indexing the Kinds table of name and price.
 * Kinds has twelve entries, so its last entry has no constant.
 */
using System;
using UnityEngine;

// Equipment kinds with their names and prices.

public static class MercsEquipment
{
    public const int Engine = 0;
    public const int SingleHeatSink = 1;
    public const int DoubleHeatSink = 2;
    public const int HeatSinkUpgrade = 3;
    public const int HeatSinkDowngrade = 4;
    public const int Case = 5;
    public const int JumpJets = 6;
    public const int FerroFibrous = 7;
    public const int EndoSteel = 8;
    public const int ArmorAllocation = 9;
    public const int Masc = 10;

    /// <summary>
    /// Entries whose price is 0 are still named here. MercsItemList shows equipment names for ids 0
    /// to 11 only.
    /// </summary>
    public static readonly (string Name, int Price)[] Kinds = {
        ("Engine", 700000),
        ("Single heat sink", 2000),
        ("Double heat sink", 6000),
        ("Heatsink upgrade", 50000),
        ("Heatsink dngrade", 50000),
        ("CASE", 50000),
        ("Jump Jets", 10000),
        ("Ferro-fibrous armor upgrade", 0),
        ("Endo-steel internals upgrade", 0),
        ("Armor Allocation", 0),
        ("MASC", 10000),
        ("Max equipment", 0)
    };
}

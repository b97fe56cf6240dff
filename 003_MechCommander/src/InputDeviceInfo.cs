/*
 * Holds a device's names and its axis and button labels; Name returns the label at an index, or
 * null when the array is missing or the index is out of range.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class InputDeviceInfo
{
    public string ShortName;
    public string DisplayName;
    public string MatchName;
    public int AxisCount;
    public int ButtonCount;
    public string[] AxisNames;
    public string[] AxisShortNames;
    public string[] ButtonNames;
    public string[] ButtonShortNames;

    public static string Name(string[] names, int index)
    {
        return names != null && index >= 0 && index < names.Length ? names[index] : null;
    }
}

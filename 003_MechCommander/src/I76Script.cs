using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// A mission's script, read from its FSM chunk: the entities the machines name, the sounds and
/// paths they use, and the machines themselves. All values are little-endian, names are
/// NUL-padded 40-byte fields:
/// <code>
/// int entityCount, then per entity: name label, uint64 id (the placed object's id)
/// int soundCount,  then per sound:  name file
/// int pathCount,   then per path:   name label, int pointCount, pointCount x (float x, y, z)
/// int machineCount, then per machine:
///     name label
///     int slotCount,  slotCount x int    the slots' starting values
///     int stateCount, stateCount x int   each state's first instruction
///     int codeCount,  codeCount x instruction: int code, int argCount, argCount x int slot
/// </code>
/// An instruction's arguments are slots of its machine: a builtin reads and writes them, and a
/// constant is a slot nothing writes.
/// </summary>
public sealed class I76Script
{
    public const int NameSize = 40;

    /// <summary>The builtin names by code. Codes 0, 1, 6 and 30 are the runner's flow control.</summary>
    public static readonly string[] Builtins =
    {
        "end", "ifGoto", "attack", "sit", "moveTo", "guard", "goto", "set",
        "increment", "decrement", "random", "whoRammed", "whoShot", "timeElapsed", "objectiveSucceeded", "missionWon",
        "objectiveFailed", "missionFailed", "missionFailedText", "commBox", "radio", "radioFrom", "reserved22", "nearestEnemy",
        "nearestBuilding", "trueCheck", "falseCheck", "isEqual", "isGreater", "isLess", "not", "isEntityClose",
        "wasShot", "isHealthLess", "isAmmoLess", "wasRammed", "isDead", "false37", "hasTimedOut", "isBeforeTimeout",
        "hasArrived", "isSameEntity", "isNearPath", "isNearPathBox", "isEnemyNear", "wasAttacked", "whoAttacked", "copy",
        "followVeh", "teleport", "destroy", "movie", "camAtPath", "camLookAt", "camChase", "camPan",
        "camOrbit", "camFov", "camHold", "camMount", "camUnlook", "camRelease", "waitKey", "triggerGate",
        "evade", "toggleAvoid", "allStructuresDestroyed", "noEnemiesLeft", "setHeliHeight", "setSkill", "atFollow", "enqueueControl",
        "enqueueControlFull", "driveControl", "controlsDone", "objectiveRevealed", "radioDone", "setAggression", "setUserRadar", "radioFromCb",
        "flushRadio", "addSalvage", "siren", "setAvoid", "setMaxAttackers", "hasLineOfSight", "isAirborne", "teleportOffset",
        "false88", "hide", "startCar", "lights", "race", "artilleryOn", "artilleryRate", "stopCommBox",
    };

    public sealed class Entity
    {
        public string Label;
        public ulong Id;
    }

    public sealed class Path
    {
        public string Label;
        public Vector3[] Points;
    }

    public struct Instruction
    {
        public int Code;
        public int[] Args;
    }

    public sealed class Machine
    {
        public string Label;
        public int[] Slots;
        public int[] States;
        public Instruction[] Code;
    }

    public readonly List<Entity> Entities = new List<Entity>();
    public readonly List<string> Sounds = new List<string>();
    public readonly List<Path> Paths = new List<Path>();
    public readonly List<Machine> Machines = new List<Machine>();

    /// <summary>The script in the chunk's contents; what a short chunk lacks stays empty, and a
    /// count past the chunk's end is cut to what fits.</summary>
    public static I76Script Read(byte[] p_data, int p_at, int p_length)
    {
        var l_script = new I76Script();
        var l_reader = new Reader(p_data, p_at, Math.Min(p_data.Length, p_at + p_length));
        try
        {
            for (int i = l_reader.Count(NameSize + 8); i > 0; i--)
                l_script.Entities.Add(new Entity { Label = l_reader.Name(), Id = l_reader.U64() });
            for (int i = l_reader.Count(NameSize); i > 0; i--)
                l_script.Sounds.Add(l_reader.Name());
            for (int i = l_reader.Count(NameSize + 4); i > 0; i--)
            {
                var l_path = new Path { Label = l_reader.Name() };
                l_path.Points = new Vector3[l_reader.Count(12)];
                for (int p = 0; p < l_path.Points.Length; p++)
                    l_path.Points[p] = new Vector3(l_reader.F32(), l_reader.F32(), l_reader.F32());
                l_script.Paths.Add(l_path);
            }
            for (int i = l_reader.Count(NameSize + 12); i > 0; i--)
            {
                var l_machine = new Machine { Label = l_reader.Name() };
                l_machine.Slots = new int[l_reader.Count(4)];
                for (int s = 0; s < l_machine.Slots.Length; s++)
                    l_machine.Slots[s] = l_reader.I32();
                l_machine.States = new int[l_reader.Count(4)];
                for (int s = 0; s < l_machine.States.Length; s++)
                    l_machine.States[s] = l_reader.I32();
                l_machine.Code = new Instruction[l_reader.Count(8)];
                for (int c = 0; c < l_machine.Code.Length; c++)
                {
                    l_machine.Code[c].Code = l_reader.I32();
                    l_machine.Code[c].Args = new int[l_reader.Count(4)];
                    for (int a = 0; a < l_machine.Code[c].Args.Length; a++)
                        l_machine.Code[c].Args[a] = l_reader.I32();
                }
                l_script.Machines.Add(l_machine);
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            Debug.LogWarning("I76Script: the FSM chunk ends inside a record; the script is cut there");
        }
        return l_script;
    }

    private sealed class Reader
    {
        private readonly byte[] data;
        private readonly int end;
        private int at;

        public Reader(byte[] p_data, int p_at, int p_end)
        {
            data = p_data;
            at = p_at;
            end = p_end;
        }

        private void Need(int p_bytes)
        {
            if (at + p_bytes > end)
                throw new ArgumentOutOfRangeException(nameof(p_bytes));
        }

        public int I32()
        {
            Need(4);
            at += 4;
            return BitConverter.ToInt32(data, at - 4);
        }

        public ulong U64()
        {
            Need(8);
            at += 8;
            return BitConverter.ToUInt64(data, at - 8);
        }

        public float F32()
        {
            Need(4);
            at += 4;
            return BitConverter.ToSingle(data, at - 4);
        }

        /// <summary>A count of records of at least the given size; no more than the rest holds.</summary>
        public int Count(int p_recordSize)
        {
            if (at + 4 > end)
                return 0;
            int l_count = I32();
            return Math.Clamp(l_count, 0, (end - at) / Math.Max(1, p_recordSize));
        }

        public string Name()
        {
            Need(NameSize);
            int l_length = 0;
            while (l_length < NameSize && data[at + l_length] != 0)
                l_length++;
            string l_name = Encoding.ASCII.GetString(data, at, l_length);
            at += NameSize;
            return l_name;
        }
    }
}

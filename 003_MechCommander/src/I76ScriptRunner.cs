using System;
using UnityEngine;

/// <summary>
/// Runs a mission script's machines, one pass each per sim frame. A machine runs its current
/// state from the state's first instruction: a builtin goes to <see cref="Act"/>, which may
/// set the machine's flag, and the flow control stays here:
/// 0 end ends the pass, 1 ifGoto (state) moves to the state when the flag is set,
/// 6 goto (state) moves to it in any case, and 30 not turns the flag over.
/// A move ends the pass; the new state starts on the next frame with its flag clear. So a
/// state's orders are given again every frame for as long as the machine stays in it.
/// </summary>
public sealed class I76ScriptRunner
{
    private const int End = 0;
    private const int IfGoto = 1;
    private const int Goto = 6;
    private const int Not = 30;

    /// <summary>The most instructions one machine runs in one pass.</summary>
    private const int MaxSteps = 1000;

    public sealed class Machine
    {
        public bool Flag;
        public int State;
        internal readonly I76Script.Machine Program;
        internal readonly int[] Slots;
        internal I76Script.Instruction Current;

        internal Machine(I76Script.Machine p_program)
        {
            Program = p_program;
            Slots = (int[])p_program.Slots.Clone();
        }
    }

    public I76Script Script { get; }

    /// <summary>Runs one builtin, by code, for the machine.</summary>
    public Action<int, Machine> Act { get; init; }

    private readonly Machine[] machines;

    public I76ScriptRunner(I76Script p_script)
    {
        Script = p_script;
        machines = new Machine[p_script.Machines.Count];
        for (int i = 0; i < machines.Length; i++)
            machines[i] = new Machine(p_script.Machines[i]);
    }

    /// <summary>The value of the current instruction's argument; 0 when it has no such argument.</summary>
    public int Arg(Machine p_machine, int p_index)
    {
        int l_slot = SlotOf(p_machine, p_index);
        return l_slot >= 0 ? p_machine.Slots[l_slot] : 0;
    }

    /// <summary>Writes the current instruction's argument slot; nothing when it has no such argument.</summary>
    public void SetArg(Machine p_machine, int p_index, int p_value)
    {
        int l_slot = SlotOf(p_machine, p_index);
        if (l_slot >= 0)
            p_machine.Slots[l_slot] = p_value;
    }

    private static int SlotOf(Machine p_machine, int p_index)
    {
        int[] l_args = p_machine.Current.Args;
        if (l_args == null || p_index < 0 || p_index >= l_args.Length)
            return -1;
        int l_slot = l_args[p_index];
        return l_slot >= 0 && l_slot < p_machine.Slots.Length ? l_slot : -1;
    }

    public void RunFrame()
    {
        foreach (Machine l_machine in machines)
            Run(l_machine);
    }

    private void Run(Machine p_machine)
    {
        I76Script.Machine l_program = p_machine.Program;
        if (p_machine.State < 0 || p_machine.State >= l_program.States.Length)
            return;
        int l_at = l_program.States[p_machine.State];
        for (int l_step = 0; l_step < MaxSteps && l_at >= 0 && l_at < l_program.Code.Length; l_step++)
        {
            I76Script.Instruction l_instruction = l_program.Code[l_at++];
            p_machine.Current = l_instruction;
            switch (l_instruction.Code)
            {
                case End:
                    return;
                case Not:
                    p_machine.Flag = !p_machine.Flag;
                    break;
                case IfGoto:
                    if (!p_machine.Flag)
                        break;
                    Move(p_machine, Arg(p_machine, 0));
                    return;
                case Goto:
                    Move(p_machine, Arg(p_machine, 0));
                    return;
                default:
                    if (l_instruction.Code > 0 && l_instruction.Code < I76Script.Builtins.Length)
                        Act?.Invoke(l_instruction.Code, p_machine);
                    else
                        Debug.LogWarning($"I76ScriptRunner: {l_program.Label}: no builtin {l_instruction.Code}");
                    break;
            }
        }
    }

    private static void Move(Machine p_machine, int p_state)
    {
        if (p_state < 0 || p_state >= p_machine.Program.States.Length)
            Debug.LogWarning($"I76ScriptRunner: {p_machine.Program.Label}: no state {p_state}; the machine stops");
        p_machine.State = p_state;
        p_machine.Flag = false;
    }
}

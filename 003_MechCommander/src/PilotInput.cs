using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;

/// <summary>One pilot's input for one step: four steering axes, the button bits and the
/// pilot commands issued that microstep.</summary>
public sealed class PilotInput
{
    /// <summary>
    /// Axes are in the order of Axes; each is sent as 32 bits.
    /// </summary>
    public readonly int[] AxisValues = new int[4];
    /// <summary>PilotCommand values this pilot issued this microstep, for every
    /// client's copy of this mech (and its own).</summary>
    public readonly List<(PilotCommand, int)> Commands = new List<(PilotCommand, int)>();

    /// <summary>A copy without the pilot commands, for the lockstep bundle's substitution
    /// streak (commands are one microstep's events, never repeated).</summary>
    public PilotInput WithoutCommands()
    {
        // Buttons and axes are copied, commands are not: a repeated input must never run a command
        // a second time.
        var result = new PilotInput { ButtonBits = ButtonBits };
        Array.Copy(AxisValues, result.AxisValues, AxisValues.Length);
        return result;
    }

    /// <summary>Bit 63 of ButtonBits: this pilot is transmitting voice.</summary>
    const int VoiceBit = 63;
    /// <summary>One bit per entry of Buttons, in order.</summary>
    public ulong ButtonBits;

    /// <summary>Steering keys, in axis and bit order.</summary>
    static readonly string[] Axes = { "torso.pitch", "torso.yaw", "drive.throttle", "drive.steer" };
    /// <summary>
    /// A button's bit is its index here; inserting or reordering entries changes what recorded
    /// bundles mean, and with bit 63 used for voice no more than 63 entries may follow.
    /// </summary>
    static readonly string[] Buttons =
    {
        "jets.on", "jets.left", "jets.right",
        "jets.fore", "jets.aft", "arms.fire", "arms.next",
        "arms.fire.group",
        "arms.fire.group1", "arms.fire.group2", "arms.fire.group3",
        "arms.group.next",
        "arms.chain.toggle",
        "arms.fire.all",
        "drive.steer.dec", "drive.steer.inc",
        "nav.next", "nav.prev", "nav.clear",
        "lock.next", "lock.prev", "lock.clear",
        "lock.reticle", "lock.friend", "lock.nearest",
        "lock.lastshot", "lock.inspect",
        "piece.next", "piece.prev", "piece.clear",
        "thing.next", "thing.prev", "thing.clear",
        "mech.selfdestruct", "mech.autopilot", "next_objective", "reverse",
        "arms.fire.group4", "arms.fire.group5",
    };

    /// <summary>The local pilot's steering for this step.  Its discrete buttons are taken:
    /// they only reach the sim once per microstep.</summary>
    public static PilotInput Capture(MechPilot p_mech) => Capture(p_mech, p_take: true);

    /// <summary>The local steering's state; with <c>p_take</c> every pressed button but
    /// "reverse" and those the input map holds is consumed.</summary>
    public static PilotInput Capture(MechPilot p_mech, bool p_take)
    {
        var result = new PilotInput();
        // The shared local steering is created on first use.
        var steering = PlayerSteering.Local ??= new PlayerSteering(true);
        for (int a = 0; a < Axes.Length; a++) result.AxisValues[a] = steering[Axes[a]];
        // Torso yaw is clamped to the chassis' twist limit.
        if (p_mech != null && p_mech.Sim.MaxTorsoTwist > 0 && !p_mech.Sim.FreeTorsoTwist)
        {
            int limit = p_mech.Sim.MaxTorsoTwist;
            int yaw = result.AxisValues[1];
            int clamped = Math.Max(-limit, Math.Min(limit, yaw));
            if (clamped != yaw)
            {
                result.AxisValues[1] = clamped;
                // The input map is made to hold the clamped yaw, so input captured later starts
                // from the limit and not the raw value.
                InputMap.Set("torso.yaw", clamped);
                InputMap.Set("torso.yaw.hold", 1);
            }
        }
        for (int b = 0; b < Buttons.Length; b++)
        {
            if (steering[Buttons[b]] != 0) result.ButtonBits |= 1ul << b;
            // A pressed key is consumed, whatever the sim does with it; "reverse" and keys
            // the input map holds stay raised.
            if (p_take && Buttons[b] != "reverse" && !InputMap.Has(Buttons[b])) steering[Buttons[b]] = 0;
        }
        if (VoiceBus.Transmitting) result.ButtonBits |= 1ul << VoiceBit;
        // One microstep's pilot commands, for the remote replicas.
        if (p_take) result.Commands.AddRange(PilotCommands.Drain());
        return result;
    }
    /// <summary>Another device's state on the same layout.</summary>
    public static PilotInput Of(PlayerSteering p_steering)
    {
        var result = new PilotInput();
        for (int a = 0; a < Axes.Length; a++) result.AxisValues[a] = p_steering[Axes[a]];
        for (int b = 0; b < Buttons.Length; b++)
            if (p_steering[Buttons[b]] != 0) result.ButtonBits |= 1ul << b;
        return result;
    }

    /// <summary>Writes this input into the mech's steering, sets its voice flag and runs
    /// the pilot commands on it.</summary>
    public void ApplyTo(MechPilot p_mech)
    {
        var steering = (PlayerSteering)p_mech.Sim.m_steering;
        for (int a = 0; a < Axes.Length; a++) steering[Axes[a]] = AxisValues[a];
        // All listed buttons are written, cleared ones as 0, so nothing carries over from an
        // earlier step.
        for (int b = 0; b < Buttons.Length; b++) steering[Buttons[b]] = (ButtonBits >> b & 1) != 0 ? 1 : 0;
        p_mech.VoiceTransmitting = (ButtonBits & (1ul << VoiceBit)) != 0;
        foreach (var (command, arg) in Commands) p_mech.RunCommand(command, arg);
    }

    public void Write(NetProtocol.Writer p_w)
    {
        foreach (int v in AxisValues) p_w.U32((uint)v);
        // The command count is capped at 255 to fit one byte; any command beyond that is not sent.
        p_w.U64(ButtonBits).U8(Math.Min(Commands.Count, 255));
        for (int i = 0; i < Commands.Count && i < 255; i++) p_w.U8((int)Commands[i].Item1).U32((uint)Commands[i].Item2);
    }

    public static PilotInput Read(NetProtocol.Reader p_r)
    {
        var result = new PilotInput();
        for (int i = 0; i < result.AxisValues.Length; i++) result.AxisValues[i] = (int)p_r.U32();
        result.ButtonBits = p_r.U64();
        int count = p_r.U8();
        // Reading stops on a broken stream instead of filling the list with bad commands.
        for (int i = 0; i < count && p_r.Ok; i++) result.Commands.Add(((PilotCommand)p_r.U8(), (int)p_r.U32()));
        return result;
    }

    /// <summary>
    /// A single shared instance; it must not be changed.
    /// </summary>
    public static readonly PilotInput Empty = new PilotInput();
}

/// <summary>One microstep's input for every pilot, the host's lockstep unit.</summary>
public sealed class Bundle
{
    public int Step;
    public PilotInput[] Inputs = Array.Empty<PilotInput>();
    /// <summary>
    /// Bit s marks slot s; sent as one byte, so only slots 0 to 7 fit.
    /// </summary>
    public int LeftMask;       // slots whose pilot left the game as of this step

    public void Write(NetProtocol.Writer p_w)
    {
        int mask = 0;
        // Bit s of the mask says slot s has an input; null inputs are left out and read back as
        // null, and slots past 8 are not written.
        for (int s = 0; s < Inputs.Length && s < 8; s++) if (Inputs[s] != null) mask |= 1 << s;
        p_w.U32((uint)Step).U8(Inputs.Length).U8(mask);
        for (int s = 0; s < Inputs.Length && s < 8; s++) Inputs[s]?.Write(p_w);
        p_w.U8(LeftMask);
    }

    public byte[] ToArray()
    {
        var w = new NetProtocol.Writer();
        Write(w);
        return w.ToArray();
    }

    public static Bundle Read(NetProtocol.Reader p_r)
    {
        var result = new Bundle { Step = (int)p_r.U32() };
        // At most 8 slots are read, matching what Write can mark in its mask.
        int slots = Math.Min(p_r.U8(), 8);
        int mask = p_r.U8();
        result.Inputs = new PilotInput[slots];
        for (int s = 0; s < slots; s++)
            if ((mask & (1 << s)) != 0) result.Inputs[s] = PilotInput.Read(p_r);
        result.LeftMask = p_r.U8();
        return result;
    }

    public static Bundle Read(byte[] p_data) => Read(new NetProtocol.Reader(p_data, 0, p_data.Length));
}

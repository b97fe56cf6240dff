using Demech2;
using UnityEngine;

/// <summary>
/// The local star's radio: orders from the command computer to the starmates, and the
/// starmates' voices.
/// </summary>
public static class SquadRadio
{
    private const int Slots = 8;

    /// <summary>The voice each star slot speaks with, a call sign's slot; -1 for the slot's own.</summary>
    private static readonly int[] s_voices = { -1, -1, -1, -1, -1, -1, -1, -1 };

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        for (int i = 0; i < Slots; i++)
            s_voices[i] = -1;
    }

    /// <summary>
    /// A command computer order: it goes out as a pilot command, so every copy of the match runs
    /// it in the same step. The slot travels as the argument's signed high byte.
    /// </summary>
    public static void RunStarCommand(int p_command, int p_slot)
    {
        PilotCommands.Issue(PilotCommand.StarOrder, (p_command & 0xff) | ((p_slot & 0xff) << 8));
    }

    /// <summary>Runs an order as the pilot's own: for one slot, or for every slot when it is negative.</summary>
    public static void RunOrderFor(MechPilot p_pilot, int p_order, sbyte p_slot)
    {
        if (p_pilot == null || p_pilot.Sim.m_player == null)
            return;
        int previous = StarOrders.s_orderer;
        StarOrders.s_orderer = p_pilot.Sim.m_player.m_index;
        try
        {
            if (p_slot >= 0)
                StarOrders.OrderStarSlot(p_slot, p_order);
            else
                for (int i_slot = 1; i_slot < Slots; i_slot++)
                    StarOrders.OrderStarSlot(i_slot, p_order);
        }
        finally
        {
            StarOrders.s_orderer = previous;
        }
    }

    /// <summary>The voice a slot speaks with, from its pilot's data: the call sign of that slot.</summary>
    public static void SetSquadVoice(int p_slot, int p_group)
    {
        if (p_slot >= 0 && p_slot < Slots)
            s_voices[p_slot] = p_group;
    }

    /// <summary>A starmate's report, under the call sign of the slot's voice.</summary>
    public static void SquadEventSpeech(int p_event, int p_slot)
    {
        if (p_event < 0 || p_event >= StarOrders.LancemateSpeech.Length)
            return;
        int voice = p_slot >= 0 && p_slot < Slots && s_voices[p_slot] >= 0 ? s_voices[p_slot] : p_slot;
        int callSign = voice >= 0 && voice < StarOrders.SlotSpeech.Length ? StarOrders.SlotSpeech[voice] : 0;
        MissionSpeech.QueueSpeech(callSign, StarOrders.LancemateSpeech[p_event], -1, false);
    }

    /// <summary>Each starmate answers by call sign: 0 the whole star, 1 and 2 the starmate in that slot.</summary>
    public static void SquadRollCall(int p_which)
    {
        int count = StarOrders.GetLocalStarSize();
        for (int i_slot = 1; i_slot < count && i_slot < StarOrders.SlotSpeech.Length; i_slot++)
        {
            if (p_which != 0 && p_which != i_slot)
                continue;
            if (StarOrders.FindStarSlotPlayer(i_slot) >= 0)
                SquadEventSpeech(1, i_slot);
        }
    }
}

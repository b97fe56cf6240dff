using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Demech2
{
    /// <summary>The input map: control channels driven by analogue and
    /// discrete bindings, plus the game key bindings. Ranges are held as
    /// 16.16 fixed point, so output is <c>position &gt;&gt; OutputShift</c>.</summary>
    public static class InputMap
    {
        /// <summary>
        /// Axis channels hold a position; Button reads the held state; Press passes only the press
        /// edge.
        /// </summary>
        private enum ChannelKind
        {
            Axis,
            Button,
            Press
        }

        /// <summary>One control channel: kind, rest value, range bounds,
        /// ramp/output shifts, the keys that move it and what it drives.</summary>
        private sealed class Channel
        {
            public string Name;
            public ChannelKind Kind;
            /// <summary>
            /// Rest, Min and Max are in channel units; they are shifted into 16.16 when an axis is
            /// built.
            /// </summary>
            public int Rest;
            public int Min;
            public int Max;
            public int RampShift;
            public int OutputShift;
            public bool MenuOnly;

            /// <summary>The axis's rate is its position itself.</summary>
            public bool Recenters;

            public string IncKey;
            public string DecKey;
            public string HoldKey;
            public string CenterKey;
            public string Drives;

            /// <summary>The value popped this frame.</summary>
            public int Value;
        }

        /// <summary>A channel's axis state, in fixed-point fraction units
        /// (positions and rates in 65536ths), plus the keys that drive it.</summary>
        private sealed class Axis
        {
            public Channel Output;

            /// <summary>The position doubles as the rate.</summary>
            public bool RateIsPosition;
            public int OwnRate;
            public int Position;
            public int Range;
            public int MinFixed;
            public int OutputShift;
            public int Rest;
            public int RampShift;
            public Channel PlusHeld;
            public Channel MinusHeld;
            public Channel SetHeld;
            public Channel ResetHeld;

            /// <summary>The keys drove the axis this frame.</summary>
            public bool Driven;

            /// <summary>The velocity the hold ramp runs on.</summary>
            public int Rate
            {
                get => RateIsPosition ? Position : OwnRate;

                set
                {
                    if (RateIsPosition)
                    {
                        Position = value;
                    }
                    else
                    {
                        OwnRate = value;
                    }
                }
            }
        }

        /// <summary>A device input the map samples, addressed by its path.</summary>
        public sealed class InputSource
        {
            public string Path;
            public int Mods;

            /// <summary>The sources sharing this one's path.</summary>
            public List<InputSource> Siblings;

            /// <summary>The resolved device object.</summary>
            public object Control;

            /// <summary>The sampled state: held now, held last update, and
            /// per-frame values.</summary>
            public bool Held;
            public bool Previous;
            public bool Tapped;
            public bool FrameDown;
            public bool FrameTapped;
            public float FrameValue;
        }

        /// <summary>An input driving an analogue channel; without an
        /// <see cref="Input"/> only the channel's keys drive it.</summary>
        private sealed class AnalogBinding
        {
            public Axis Axis;
            public InputSource Input;
            public int Sign = 1;
            public int LastValue;
            public bool MenuOnly;

            public bool HasChannel => Input != null;
        }

        /// <summary>An input switching a discrete channel.</summary>
        private sealed class DiscreteBinding
        {
            public Channel Output;
            public InputSource Input;

            /// <summary>Only the press is forwarded.</summary>
            public bool Edge;

            public bool Previous;
            public bool MenuOnly;
        }

        /// <summary>An input bound to a game key code, fired on the press edge.</summary>
        public sealed class GameKeyBinding
        {
            public int Action;
            public InputSource Input;

            /// <summary>The held state when the frame's keys were gathered.</summary>
            public bool FrameHeld;
        }

        private static Channel[] s_channels;
        private static bool loaded;
        private static int lastClock;

        /// <summary>
        /// The channel table is built on first use and kept for the process's life; Load only
        /// resets values.
        /// </summary>
        private static Channel[] Channels => s_channels ?? (s_channels = LoadChannels());

        private static Channel[] LoadChannels()
        {
            ChannelRow[] rows = SimTables.ControlChannels;
            Channel[] channels = new Channel[rows.Length];
            for (int index = 0; index < rows.Length; index++)
            {
                ChannelRow row = rows[index];
                channels[index] = new Channel
                {
                    Name = row.id,
                    Kind = (ChannelKind)Enum.Parse(typeof(ChannelKind), row.kind),
                    Rest = row.rest,
                    Min = row.low,
                    Max = row.high,
                    RampShift = row.rampShift,
                    OutputShift = row.scaleShift,
                    MenuOnly = row.menuOnly,
                    Recenters = row.recenters,
                    IncKey = row.incKey,
                    DecKey = row.decKey,
                    HoldKey = row.holdKey,
                    CenterKey = row.centerKey,
                    Drives = row.drives
                };
            }
            return channels;
        }

        /// <summary>The input sources the bindings sample.</summary>
        public static List<InputSource> Inputs => inputs;

        public static List<GameKeyBinding> GameKeyBindings => gameKeyBindings;

        /// <summary>Whether the bindings loaded.</summary>
        public static bool Loaded => loaded;

        /// <summary>
        /// Resets statics when entering play mode with domain reload off, so stale flags don't
        /// carry into the next session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            loaded = false;
            GameplayInputEnabled = true;
            FreeTorsoPan = false;
        }

        // When off, only the menu bindings run.
        public static bool GameplayInputEnabled = true;

        /// <summary>Spins the torso yaw freely instead of through its bindings.</summary>
        public static bool FreeTorsoPan;
        /// <summary>
        /// The half-revolution of the free torso pan in 16.16; the pan wraps at plus or minus this
        /// value.
        /// </summary>
        private const int FreeSpinRate = 0xb40000;

        /// <summary>The channel's value; 0 for an unknown channel.</summary>
        public static int Get(string p_name)
        {
            Channel channel = FindChannel(p_name);
            return channel == null ? 0 : channel.Value;
        }

        /// <summary>The channel's value as this frame's analogue bindings
        /// would set it, ahead of the tick.</summary>
        public static int Peek(string p_name)
        {
            Channel channel = FindChannel(p_name);
            if (channel == null)
            {
                return 0;
            }
            int value = channel.Value;
            // Without bindings, with gameplay input off, or for a free-panned torso yaw, the
            // stored value is returned unchanged.
            if (!loaded || !GameplayInputEnabled
                || (FreeTorsoPan && channel.Name == "torso.yaw"))
            {
                return value;
            }
            foreach (AnalogBinding binding in analogBindings)
            {
                Axis axis = binding.Axis;
                // Only device bindings for this channel count; keys-only and menu-only bindings
                // are passed over.
                if (!ReferenceEquals(axis.Output, channel) || !binding.HasChannel || binding.MenuOnly)
                {
                    continue;
                }
                if (axis.Driven)
                {
                    // The keys drove the axis this frame and the axis's
                    // value is the channel's.
                    return channel.Value;
                }
                // The device value is clamped to -65536..65536 and moved into 0..131072; halving
                // range times that maps it onto Min..Max. For example, with Min 0, Max 100 and a
                // centred device, t = 65536 * 100 / 2 = 50 << 16.
                long t = Math.Max(-65536, Math.Min(65536, Host.Input.AxisValue(binding.Input) * binding.Sign)) + 65536;
                t = (axis.Range * t) / 2 + axis.MinFixed;
                // If several bindings share the channel, the last one wins.
                value = (int)(t >> axis.OutputShift);
            }
            return value;
        }

        public static bool Has(string p_name) => FindChannel(p_name) != null;

        /// <summary>Sets the channel (same scale as Get).</summary>
        public static void Set(string p_name, int p_value)
        {
            Channel channel = FindChannel(p_name);
            if (channel != null)
            {
                channel.Value = p_value;
            }
        }

        /// <summary>(Re)loads the bindings, resetting every channel to its
        /// rest value.</summary>
        public static void Load()
        {
            axes.Clear();
            analogBindings.Clear();
            discreteBindings.Clear();
            gameKeyBindings.Clear();
            inputs.Clear();

            foreach (Channel channel in Channels)
            {
                // Axes start at rest in output scale; discrete channels start off.
                channel.Value = (channel.Kind == ChannelKind.Axis) ? ((channel.Rest << 16) >> channel.OutputShift) : 0;
            }

            // The host adds the sources and bindings through AddInput and the Bind methods, after
            // the lists were cleared.
            Host.Input.LoadBindings();
            GameKeys.Load();
            loaded = true;
            // The clock is taken here so the first tick does not ramp over the time spent loading.
            lastClock = Clock.g_currentClock;
        }

        /// <summary>Adds an input source; sources with the same path share
        /// their sibling list.</summary>
        public static InputSource AddInput(string p_path, int p_mods)
        {
            InputSource source = new InputSource { Path = p_path, Mods = p_mods };
            foreach (InputSource other in inputs)
            {
                if (other.Path == p_path)
                {
                    // Every source with the same path shares one sibling list, so all of them see
                    // each other.
                    source.Siblings = other.Siblings;
                    break;
                }
            }
            source.Siblings = source.Siblings ?? new List<InputSource>();
            source.Siblings.Add(source);
            inputs.Add(source);
            return source;
        }

        /// <summary>Binds an input source to the named analogue channels; a
        /// leading '-' inverts. <paramref name="p_input"/> may be null.</summary>
        public static void BindAxis(string[] p_channels, InputSource p_input, bool p_invert)
        {
            foreach (string name in p_channels)
            {
                bool negate = name.StartsWith("-", StringComparison.Ordinal);
                Channel channel = FindChannel(negate ? name.Substring(1) : name);
                if (channel == null || channel.Kind != ChannelKind.Axis)
                {
                    continue;
                }
                analogBindings.Add(new AnalogBinding
                {
                    Axis = GetAxis(channel),
                    Input = p_input,
                    Sign = (negate != p_invert) ? -1 : 1,
                    MenuOnly = channel.MenuOnly
                });
            }
        }

        /// <summary>Binds an input to the named channels and, for a positive
        /// code, to a game key; a channel that drives an axis gives that
        /// axis a keys-only binding.</summary>
        public static void BindButton(string[] p_channels, int p_gameKey, InputSource p_input)
        {
            foreach (string name in p_channels)
            {
                Channel channel = FindChannel(name);
                if (channel == null)
                {
                    continue;
                }
                discreteBindings.Add(new DiscreteBinding
                {
                    Output = channel,
                    Input = p_input,
                    Edge = channel.Kind == ChannelKind.Press,
                    MenuOnly = channel.MenuOnly
                });
                // A channel that drives an axis gets one keys-only binding on that axis, so its
                // keys work even with no device bound.
                Channel holder = FindChannel(channel.Drives);
                if (holder != null)
                {
                    AddKeysBinding(holder);
                }
            }
            // A code of zero or less binds no game key.
            if (p_gameKey > 0)
            {
                gameKeyBindings.Add(new GameKeyBinding
                {
                    Action = p_gameKey,
                    Input = p_input
                });
            }
        }

        private static void AddKeysBinding(Channel p_sink)
        {
            foreach (AnalogBinding binding in analogBindings)
            {
                // One binding per axis is enough for the keys to run, so a second one is not
                // added.
                if (ReferenceEquals(binding.Axis.Output, p_sink))
                {
                    return;
                }
            }
            analogBindings.Add(new AnalogBinding
            {
                Axis = GetAxis(p_sink),
                MenuOnly = p_sink.MenuOnly
            });
        }

        private static Channel FindChannel(string p_name)
        {
            // Null or empty names find nothing, so absent key names leave the axis keys unset.
            if (string.IsNullOrEmpty(p_name))
            {
                return null;
            }
            foreach (Channel channel in Channels)
            {
                if (string.Equals(channel.Name, p_name, StringComparison.OrdinalIgnoreCase))
                {
                    return channel;
                }
            }
            return null;
        }

        /// <summary>
        /// One Axis per channel is shared by all its bindings, so keys and devices move the same
        /// position.
        /// </summary>
        private static Axis GetAxis(Channel p_sink)
        {
            foreach (Axis axis in axes)
            {
                if (ReferenceEquals(axis.Output, p_sink))
                {
                    return axis;
                }
            }
            Axis axisInfo = new Axis
            {
                Output = p_sink,
                RateIsPosition = p_sink.Recenters,
                Range = p_sink.Max - p_sink.Min,
                MinFixed = p_sink.Min << 16,
                OutputShift = p_sink.OutputShift,
                RampShift = p_sink.RampShift
            };
            // Rest in normalised units, -65536..65536. For example, rest 50 on a range of 0..100
            // gives ((50 << 16) * 2) / 100 - 65536 = 0. A channel with Min equal to Max divides by
            // zero here.
            axisInfo.Rest = (((p_sink.Rest << 16) - axisInfo.MinFixed) << 1) / axisInfo.Range - (1 << 16);
            axisInfo.Position = axisInfo.Rest;
            axisInfo.PlusHeld = FindChannel(p_sink.IncKey);
            axisInfo.MinusHeld = FindChannel(p_sink.DecKey);
            axisInfo.SetHeld = FindChannel(p_sink.HoldKey);
            axisInfo.ResetHeld = FindChannel(p_sink.CenterKey);
            axes.Add(axisInfo);
            return axisInfo;
        }

        private static bool Held(Channel p_sink)
        {
            return p_sink != null && p_sink.Value != 0;
        }

        /// <summary>The axis keys: reset and hold take over the axis, the
        /// plus/minus keys ramp the rate up to its limit, and with no key
        /// down the rate falls back to zero. Returns whether the keys drive
        /// the axis.</summary>
        private static bool UpdateAxisFromKeys(AnalogBinding p_binding, int p_deltaTime)
        {
            Axis axis = p_binding.Axis;
            bool driven = axis.Driven;

            if (Held(axis.ResetHeld))
            {
                // Reset and hold are applied again here, after the start of the update already
                // applied them, so they still win over the movement keys.
                if (p_binding.HasChannel)
                {
                    Host.Input.CenterAxis(p_binding.Input);
                }
                axis.Rate = 0;
                axis.Position = axis.Rest;
                driven = true;
            }
            else if (Held(axis.SetHeld))
            {
                // Lock the axis in place.
                axis.Rate = 0;
                axis.Position = PositionOf(axis);
                driven = true;
            }

            // This tests the flag as it was when the method started; the start of the update
            // clears it, so a second binding on the same axis in one update skips the ramp.
            if (!axis.Driven)
            {
                // Ramp the rate up while a movement key is down, back to zero
                // once it is let go, under its limit either way.
                if (Held(axis.PlusHeld))
                {
                    if (axis.Rate < 0)
                    {
                        // Pressing the opposite direction drops the rate to zero first, so the
                        // turn does not drift the wrong way.
                        axis.Rate = 0;
                    }
                    // Each clock unit adds 3 << RampShift, capped at half the full scale per
                    // update; the position stops at plus or minus one full scale.
                    axis.Rate = Math.Min(axis.Rate + ((p_deltaTime * 3) << axis.RampShift), 1 << 15);
                    axis.Position = Math.Min(axis.Position + axis.Rate, 1 << 16);
                    driven = true;
                }

                if (Held(axis.MinusHeld))
                {
                    if (axis.Rate > 0)
                    {
                        axis.Rate = 0;
                    }
                    axis.Rate = Math.Max(axis.Rate - ((p_deltaTime * 3) << axis.RampShift), -(1 << 15));
                    axis.Position = Math.Max(axis.Position + axis.Rate, -(1 << 16));
                    driven = true;
                }

                // With no key down, a recentring axis returns to zero position, because its rate
                // is its position.
                if (!driven)
                {
                    axis.Rate = 0;
                }
            }

            axis.Driven = driven;
            return driven;
        }

        /// <summary>The inverse of the axis scaling: position from the
        /// channel's current value.</summary>
        private static int PositionOf(Axis p_axis)
        {
            if (p_axis.Range == 0)
            {
                // A zero range has no inverse; int.MinValue is clamped to the bottom of the range
                // when applied.
                return int.MinValue;
            }
            return (int)(((((long)p_axis.Output.Value << p_axis.OutputShift) - p_axis.MinFixed) * 2 - ((long)65536 * p_axis.Range)) / p_axis.Range);
        }

        public static void Tick()
        {
            if (!loaded)
            {
                return;
            }
            int clock = Clock.g_currentClock;
            // Unsigned wrap of the clock is not handled; deltaTime is whatever the difference
            // gives.
            int deltaTime = clock - lastClock;
            lastClock = clock;
            UpdateInputs(deltaTime);
        }

        /// <summary>Runs the bindings over this tick's clock delta: samples
        /// the inputs, updates the discrete and analogue channels and fires
        /// the game keys pressed since the last update.</summary>
        private static void UpdateInputs(int p_deltaTime)
        {
            foreach (AnalogBinding binding in analogBindings)
            {
                Axis axis = binding.Axis;
                if (Held(axis.ResetHeld))
                {
                    if (binding.HasChannel)
                    {
                        Host.Input.CenterAxis(binding.Input);
                    }
                    axis.Position = axis.Rest;
                    axis.Rate = 0;
                    binding.LastValue = 0;
                }
                else if (Held(axis.SetHeld))
                {
                    axis.Rate = 0;
                    axis.Position = PositionOf(axis);
                    if (binding.HasChannel)
                    {
                        Host.Input.MoveAxis(binding.Input, axis.Position * binding.Sign);
                    }
                }
                // Driven is cleared for all axes before any binding runs, so the first binding on
                // an axis each update sees it free.
                axis.Driven = false;
            }

            // Discrete channels re-accumulate from scratch each update.
            foreach (Channel channel in Channels)
            {
                if (channel.Kind != ChannelKind.Axis)
                {
                    channel.Value = 0;
                }
            }
            // Sample every input once.
            foreach (InputSource source in inputs)
            {
                // Previous is taken before sampling, so a held-and-not-previous pair marks the
                // press edge for the game keys.
                source.Previous = source.Held;
                source.Held = Host.Input.Pressed(source);
                source.Tapped = false;
            }

            foreach (DiscreteBinding binding in discreteBindings)
            {
                if (!GameplayInputEnabled && !binding.MenuOnly)
                {
                    continue;
                }
                bool held = binding.Input.Held;
                // A press binding sets its channel only on the update the key goes down; the OR
                // lets several bindings share a channel.
                if (!binding.Edge || !binding.Previous)
                {
                    binding.Output.Value |= held ? 1 : 0;
                }
                binding.Previous = held;
            }

            // The free torso pan leaves the torso yaw to UpdateFreeTorsoPan.
            bool freePan = FreeTorsoPan && GameplayInputEnabled;
            foreach (AnalogBinding binding in analogBindings)
            {
                if (!GameplayInputEnabled && !binding.MenuOnly)
                {
                    continue;
                }
                Axis axis = binding.Axis;
                if (freePan && axis.Output.Name == "torso.yaw")
                {
                    continue;
                }
                if (!UpdateAxisFromKeys(binding, p_deltaTime) && binding.HasChannel)
                {
                    int rateValue = Host.Input.AxisValue(binding.Input) * binding.Sign;
                    // A changed device value moves the axis; an unchanged one
                    // only while the rate is the position.
                    if (binding.LastValue != rateValue)
                    {
                        axis.Position = rateValue;
                    }
                    else if (axis.Rate == axis.Position)
                    {
                        axis.Position = rateValue;
                    }
                    binding.LastValue = rateValue;
                }

                // Same mapping as in Peek: clamp to the normalised range, then scale onto Min..Max
                // and shift to output units.
                long range = Math.Max(-1 << 16, Math.Min(1 << 16, axis.Position)) + (1 << 16);
                range = (axis.Range * range) / 2 + axis.MinFixed;
                axis.Output.Value = (int)(range >> axis.OutputShift);
            }

            if (freePan)
            {
                UpdateFreeTorsoPan(p_deltaTime);
            }

            // Game keys are skipped while gameplay input is off, when the host fires keys per
            // frame itself, or while dead in the match.
            if (!GameplayInputEnabled || Host.Input.KeysPerFrame || Host.Input.DeadInMatch)
            {
                return;
            }
            foreach (GameKeyBinding binding in gameKeyBindings)
            {
                if (binding.Input.Held && !binding.Input.Previous
                    && !Host.Input.KeyTaken(binding.Input))
                {
                    GameKeys.RunGameKey(binding.Action);
                }
            }
        }

        /// <summary>The free torso pan: the torso yaw spins at a fixed rate
        /// under its keys and inputs, wrapping around.</summary>
        private static void UpdateFreeTorsoPan(int p_deltaTime)
        {
            Channel channel = FindChannel("torso.yaw");
            Axis axis = GetAxis(channel);

            if (Held(axis.ResetHeld))
            {
                // Reset the mouse turn, and the pan value rests.
                Host.Input.CenterMouseX();
                channel.Value = 0;
                return;
            }

            long value = 0;
            if (Held(axis.PlusHeld))
            {
                // Fixed rate per clock unit: FreeSpinRate / 181 of the half-revolution each unit.
                value += (long)FreeSpinRate * p_deltaTime / Clock.TicksPerSecond;
            }
            if (Held(axis.MinusHeld))
            {
                value -= (long)FreeSpinRate * p_deltaTime / Clock.TicksPerSecond;
            }
            foreach (AnalogBinding binding in analogBindings)
            {
                if (!ReferenceEquals(binding.Axis, axis) || !binding.HasChannel)
                {
                    continue;
                }
                // When the mouse gives a turn, that turn is used and this binding's axis value is
                // not added.
                if (Host.Input.MouseTurn(binding.Input, axis.Range, binding.Sign, out long mouseTurn))
                {
                    // The mouse takes the turn outright.
                    value += mouseTurn;
                    continue;
                }
                value += (long)Host.Input.AxisValue(binding.Input) * binding.Sign * FreeSpinRate / 65536
                    * p_deltaTime / Clock.TicksPerSecond;
            }

            // The wrap: shifts by whole revolutions.
            long wrapped = (channel.Value + value) % (2L * FreeSpinRate);
            if (wrapped > FreeSpinRate)
            {
                wrapped -= 2L * FreeSpinRate;
            }
            else if (wrapped <= -FreeSpinRate)
            {
                wrapped += 2L * FreeSpinRate;
            }
            channel.Value = (int)wrapped;
        }

        private static readonly List<Axis> axes = new List<Axis>();
        private static readonly List<AnalogBinding> analogBindings = new List<AnalogBinding>();
        private static readonly List<DiscreteBinding> discreteBindings = new List<DiscreteBinding>();
        private static readonly List<GameKeyBinding> gameKeyBindings = new List<GameKeyBinding>();
        private static readonly List<InputSource> inputs = new List<InputSource>();
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Demech2;
using UnityEngine;
using Xunit;

/// <summary>A match between two lobbies on this machine's loopback. The joiner's side is the
/// game's own (NetMatchDriver over Lockstep); the host's side is played here: it starts the
/// steps once the joiner has loaded and sends each step's bundle with the input it got.</summary>
public class NetMatchTests : IDisposable
{
	private readonly string app = Path.Combine(Path.GetTempPath(), "net-" + Guid.NewGuid().ToString("N"));
	private readonly NetLobby host;
	private readonly NetLobby joiner;

	public NetMatchTests()
	{
		// Input capture reads the control channels, which the process keeps once read: the shipped
		// tables, as the program itself reads them.
		PlayerHost.SetPaths(Path.Combine(app, "Data"), Path.Combine(app, "persistent"), Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
		PlayerHost.SetScenes(new[] { "Match" }, p_name => { });
		PlayerHost.LoadFirstScene("Match", typeof(NetLobby).Assembly, typeof(Demech2.Host).Assembly);
		host = NetLobby.Host(new NetLobby.MatchSlot { Name = "Host" }, 0);
		joiner = NetLobby.Join(new NetLobby.MatchSlot { Name = "Joiner", Team = 1 }, host.Port);
	}

	public void Dispose()
	{
		Lockstep.End();
		joiner.Leave();
		host.Leave();
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

	private bool Until(Func<bool> p_done)
	{
		for (int i = 0; i < 2000; i++)
		{
			if (p_done())
				return true;
			host.Poll();
			joiner.Poll();
			Thread.Sleep(1);
		}
		return false;
	}

	[Fact]
	public void JoinerStepsTheHostsBundles()
	{
		Assert.True(Until(() => joiner.State == NetLobby.Phase.InLobby && joiner.Slots.Count == 2));
		host.StartMatch("TEST", false);
		Assert.True(Until(() => joiner.State == NetLobby.Phase.InMatch));
		Assert.Equal(1, joiner.LocalSlot);

		GameObject holder = new GameObject("World");
		SceneModel world = holder.AddComponent<SceneModel>();
		world.Sim.m_players.Add(new Player { m_index = 0, m_name = "Host" });
		world.Sim.m_players.Add(new Player { m_index = 1, m_name = "Joiner" });
		NetMatchDriver.Prepare(world);
		NetMatchDriver driver = NetMatchDriver.Begin(holder, world);
		List<int> ran = new List<int>();
		Lockstep.StepChecksum += (p_step, p_hash, p_parts) => ran.Add(p_step);

		Dictionary<int, PilotInput> inputs = new Dictionary<int, PilotInput>();
		void HostTakes()
		{
			while (host.TryReceive(out int from, out NetProtocol.Reader r))
			{
				NetProtocol.PeerMsg kind = (NetProtocol.PeerMsg)r.U8();
				if (kind == NetProtocol.PeerMsg.Loaded)
					host.Broadcast(new NetProtocol.Writer(NetProtocol.PeerMsg.Go).ToArray());
				else if (kind == NetProtocol.PeerMsg.Input && from == 1)
					inputs[(int)r.U32()] = PilotInput.Read(r);
			}
		}
		List<int> built = new List<int>();
		for (int frame = 0; frame < 100 && ran.Count < 10; frame++)
		{
			host.Poll();
			PlayerHost.RunFrame();
			// The world's SimLoop would run lockstep's frame.
			Lockstep.Frame();
			HostTakes();
			if (!driver.Begun || built.Count >= 10)
				continue;
			Bundle bundle = new Bundle { Step = built.Count, Inputs = new[] { PilotInput.Empty, inputs.GetValueOrDefault(built.Count) ?? PilotInput.Empty } };
			NetProtocol.Writer sending = new NetProtocol.Writer(NetProtocol.PeerMsg.Bundle);
			bundle.Write(sending);
			host.Broadcast(sending.ToArray());
			built.Add(bundle.Step);
			Thread.Sleep(2);
		}
		// The joiner ran the host's steps in order, and sent its own input for each step two
		// steps on, for the host's bundles.
		Assert.Equal(built, ran);
		Assert.True(Until(() => { HostTakes(); return inputs.Count == 10; }));
		Assert.Equal(new[] { 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 }, new SortedSet<int>(inputs.Keys));
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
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

	/// <summary>The match's world, a host and a joiner, and the game's driver begun on it.</summary>
	internal static NetMatchDriver BeginDriver()
	{
		GameObject holder = new GameObject("World");
		SceneModel world = holder.AddComponent<SceneModel>();
		world.Sim.m_players.Add(new Player { m_index = 0, m_name = "Host" });
		world.Sim.m_players.Add(new Player { m_index = 1, m_name = "Joiner" });
		NetMatchDriver.Prepare(world);
		return NetMatchDriver.Begin(holder, world);
	}

	[Fact]
	public void JoinerStepsTheHostsBundles()
	{
		Assert.True(Until(() => joiner.State == NetLobby.Phase.InLobby && joiner.Slots.Count == 2));
		host.StartMatch("TEST", false);
		Assert.True(Until(() => joiner.State == NetLobby.Phase.InMatch));
		Assert.Equal(1, joiner.LocalSlot);

		NetMatchDriver driver = BeginDriver();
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

/// <summary>A match between two programs on this machine's loopback, each over its own install
/// of two animated chassis and a match map: the host is played here, the joiner is the player
/// in a process of its own. Each peer opens the lobby from the main menu and holds its throttle
/// key, the joiner its steer key too; the host leaves the match.</summary>
[Collection("PlayerHost")]
public class NetMatchProgramTests : IDisposable
{
	private readonly ProgramRun run = new ProgramRun();
	private readonly string joinerApp;
	private readonly StringBuilder joinerLog = new StringBuilder();
	private System.Diagnostics.Process joiner;

	public NetMatchProgramTests() => joinerApp = Path.Combine(run.App, "joiner");

	public void Dispose()
	{
		if (joiner != null && !joiner.HasExited)
		{
			joiner.Kill();
			joiner.WaitForExit();
		}
		joiner?.Dispose();
		NetLobby.Current?.Leave();
		run.Dispose();
	}

	/// <summary>An install in p_app/mw2: chassis TESTMECH and TSTBMECH (the box with a motion
	/// record and a reel task) with their stock configs, and TESTSCN1, a map taking in stars 0 and 1
	/// and no objective table; W raises the throttle and D steers. The preferences name p_port and record movies.</summary>
	private static string Install(string p_app, int p_port)
	{
		byte[] mech = MissionInstall.Mech(MissionInstall.Chunk("ANIM", 20, a => a.Write((short)-1)),
			MissionInstall.Chunk("TSK", 24, t => { t.Write((short)3); t.Write(0); t.Write(MissionInstall.Field("1;0,1,0", 10)); }));
		// 50 tons, 64 kph, no weapons; each section 20 points of armour front and back and 10 of structure.
		byte[] config = new byte[24 + 8 * 40];
		BitConverter.GetBytes(50).CopyTo(config, 0);
		BitConverter.GetBytes(64).CopyTo(config, 4);
		for (int i = 0; i < 8; i++)
			foreach ((int at, int points) in new[] { (0, 20), (4, 20), (8, 10) })
				BitConverter.GetBytes(points).CopyTo(config, 24 + i * 40 + at);
		byte[] map = MissionInstall.Bwd(MissionInstall.Chunk("INCL", 20, w => { w.Write((short)-1); w.Write(MissionInstall.Field("EN00STAR", 10)); }),
			MissionInstall.Chunk("INCL", 20, w => { w.Write((short)-1); w.Write(MissionInstall.Field("EN01STAR", 10)); }));
		string install = Mw2Install.Build(Path.Combine(p_app, "mw2"), MechWarriorGame.MW2,
			("BWD", 14, new[] { ("TESTSCN1.BWD", map), ("TESTMECH.BWD", mech), ("TSTBMECH.BWD", mech) }),
			("POLY", 1, new[] { ("BODY.WTB", MissionInstall.Box()) }),
			("MEK", 6, new[] { ("TES00STD.MEK", config), ("TST00STD.MEK", config) }), MissionInstall.Sounds);
		File.WriteAllText(Path.Combine(install, "INPUT.MAP"), "drive.throttle.inc {\r\n+ keyboard w\r\n}\r\ndrive.steer.inc {\r\n+ keyboard d\r\n}\r\n");
		File.WriteAllText(Path.Combine(p_app, "gamefolder.txt"), Mw2Install.Section(MechWarriorGame.MW2, install));
		Directory.CreateDirectory(Path.Combine(p_app, "persistent"));
		File.WriteAllText(Path.Combine(p_app, "persistent", "PlayerPrefs.json"),
			"{\"Ints\":{\"Net.Port\":" + p_port + ",\"Gameplay.RecordMovies\":1},\"Strings\":{}}");
		return install;
	}

	/// <summary>A click on a view position as an input script's line.</summary>
	private static string Click(int p_frame, Vector2Int p_at)
	{
		Vector2 at = ShellView.Current.ToScreen(p_at.x, p_at.y);
		return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} click {1} {2}", p_frame, at.x, at.y);
	}

	/// <summary>Runs the host's frames in wall time (the joiner runs its own meanwhile) until p_done holds.</summary>
	private bool Until(Func<bool> p_done, int p_seconds = 60)
	{
		System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
		while (!p_done() && clock.Elapsed.TotalSeconds < p_seconds)
			run.Frames(1);
		return p_done();
	}

	private string JoinerLog()
	{
		lock (joinerLog)
			return joinerLog.ToString();
	}

	/// <summary>The bundles of the movie a program recorded of the match.</summary>
	private static List<byte[]> Bundles(string p_app)
	{
		using BinaryReader r = new BinaryReader(File.OpenRead(Assert.Single(Directory.GetFiles(Path.Combine(p_app, Lockstep.MovieFolderName)))));
		r.ReadBytes(8);
		r.ReadString(); r.ReadString(); r.ReadBoolean(); r.ReadInt32(); r.ReadInt32();
		for (int i = r.ReadInt32(); i > 0; i--) r.ReadInt32();
		r.ReadString(); r.ReadBoolean();
		for (int i = r.ReadInt32(); i > 0; i--) { r.ReadUInt64(); r.ReadString(); r.ReadString(); r.ReadString(); r.ReadInt32(); r.ReadInt32(); }
		List<byte[]> bundles = new List<byte[]>();
		for (int i = r.ReadInt32(); i > 0; i--) bundles.Add(r.ReadBytes(r.ReadInt32()));
		return bundles;
	}

	[Fact]
	public void TwoProgramsPlayTheSameMatchFromEachPeersKeysAndShowTheSameResults()
	{
		int port;
		using (Socket free = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
		{
			free.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
			port = ((System.Net.IPEndPoint)free.LocalEndPoint).Port;
		}
		Install(run.App, port);
		Install(joinerApp, port);
		run.Start();
		run.Frames(10);
		// The joiner: MULTIPLAYER, then JOIN until the host is there; its throttle and steer keys held throughout.
		StringBuilder steps = new StringBuilder("0 hold W 10000000\n0 hold D 10000000\n" + Click(20, new Vector2Int(320, 163 + 72)) + "\n");
		for (int at = 60; at < 3000; at += 40)
			steps.Append(Click(at, NetLobbyScreen.RowCentre(1))).Append('\n');
		File.WriteAllText(Path.Combine(joinerApp, "input.txt"), steps.ToString());
		Mw2Install.Door(run, 2);	// MULTIPLAYER
		Mw2Install.Click(run, NetLobbyScreen.RowCentre(0));	// HOST
		Assert.Equal(port, NetLobby.Current.Port);
		System.Diagnostics.ProcessStartInfo player = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
		foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "player.dll"), "--data", joinerApp, "--frames", "1000000", "--input", Path.Combine(joinerApp, "input.txt") })
			player.ArgumentList.Add(arg);
		joiner = System.Diagnostics.Process.Start(player);
		joiner.OutputDataReceived += (_, line) => { lock (joinerLog) joinerLog.AppendLine(line.Data); };
		joiner.ErrorDataReceived += (_, line) => { lock (joinerLog) joinerLog.AppendLine(line.Data); };
		joiner.BeginOutputReadLine();
		joiner.BeginErrorReadLine();
		Assert.True(Until(() => NetLobby.Current.Slots.Count == 2), JoinerLog());
		// Each slot brings the first chassis of its peer's catalogue.
		Assert.All(NetLobby.Current.Slots, p_slot => Assert.Equal("TESTMECH", p_slot.ChassisKey));
		Mw2Install.Click(run, NetLobbyScreen.RowCentre(2));	// START
		Assert.True(Until(() => NetMatchDriver.Started, 120), JoinerLog());
		Assert.Equal(2, CombatSession.Mechs.Count);
		Vector3 hostStart = NetMatchDriver.SlotMech(0).Sim.ObjectPosition, joinerStart = NetMatchDriver.SlotMech(1).Sim.ObjectPosition;
		int joinerHeading = NetMatchDriver.SlotMech(1).Sim.HeadingFixed;
		// Each step's mechs as the host shows them.
		Dictionary<int, string> shown = new Dictionary<int, string>();
		Lockstep.StepChecksum += (p_step, p_hash, p_parts) => shown[p_step] = Mechs();
		// The host's own throttle key, while the joiner holds its own.
		run.Input("0 hold W 10000000");
		Assert.True(Until(() => NetMatchDriver.SlotMech(0).Sim.ObjectPosition != hostStart && NetMatchDriver.SlotMech(1).Sim.ObjectPosition != joinerStart && Lockstep.NextStep > 60), JoinerLog());
		// The joiner's steer key turned its mech here too.
		Assert.NotEqual(joinerHeading, NetMatchDriver.SlotMech(1).Sim.HeadingFixed);
		GameKeys.RunGameKey(89);	// exit_sim
		NetResults results = null;
		Assert.True(Until(() => (results = NetMatch.Results) != null));
		Assert.True(Until(() => JoinerLog().Contains("NetMatch: winner"), 60), JoinerLog());
		// Both peers name the same winner and ran the same bundles.
		Assert.Contains("NetMatch: winner " + results.Winner, JoinerLog());
		Assert.NotEqual("", results.Winner);
		Assert.True(Until(() => JoinerLog().Contains("Lockstep: movie of"), 30), JoinerLog());
		List<byte[]> host = Bundles(run.App), joined = Bundles(joinerApp);
		Assert.Equal(host.Count, joined.Count);
		for (int i = 0; i < host.Count; i++)
			Assert.Equal(host[i], joined[i]);

		// The joiner's movie, played here as the shell plays one, flies each slot from its input as
		// every peer does: it shows each mech where the host showed it at every step.
		// Back in the shell, where movies are played from.
		Assert.True(Until(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == ShellMain.Scene));
		Assert.True(Lockstep.LoadMovie(Assert.Single(Directory.GetFiles(Path.Combine(joinerApp, Lockstep.MovieFolderName))), out _));
		Dictionary<int, string> replayed = new Dictionary<int, string>();
		UnityEngine.SceneManagement.SceneManager.LoadScene(WorldScene.Scene);
		run.Frames(1);
		Lockstep.StepChecksum = (p_step, p_hash, p_parts) => replayed[p_step] = Mechs();
		run.Until(() => replayed.Count >= host.Count, 6000);
		foreach (KeyValuePair<int, string> step in shown)
			Assert.Equal((step.Key, step.Value), (step.Key, replayed.GetValueOrDefault(step.Key)));
	}

	/// <summary>Each slot's mech: its position and heading.</summary>
	private static string Mechs() => string.Join("; ", Lockstep.SlotPlayers.Select(p_player => CombatSession.MechOf(p_player).Sim)
		.Select(p_mech => p_mech.ObjectPosition + " " + p_mech.HeadingFixed));
}

/// <summary>The game's host over Lockstep with a joiner played here, on a raw connection, that
/// sends its input late, as a slower program does.</summary>
public class NetMatchHostTests : IDisposable
{
	private readonly string app = Path.Combine(Path.GetTempPath(), "nethost-" + Guid.NewGuid().ToString("N"));
	private readonly NetLobby host;
	private readonly Socket joiner = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
	private readonly List<byte> got = new List<byte>();

	public NetMatchHostTests()
	{
		PlayerHost.SetPaths(Path.Combine(app, "Data"), Path.Combine(app, "persistent"), Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
		PlayerHost.SetScenes(new[] { "Match" }, p_name => { });
		PlayerHost.LoadFirstScene("Match", typeof(NetLobby).Assembly, typeof(Demech2.Host).Assembly);
		host = NetLobby.Host(new NetLobby.MatchSlot { Name = "Host" }, 0);
		joiner.Connect(System.Net.IPAddress.Loopback, host.Port);
		Send(new NetProtocol.Writer(NetProtocol.PeerMsg.Hello).U64(7).Str("Joiner").Str("").Str("").Str("")
			.U8(1).U8(0).Bytes(new byte[0]).U16(0).U16(0).ToArray());
	}

	public void Dispose()
	{
		Lockstep.End();
		host.Leave();
		joiner.Dispose();
		try { Directory.Delete(app, true); } catch (IOException) { }
	}

	private void Send(byte[] p_message) => joiner.Send(BitConverter.GetBytes(p_message.Length).Concat(p_message).ToArray());

	/// <summary>The bundles the host sent the joiner since last asked.</summary>
	private List<Bundle> Bundles()
	{
		byte[] buffer = new byte[65536];
		while (joiner.Available > 0)
			got.AddRange(buffer.Take(joiner.Receive(buffer)));
		List<Bundle> bundles = new List<Bundle>();
		while (got.Count >= 4 && got.Count >= 4 + BitConverter.ToInt32(got.ToArray(), 0))
		{
			byte[] message = got.Skip(4).Take(BitConverter.ToInt32(got.ToArray(), 0)).ToArray();
			got.RemoveRange(0, 4 + message.Length);
			NetProtocol.Reader r = new NetProtocol.Reader(message, 0, message.Length);
			if ((NetProtocol.PeerMsg)r.U8() == NetProtocol.PeerMsg.Bundle)
				bundles.Add(Bundle.Read(r));
		}
		return bundles;
	}

	private void Frames(int p_count)
	{
		for (int i = 0; i < p_count; i++)
		{
			PlayerHost.RunFrame();
			// The world's SimLoop would run lockstep's frame.
			Lockstep.Frame();
			Thread.Sleep(1);
		}
	}

	[Fact]
	public void HostRunsNoStepBeforeTheJoinersInputForItArrives()
	{
		for (int i = 0; i < 200 && host.Slots.Count < 2; i++) { host.Poll(); Thread.Sleep(1); }
		host.StartMatch("TEST", false);
		NetMatchDriver driver = NetMatchTests.BeginDriver();
		Send(new NetProtocol.Writer(NetProtocol.PeerMsg.Loaded).ToArray());
		Frames(120);
		Assert.True(driver.Begun);
		// Two seconds of the host's clock: only the steps before the input delay ran.
		Assert.Equal(new[] { 0, 1 }, Bundles().Select(p_bundle => p_bundle.Step));
		// The joiner, late, sends its input for steps 2 to 5, each its own throttle.
		for (int step = 2; step < 6; step++)
		{
			PilotInput input = new PilotInput();
			input.AxisValues[2] = step * 100;
			NetProtocol.Writer sending = new NetProtocol.Writer(NetProtocol.PeerMsg.Input).U32((uint)step);
			input.Write(sending);
			Send(sending.ToArray());
		}
		Frames(120);
		List<Bundle> bundles = Bundles();
		Assert.Equal(new[] { 2, 3, 4, 5 }, bundles.Select(p_bundle => p_bundle.Step));
		Assert.Equal(new[] { 200, 300, 400, 500 }, bundles.Select(p_bundle => p_bundle.Inputs[1].AxisValues[2]));
	}
}

using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The multiplayer lobby as the player opens it from MechWarrior 2's main menu; the
/// other machine, a joiner, is played here over the loopback.</summary>
[Collection("PlayerHost")]
public class NetLobbyTests
{
	[Fact]
	public void HostedLobbyListsTheJoinerAndStartsTheMatch()
	{
		using var run = new ProgramRun();
		// A map for matches: a scenario taking in star 0.
		byte[] map = MissionInstall.Bwd(MissionInstall.Chunk("INCL", 20, w => { w.Write((short)-1); w.Write(MissionInstall.Field("EN00STAR", 10)); }));
		Mw2Install.Play(run, MechWarriorGame.MW2, Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2, ("BWD", 14, new[] { ("TESTSCN1.BWD", map) })));
		PlayerPrefs.SetInt("Net.Port", 0);
		using var joiner = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		try
		{
			Mw2Install.Door(run, 2);	// MULTIPLAYER
			Mw2Install.Click(run, NetLobbyScreen.RowCentre(0));	// HOST
			// The joiner's hello: its slot, behind the message's length.
			joiner.Connect(IPAddress.Loopback, NetLobby.Current.Port);
			byte[] hello = new NetProtocol.Writer(NetProtocol.PeerMsg.Hello).U64(7).Str("Joiner").Str("").Str("").Str("")
				.U8(1).U8(0).Bytes(new byte[0]).U16(0).U16(0).ToArray();
			joiner.Send(System.BitConverter.GetBytes(hello.Length).Concat(hello).ToArray());
			Assert.True(run.Until(() => Listed().Contains("Joiner")));
			Assert.Equal(new[] { "Host", "Joiner" }, Listed().Take(2));
			Mw2Install.Click(run, NetLobbyScreen.RowCentre(2));	// START
			Assert.True(run.Until(() => SceneManager.GetActiveScene().name == WorldScene.Scene));
			Assert.True(NetMatch.Active);
			Assert.Equal("TEST", NetLobby.Current.MatchCode);
		}
		finally
		{
			NetLobby.Current?.Leave();
		}
	}

	/// <summary>The lines the lobby shows under its buttons.</summary>
	private static string[] Listed() => ShellView.Current.Overlay.GetComponentsInChildren<ShellImage>().Select(line => line.name).Where(name => name != "Lobby").ToArray();
}

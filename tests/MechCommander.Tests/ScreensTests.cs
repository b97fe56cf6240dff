using System;
using System.IO;
using UnityEngine;
using Xunit;
using I76ListPopup = NitroListPopup;

/// <summary>Shell screens over the program as the player starts it: Interstate '76's play
/// options and list popup, and the loading screen's fade.</summary>
[Collection("PlayerHost")]
public class ScreensTests
{
	[Fact]
	public void I76PlayOptionCheckedIsSavedByDone()
	{
		using var run = ShellTests.I76();
		Mw2Install.Click(run, 70, 40);	// OPTIONS
		Mw2Install.Click(run, 205, 122);	// Play Options
		Mw2Install.Click(run, 210, 145);	// Arcade Phys.
		Mw2Install.Click(run, 352, 441);	// Done
		Assert.Equal(I76Settings.ArcadePhysics, PlayerPrefs.GetInt("I76.PlayOptions", 0));
	}

	[Fact]
	public void I76ListPopupPickReachesItsCaller()
	{
		using var run = ShellTests.I76();
		ShellMain shell = ShellMain.Instance;
		int picked = -2;
		var popup = new I76ListPopup(shell, I76ListPopup.Control, 5, i => "ROW", 0, pick => picked = pick, null, 17);
		Action<bool> frame = null;
		frame = running => { if (popup.Frame(shell.Mouse, Time.deltaTime)) shell.UnregisterMenuFunction(frame); };
		shell.RegisterMenuFunction(frame);
		// Rows start 48 below the popup's top (123), 17 apart: y 208 is the third.
		Mw2Install.Click(run, 300, 208);
		Assert.Equal(2, picked);
	}

	[Fact]
	public void LoadingScreenIsShownOnceItsFadeHasRun()
	{
		using var run = new ProgramRun();
		Mw2Install.Play(run, MechWarriorGame.MW2, Mw2Install.Build(Path.Combine(run.App, "mw2"), MechWarriorGame.MW2));
		LoadingScreen loading = LoadingScreen.Begin(null, null, true);
		run.Frames(10);
		Assert.False(loading.Shown);
		run.Frames(10);
		Assert.True(loading.Shown);
		loading.Stop();
	}
}

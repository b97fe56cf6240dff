using System.Collections.Generic;
using System.IO;
using static I76Install;

/// <summary>
/// Tiny Nitro Riders installs for the tests: the folder the install checks ask for (nitro.zfs,
/// database.tvf, miss16/, smk/) and addon/SCENARIO.DAT. The archive holds Interstate '76's test
/// car under the names the training, the scenarios and the melee ask for, each copy named for its
/// file; the database holds the shell's fonts.
/// </summary>
internal static class NitroInstall
{
	/// <summary>Fills p_folder with an install; p_files are more of its files by their path in it
	/// ("miss16/a01.cbt", "addon/SCENARIO.DAT"). Returns p_folder.</summary>
	internal static string Build(string p_folder, params (string Path, byte[] Data)[] p_files)
	{
		foreach (string sub in new[] { "miss16", "smk", "addon" })
			Directory.CreateDirectory(Path.Combine(p_folder, sub));
		WriteZfs(Path.Combine(p_folder, NitroFiles.ZfsName), new Dictionary<string, byte[]>
		{
			// The training car, the first scenario car and the first melee car.
			["vppa01.vcf"] = Car("vppa01"), ["valepre1.vcf"] = Car("valepre1"), ["vagrapl1.vcf"] = Car("vagrapl1"),
			["car.vdf"] = CarVdf(), ["tire.wdf"] = Chunk("WDFC", Floats(60, (44, 20f), (48, 1f))),
		});
		// The fonts NitroShell reads, items 59 and 61 to 64.
		byte[] font = Mw2Install.Font();
		Mw2Install.Database(Path.Combine(p_folder, NitroFiles.DatabaseName), (59, font), (61, font), (62, font), (63, font), (64, font));
		File.WriteAllText(Path.Combine(p_folder, "addon", "SCENARIO.DAT"), "");
		foreach ((string path, byte[] data) in p_files)
			File.WriteAllBytes(Path.Combine(p_folder, path), data);
		return p_folder;
	}

	/// <summary>Interstate '76's test car's .vdf, its VDFC long enough to hold the weapon count
	/// (none) that the Nitro shell reads at 0x3c.</summary>
	private static byte[] CarVdf() => Concat(new[] { Chunk("VDFC", Floats(64, (48, 1500f))), Vdf()[68..] });

	/// <summary>The test car with p_name as its variant's name.</summary>
	internal static byte[] Car(string p_name)
	{
		byte[] vcf = Vcf();
		Text(vcf, 8, p_name.PadRight(8, '\0'));
		return vcf;
	}

	/// <summary>Starts the program on an app whose gamefolder.txt names p_folder, the one install,
	/// and runs it to the main menu (no intro movie there).</summary>
	internal static bool Play(ProgramRun p_run, string p_folder)
	{
		File.WriteAllText(p_run.GameFolderTxt, "nitro=" + p_folder + "\r\n");
		p_run.Start();
		return p_run.Until(() => ShellMain.Instance?.CurrentScreen is NitroMainMenu, 60);
	}
}

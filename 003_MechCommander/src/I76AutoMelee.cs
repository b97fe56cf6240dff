/*
 * Runs the Auto-Melee setup screen. Open loads user.mel, applies any variant chosen in the garage,
 * and loads or seeds victory.rec. It then draws text and car pictures into named regions of
 * ShellImages, so each region can be cleared and redrawn separately. Frame polls the shell mouse,
 * maps it through the Hotspots table and calls Click, which selects a scenario, scrolls the list,
 * opens car or variant popups, edits the driver name, or leaves the screen. Static fields carry
 * state across screen instances: the car handed to the garage and the variant chosen there, the
 * car list position, and the scenario, car and weight that entered the arena, which RecordVictory
 * compares with the stored record after a win.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using I76ListPopup = NitroListPopup;

/// <summary>
/// Auto-Melee options: scenario, car, variant and driver name. The choices are kept in user.mel and
/// the best result per scenario in victory.rec, both in the application's data folder.
/// </summary>
public sealed class I76AutoMelee: IShellScreen
{
	private const int Background = 25;
	private const int CarPictures = 60;
	private const int ClickSound = 82;
	private const int Popups = 36;
	/// <summary>
	/// Number of scenario rows visible at once; RowStep is the pixel spacing between rows and is
	/// also used for the weapon and part lists.
	/// </summary>
	private const int VisibleScenarios = 6;
	private const int RowStep = 17;
	private readonly ShellMain shell;
	private readonly byte[] pictures;
	private readonly ShellSample click;
	/// <summary>
	/// Images grouped by region name; Clear destroys one group so only that part of the screen is
	/// redrawn.
	/// </summary>
	private readonly Dictionary<string, List<ShellImage>> regions = new Dictionary<string, List<ShellImage>>();
	// (displayed name, mission file)
	private static readonly (string Name, string Mission)[] Scenarios =
	{
		("Oil Well Well", "s03.msn"),
		("Mondo Burger", "s02.msn"),
		("Seminole", "s04.msn"),
		("Pretty Bus", "s05.msn"),
		("Race No Shoot", "s06.msn"),
		("Trailer Pk. Madness", "s01.msn"),
		("Milk Toast", "s07.msn")
	};
	private I76AutoMelee(ShellMain shell)
	{
		this.shell = shell;
		pictures = shell.Database.GetItem(CarPictures);
		byte[] tick = shell.Database.GetItem(ClickSound);
		// The click sound exists only when its database item is present, which is why callers use
		// click?.
		if (tick != null) click = new ShellSample(shell.gameObject, tick, "I76 melee click", SoundMods.Item(shell.Database, ClickSound));
	}

	/// <summary>
	/// Runs when play starts, so static choices and the entered-arena record do not carry over from
	/// a previous play session when the domain is not reloaded.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		garageCar     = null;
		makeFirst     = 0;
		savedVariant  = 0;
		garageVariant = 0;
		enteredScenario = -1;
	}

	/// <summary>Opens the garage on the car last handed over from this screen, or on the first car.
	/// With no cars at all, posts the matching message instead.</summary>
	public static IShellScreen OpenGarage(ShellMain shell)
	{
		// With no car handed over yet, the first car is used, or null when there are no cars.
		if (garageCar == null) garageCar = I76Vehicles.Cars.Count > 0 ? I76Vehicles.Cars[0] : null;
		if (garageCar == null)
		{
			shell.PostMessage(I76Shell.Message(49188), I76Shell.Message(49167));
			return null;
		}
		// The garage opens on variant 1 or higher, and its callback stores the chosen variant in
		// savedVariant so the next Open applies and saves it.
		return I76Garage.Open(shell, garageCar, Math.Max(1, garageVariant), 49188, number => savedVariant = number);
	}

	private static string Folder
	{
		get { return Path.Combine(Application.persistentDataPath, "I76"); }
	}

	/// <summary>Loads the saved choices, applies a variant picked in the garage, and draws the screen.</summary>
	public static I76AutoMelee Open(ShellMain shell)
	{
		I76AutoMelee screen = new I76AutoMelee(shell);
		screen.LoadUserMel();
		// savedVariant is used once: it is applied, reset to 0 and written to user.mel.
		if (savedVariant > 0)
		{
			screen.variantNumber = savedVariant;
			savedVariant = 0;
			screen.SaveUserMel();
		}
		screen.LoadVictories();
		shell.View.LoadBackground(shell.Database, Background);
		// LoadVariant must run before DrawAll, because DrawVehicle reads variant.
		screen.LoadVariant();
		screen.DrawAll();
		return screen;
	}
	private int scenario;
	private int carIndex;
	private int driverCount;
	private int scroll;
	private string driver = "Unnamed";
	private string netGame = "";
	private int variantNumber = 1;
	private I76Vehicles.Variant variant;
	private I76ListPopup popup;
	private static int makeFirst;
	private static int savedVariant;
	private static I76Vehicles.Car garageCar;
	private static int garageVariant;
	// The scenario, car slot and weight that last entered the arena
	private static int enteredScenario = -1, enteredCar, enteredWeight;
	/// <summary>
	/// Time the left button has been held, used to repeat the scroll arrows every 0.1 s.
	/// </summary>
	private float repeat;
	/// <summary>
	/// True while the driver name is being edited; Frame then ignores all input.
	/// </summary>
	private bool editing;
	// Per scenario: the recorded car slot and its weight
	private readonly int[,] victories = new int[Scenarios.Length, 2];

	private void LoadUserMel()
	{
		string file = Path.Combine(Folder, "user.mel");
		try
		{
			if (!File.Exists(file)) return;
			byte[] data = File.ReadAllBytes(file);
			// user.mel holds four int32 values at 0x00, 0x04, 0x08 and 0x0c, then a 32-byte driver
			// name at 0x10 and a 32-byte net game name at 0x30; a shorter file is ignored and the
			// defaults stay.
			if (data.Length < 0x50) return;
			scenario    = Mathf.Clamp(BitConverter.ToInt32(data, 0x00), 0, Scenarios.Length - 1);
			// carIndex is not range-checked here; LoadVariant resets an out-of-range index to 0.
			carIndex    = BitConverter.ToInt32(data, 0x04);
			variantNumber = BitConverter.ToInt32(data, 0x08);
			driverCount = BitConverter.ToInt32(data, 0x0c);
			driver      = Text(data, 0x10, 0x20);
			netGame     = Text(data, 0x30, 0x20);
		}
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
		{
			Debug.LogWarning("I76AutoMelee: " + file + " could not be read: " + exception.Message);
		}
	}

	private void SaveUserMel()
	{
		byte[] data = new byte[0x50];
		BitConverter.GetBytes(scenario).CopyTo(data, 0x00);
		BitConverter.GetBytes(carIndex).CopyTo(data, 0x04);
		BitConverter.GetBytes(variantNumber).CopyTo(data, 0x08);
		BitConverter.GetBytes(driverCount).CopyTo(data, 0x0c);
		// Names are cut to 31 characters so each 32-byte field keeps at least one zero byte; ASCII
		// encoding writes '?' for characters outside ASCII.
		Encoding.ASCII.GetBytes(Clip(driver, 0x1f)).CopyTo(data, 0x10);
		Encoding.ASCII.GetBytes(Clip(netGame, 0x1f)).CopyTo(data, 0x30);
		Write("user.mel", data);
	}

	private void LoadVictories()
	{
		string file = Path.Combine(Folder, "victory.rec");
		// Every record starts as -1, so scenarios missing from a short file read as empty.
		for (int index = 0; index < Scenarios.Length; index++) victories[index, 0] = victories[index, 1] = -1;
		try
		{
			if (File.Exists(file))
			{
				byte[] data = File.ReadAllBytes(file);
				// Each scenario takes 8 bytes (car slot, then weight), and only complete records
				// are read.
				for (int index = 0; index < Scenarios.Length && (index + 1) * 8 <= data.Length; index++)
				{
					victories[index, 0] = BitConverter.ToInt32(data, index * 8 + 0);
					victories[index, 1] = BitConverter.ToInt32(data, index * 8 + 4);
				}
				return;
			}
		}
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
		{
			Debug.LogWarning("I76AutoMelee: " + file + " could not be read: " + exception.Message);
			return;
		}
		// Seed one whenever none exists.
		byte[] result = new byte[Scenarios.Length * 8];
		for (int index = 0; index < result.Length; index++) result[index] = 0xff;
		I76ShellDef     def    = Car != null ? I76Vehicles.Def(Car, variantNumber) : null;
		int             weight = def != null ? (int)def.TotalWeight : 0;
		victories[scenario, 0] = carIndex;
		victories[scenario, 1] = weight;
		BitConverter.GetBytes(carIndex).CopyTo(result, scenario * 8 + 0);
		BitConverter.GetBytes(weight).CopyTo(result, scenario * 8 + 4);
		Write("victory.rec", result);
	}

	/// <summary>
	/// A scenario came back won: the car that entered it goes into victory.rec, unless a car no
	/// heavier holds the record already.
	/// </summary>
	public static void RecordVictory(string mission)
	{
		// Acts only when a scenario was entered from this screen and the returned mission name
		// matches its file, ignoring case.
		if (enteredScenario < 0 || !string.Equals(Scenarios[enteredScenario].Mission, mission, StringComparison.OrdinalIgnoreCase)) return;
		string file = Path.Combine(Folder, "victory.rec");
		byte[] result = new byte[Scenarios.Length * 8];
		for (int index = 0; index < result.Length; index++) result[index] = 0xff;
		try
		{
			if (File.Exists(file))
			{
				byte[] data = File.ReadAllBytes(file);
				// An existing file is copied over the -1 defaults, up to the size of one record
				// per scenario.
				Array.Copy(data, result, Math.Min(data.Length, result.Length));
			}
		}
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
		{
			Debug.LogWarning("I76AutoMelee: " + file + " could not be read: " + exception.Message);
			return;
		}
		int at = enteredScenario * 8;
		int weight = BitConverter.ToInt32(result, at + 4);
		// A record is replaced only when it is empty (-1) or heavier; for example, a stored 3000
		// is replaced by an entered 2800 but kept against an entered 3000.
		if (weight != -1 && weight <= enteredWeight) return;
		BitConverter.GetBytes(enteredCar).CopyTo(result, at);
		BitConverter.GetBytes(enteredWeight).CopyTo(result, at + 4);
		Write("victory.rec", result);
	}

	/// <summary>
	/// Creates the folder if needed; a failed write is only logged.
	/// </summary>
	private static void Write(string name, byte[] data)
	{
		string file = Path.Combine(Folder, name);
		try
		{
			Directory.CreateDirectory(Folder);
			File.WriteAllBytes(file, data);
		}
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
		{
			Debug.LogWarning("I76AutoMelee: " + file + " could not be written: " + exception.Message);
		}
	}

	/// <summary>
	/// Reads ASCII up to the first zero byte or the end of the field, whichever comes first.
	/// </summary>
	private static string Text(byte[] data, int at, int length)
	{
		int end = at;
		while (end < at + length && data[end] != 0) end++;
		return Encoding.ASCII.GetString(data, at, end - at);
	}

	private static string Clip(string text, int length)
	{
		return text.Length > length ? text.Substring(0, length) : text;
	}

	private List<I76Vehicles.Car> Cars
	{
		get { return I76Vehicles.Cars; }
	}

	private I76Vehicles.Car Car
	{
		get { return carIndex < 0 || carIndex >= Cars.Count ? null : Cars[carIndex]; }
	}

	private void LoadVariant()
	{
		// An invalid index is reset to 0; if there are still no cars, variant is left unchanged.
		if (Car == null) carIndex = 0;
		if (Car == null) return;
		// Variant numbers start at 1 and are clamped to the car's variant count.
		variantNumber = Mathf.Clamp(variantNumber, 1, Car.MostVariants);
		variant       = I76Vehicles.Load(Car, variantNumber);
	}

	private void Clear(string region)
	{
		if (!regions.TryGetValue(region, out List<ShellImage> images)) return;
		foreach (ShellImage image in images) if (image != null) UnityEngine.Object.Destroy(image.gameObject);
		images.Clear();
	}

	private void Text(string region, int x, int y, string text)
	{
		VfxFont font = I76Shell.Font(2);
		// No image is made when the font is missing or the text is empty.
		if (font == null || string.IsNullOrEmpty(text)) return;
		var region2 = Region(region);
		ShellImage image    = ShellText.AddText(font, x, y, text, ShellText.DefaultColors);
		region2.Add(image);
	}

	private List<ShellImage> Region(string region)
	{
		if (!regions.TryGetValue(region, out List<ShellImage> images)) regions[region] = images = new List<ShellImage>();
		return images;
	}

	private void DrawAll()
	{
		DrawDriver();
		DrawSelected();
		DrawLightest();
		DrawVehicle();
	}

	private void DrawDriver()
	{
		Clear("driver");
		Text("driver", 288, 58, driver);
		Text("driver", 12, 45, driver);
	}

	private void DrawSelected()
	{
		Clear("selected");
		Text("selected", 40, 109, Scenarios[scenario].Name);
	}

	private void DrawScenarios()
	{
		Clear("scenarios");
		// Draws up to VisibleScenarios names, starting at the scroll offset.
		for (int row = 0; row < VisibleScenarios && scroll + row < Scenarios.Length; row++)
		{
			Text("scenarios", 40, 149 + row * RowStep, Scenarios[scroll + row].Name);
		}
	}

	private void DrawLightest()
	{
		Clear("lightest");
		int slot = victories[scenario, 0];
		// The lightest car's name is shown only when a record exists and its slot is a valid car
		// index.
		if (victories[scenario, 1] != -1 && slot >= 0 && slot < Cars.Count) Text("lightest", 16, 0x134, Cars[slot].Name);
	}

	private void DrawVehicle()
	{
		Clear("vehicle");
		if (Car != null && pictures != null)
		{
			// Each car has two picture frames, top and bottom, at bank index × 2; for example,
			// Picture 5 uses frames 10 and 11, and any value above 23 uses frames 46 and 47.
			int bank = Math.Min(Car.Picture, 23) * 2;
			Picture(bank, 229, 79);
			Picture(bank + 1, 229, 301);
		}
		if (variant != null)
		{
			Text("vehicle", 330, 399, variant.Make);
			Text("vehicle", 292, 421, variant.Name);
			for (int index = 0; index < variant.Weapons.Count; index++) Text("vehicle", 470, 58 + index * RowStep, variant.Weapons[index]);
			for (int index = 0; index < variant.Parts.Count; index++) Text("vehicle", 470, 177 + index * RowStep, variant.Parts[index]);
		}
		// Redrawing the vehicle also redraws the scenario list.
		DrawScenarios();
	}

	private void Picture(int frame, int x, int y)
	{
		if (!VfxShape.IsValid(pictures, frame)) return;
		var region   = Region("vehicle");
		VfxImage art = VfxShape.Decode(pictures, frame, out int width, out int height);
		ShellImage image    = ShellImage.Add(shell.View.Glyphs, art, x, y, $"I76 car {frame}", null);
		region.Add(image);
	}

	public void Frame(float deltaTime)
	{
		if (editing) return;
		if (popup != null)
		{
			// While a popup is open it takes all mouse input, until its Frame returns true.
			if (popup.Frame(shell.Mouse, deltaTime)) popup = null;
			return;
		}
		ShellMouse mouse = shell.Mouse;
		// While the button is held after the press, only the scroll arrows (ids 1 and 2) repeat,
		// once every 0.1 s.
		if (mouse.LeftDown && !mouse.LeftPressed)
		{
			repeat += deltaTime;
			if (repeat < 0.1f) return;
			repeat    = 0;
			int id    = HotspotAt(mouse.X, mouse.Y);
			if (id == 1 || id == 2) Click(id, mouse);
			return;
		}
		repeat = 0;
		// On the press itself, any hotspot is clicked.
		if (!mouse.LeftPressed) return;
		int hit = HotspotAt(mouse.X, mouse.Y);
		if (hit >= 0) Click(hit, mouse);
	}

	private static int HotspotAt(int x, int y)
	{
		for (int index = 0; index < Hotspots.GetLength(0); index++)
		{
			// Bounds are exclusive, the first matching row wins, and the id column is returned,
			// not the row index.
			if (Hotspots[index, 1] < x && x < Hotspots[index, 2] && Hotspots[index, 3] < y && y < Hotspots[index, 4]) return Hotspots[index, 0];
		}
		return -1;
	}

	private void Click(int id, ShellMouse mouse)
	{
		click?.Start();
		switch (id)
		{
			case 0:
				// The row is (Y − 151) / 17; for example, Y = 185 gives 34 / 17 = 2, which selects
				// scroll + 2.
				int row = (mouse.Y - 151) / RowStep;
				if (row < 0 || row >= VisibleScenarios || scroll + row >= Scenarios.Length) return;
				scenario = scroll + row;
				DrawSelected();
				DrawLightest();
				break;
			case 1:
				if (scroll > 0) scroll--;
				DrawScenarios();
				break;
			case 2:
				// With 7 scenarios and 6 rows, scroll can go no higher than 1.
				if (Scenarios.Length >= VisibleScenarios && scroll + VisibleScenarios < Scenarios.Length) scroll++;
				DrawScenarios();
				break;
			case 3: // Car
				popup = new I76ListPopup(shell, I76ListPopup.MakeModel, Cars.Count,
						i => Cars[i].Name, makeFirst, pick => {
							// The popup's first visible row is remembered, so the car list reopens
							// where it was left; picking a different car resets the variant to 1.
							makeFirst = popup?.First ?? makeFirst;
							if (pick >= 0 && pick != carIndex)
							{
								carIndex      = pick;
								variantNumber = 1;
								LoadVariant();
							}
							DrawVehicle();
						}, null, RowStep);
				break;
			case 4: // Variant
				if (Car == null) break;
				// The car is captured when the popup opens, so its labels keep using that car; a
				// variant that fails to load is labelled with the car's Base plus its number.
				I76Vehicles.Car chosen = Car;
				popup = new I76ListPopup(shell, I76ListPopup.MeleeVariant, chosen.MostVariants,
						i => I76Vehicles.Load(chosen, i + 1)?.Name ?? chosen.Base + (i + 1),
						0, pick => {
							// Popup picks start at 0, while variant numbers start at 1.
							if (pick >= 0 && pick + 1 != variantNumber)
							{
								variantNumber = pick + 1;
								LoadVariant();
							}
							DrawVehicle();
				        }, null, RowStep);
				break;
			case 5: // Garage
				// The choices are saved, and the car and variant are handed to OpenGarage through
				// static fields.
				SaveUserMel();
				garageCar     = Car;
				garageVariant = variantNumber;
				Leave(49167);
				break;
			case 6: // Start
				EnterArena();
				break;
			case 7:
			case 8:
			case 9:
			case 10:
			case 11:
			case 12:
			case 13:
				break;
			case 14: // Driver name
				Rename();
				break;
			case 15:
				// The saved choices are reloaded before leaving, which discards unsaved changes.
				LoadUserMel();
				Leave(49166);
				break;
		}
	}

	/// <summary>Edits the driver name in place; a confirmed, non-empty text replaces it.</summary>
	private void Rename()
	{
		// The driver region is cleared so the editor draws in its place, and input stays blocked
		// until the callback; only a confirmed result (1) with non-empty text replaces the name.
		Clear("driver");
		editing = true;
		ShellTextEdit.Begin(shell, I76Shell.Font(2), 12, 45, driver, ShellText.DefaultColors, 24, 160,
		        (result, text) => {
			        editing = false;
			        if (result == 1 && !string.IsNullOrEmpty(text)) driver = text;
			        DrawDriver();
		        });
	}

	/// <summary>Saves the choices and starts the selected scenario with the selected car.</summary>
	private void EnterArena()
	{
		SaveUserMel();
		I76ShellDef def = Car != null ? I76Vehicles.Def(Car, variantNumber) : null;
		// The entered scenario, car and weight are stored for RecordVictory; the weight is 0 when
		// no definition is found.
		enteredScenario = scenario;
		enteredCar = carIndex;
		enteredWeight = def != null ? (int)def.TotalWeight : 0;
		// The screen closes before the mission launches.
		Close();
		I76WorldScene.Launch(4, Scenarios[scenario].Mission, Car != null ? I76Vehicles.ReadVcf(Car, variantNumber) : null,
		        Car?.Base + variantNumber + ".vcf", driver, null, null);
	}

	public void Interrupt(ShellMessage message)
	{
		Leave((int)message);
	}

	private void Leave(int message)
	{
		// Leave closes the screen and then posts the message; Close also unregisters the screen
		// from the shell.
		Close();
		shell.PostMessage(I76Shell.Message(message), I76Shell.Message(49188));
	}

	private void Close()
	{
		popup?.Close();
		popup = null;
		// Every region's images are destroyed, and the click sound is disposed.
		foreach (string region in new List<string>(regions.Keys)) Clear(region);
		click?.Dispose();
		shell.Unregister(this);
	}

	private void ClosePopup()
	{
		popup?.Close();
		popup = null;
	}

	// Id, left, right, top, bottom
	private static readonly int[,] Hotspots =
	{
		{ 0, 31, 216, 150, 270 },   // scenario list
		{ 1, 9, 27, 128, 144 },     // scroll up
		{ 2, 9, 27, 250, 268 },     // scroll down
		{ 3, 610, 621, 400, 415 },  // car
		{ 4, 437, 449, 419, 434 },  // variant
		{ 5, 456, 616, 422, 435 },  // garage
		{ 6, 229, 369, 453, 471 },  // start
		{ 7, 12, 165, 44, 58 },
		{ 14, 173, 213, 46, 57 },   // driver name
		{ 15, 489, 630, 453, 471 },
	};
}

/*
 * Lets the player assign a mech to each of six drop points, three on the player star and three on
 * the enemy star, before a random mission. Open loads or resets the random mission config,
 * generates a mission, writes the static points into both stars and builds the buttons. Tick turns
 * clicks into Step, MechLab, DeleteVariant or Leave. Each change goes through SetPoint, which puts
 * the mech into the star through SetMech and writes that star's file. The points and current are
 * static, so choices survive reopening the screen until ResetStatics clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// An in-action configuration options screen where you can select
// mechs available for battling.
public sealed class MercsInstantAction : MercsScreen {
    /// <summary>
    /// Background index used when the reworked layout is off. Its value 21 is also used by RowAt as
    /// the height of a clickable row.
    /// </summary>
    private const int StandardBackground = 21;
    private const int ReworkedBackground = 3;
    private const int RowLeft = 32;
    private const int RowWidth = 200;
    /// <summary>
    /// Highest chassis index reachable by stepping; Step wraps around past it.
    /// </summary>
    private const int LastChassis = 61;
    private const int DeleteButton = 8;
    /// <summary>
    /// Chassis values for a point with no mech and for a point that takes a random enemy mech. Both
    /// are negative, so a check of Chassis &gt;= 0 means a real chassis.
    /// </summary>
    private const int NoMech = -1;
    private const int RandomMech = -2;

    /// <summary>
    /// Hit areas in action order: 0 and 1 step the variant back and forward, 2 and 3 step the
    /// chassis, 4 exits, 5 launches, 6 opens the mech lab, 7 opens the mission screen and 8 deletes
    /// a variant. Tick's switch depends on this order.
    /// </summary>
    private static readonly MenuButton[] Buttons = {
        new MenuButton(428, 292, 522, 342, 0, 0, ""),
        new MenuButton(523, 292, 618, 342, 0, 0, ""),
        new MenuButton(428, 202, 522, 241, 0, 0, ""),
        new MenuButton(523, 202, 618, 241, 0, 0, ""),
        new MenuButton(499, 432, 605, 473, 0, 0, ""),
        new MenuButton(427, 380, 576, 430, 0, 0, ""),
        new MenuButton(16, 433, 123, 471, 0, 0, ""),
        new MenuButton(143, 431, 359, 473, 0, 0, ""),
        new MenuButton(395, 432, 498, 473, 0, 0, "")
    };

    // The rework raises the variant step buttons and puts the button that
    // deletes a variant above the launch button.
    private static readonly MenuButton[] ReworkedButtons = {
        new MenuButton(428, 262, 522, 317, 0, 0, ""),
        new MenuButton(523, 262, 618, 317, 0, 0, ""),
        new MenuButton(428, 202, 522, 241, 0, 0, ""),
        new MenuButton(523, 202, 618, 241, 0, 0, ""),
        new MenuButton(499, 432, 605, 473, 0, 0, ""),
        new MenuButton(427, 380, 576, 430, 0, 0, ""),
        new MenuButton(16, 433, 123, 471, 0, 0, ""),
        new MenuButton(143, 431, 359, 473, 0, 0, ""),
        new MenuButton(471, 330, 578, 373, 0, 0, "")
    };

    /// <summary>
    /// Points 0 to 2 fill slots 0 to 2 of star 0, and points 3 to 5 fill slots 0 to 2 of star 1.
    /// They are static, so they keep their state between openings. current holds the last row
    /// stepped or clicked.
    /// </summary>
    private static readonly Point[] points = NewPoints();
    private static int current;

    /// <summary>
    /// Overlay text images for the row labels, cleared and rebuilt by every Draw and cleared on
    /// close.
    /// </summary>
    private readonly List<ShellImage> texts = new List<ShellImage>();
    private int selectedRow;

    private int chassisPrev;
    private int chassisNext;
    private int variantPrev;
    private int variantNext;
    private int exit;
    private int mission;
    private int launch;
    private int lab;
    private ShellSample click;
    private ShellSample exitSound;
    /// <summary>
    /// Video handle of the chassis picture, or -1 when none is open.
    /// </summary>
    private int picture = -1;
    private VfxFont font;

    /// <summary>
    /// Starts point 0 on chassis 0, points 1 and 2 with no mech, and points 3 to 5 as random
    /// enemies.
    /// </summary>
    private static Point[] NewPoints() {
        Point[] points = new Point[6];
        for (int i = 0; i < 6; i++) {
            points[i] = new Point {
                Chassis = i == 0 ? 0 : (i < 3 ? NoMech : RandomMech)
            };
        }
        return points;
    }

    /// <summary>
    /// Unity runs this at subsystem registration, so the static points and current start fresh each
    /// play session even when the domain isn't reloaded. It rebuilds the same defaults as
    /// NewPoints.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() {
        for (int i = 0; i < 6; i++) {
            points[i] = new Point {
                Chassis = i == 0 ? 0 : (i < 3 ? NoMech : RandomMech)
            };
        }
        current = 0;
    }

    private MercsInstantAction(ShellMain shell)
        : base(shell, 49193) {
    }

    public static void Open(ShellMain shell, int from) {
        MercsGame game = MercsGame.Current;
        MercsInstantAction ia = new MercsInstantAction(shell);
        bool reworked = MercsShell.ReworkedLayout;
        if (reworked) {
            shell.View.LoadBackground(MercsShell.ShellFix, ReworkedBackground);
        } else {
            ia.Background(StandardBackground);
        }
        MercsRandomMissions.Config config = MercsRandomMissions.Current;
        // The config is reloaded and cleared unless the previous screen was 49201. A failed load
        // is only reported when the previous screen was not 49195 either.
        if (game == null || game.PreviousScreen != 49201) {
            if (!config.Load() && (game == null || game.PreviousScreen != 49195)) {
                ShellDialog.ShowMessage(
                    "Warning: Could not load RMG config#Ok", null);
            }
            config.Clear();
            config.Planet = "";
        }
        // Seeds the random generator with the current Unix time in seconds, so each opening
        // generates a different mission.
        MercsRandom.Seed((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        config.FailPay = 0;
        config.Date = -1;
        config.SuccessPay = 0;
        MercsRandomMissions.ShowError(MercsRandomMissions.Generate(config));
        MercsRandomMissions.PrepareWorld("RAN0");

        // Some sort of reset
        StarState.SelectStar(0, -1, 3, 0, -1);
        StarState.SelectStar(1, -1, 3, 0, -1);

        ia.selectedRow = 0;
        // SetStars reads enemy mechs from the current config, so it runs after the mission is
        // generated. It also writes both star files.
        SetStars();

        ia.Sample(54, 30, true, true);
        ia.click = ia.Sample(52, 50, false, false);
        ia.exitSound = ia.Sample(56, 50, false, false);
        // The reworked layout raises the variant buttons to match ReworkedButtons.
        ia.variantPrev = ia.Video(
            "iaaprev", 437, reworked ? 272 : 297, 33); ;
        ia.variantNext = ia.Video(
            "iaanext", 528, reworked ? 275 : 300, 33);
        ia.chassisPrev = ia.Video("iaaprev", 437, 208, 33);
        ia.chassisNext = ia.Video("iaanext", 528, 212, 33);
        ia.exit = ia.Video("iaaexit", 510, 440, 33);
        ia.mission = ia.Video("iaamisp", 157, 440, 33);
        ia.launch = ia.Video("iaalnch", 428, 393, 33);
        ia.lab = ia.Video("iaamlab", 25, 440, 33);

        // The rework adds a button for deleting a variant.
        if (reworked) {
            ia.Video("mlbd", 483, 340, 97);
        }

        // Only a real chassis has a picture. Point 0 is shown because selectedRow was just set to
        // 0.
        if (points[0].Chassis >= 0) {
            ia.ShowPicture(points[0].Chassis);
        }
        ia.Buttons(reworked ? ReworkedButtons : Buttons, -1, 7);
        ia.font = MercsShell.Font(shell, 7);
        ia.Draw();
        ia.Register();
    }

    /// <summary>
    /// Returns an empty string for NoMech, RandomMech or any index outside the chassis table, which
    /// ShowPicture treats as no picture.
    /// </summary>
    private static string ChassisCode(int chassis) {
        return chassis >= 0 && chassis < MercsData.Chassis.Length
            ? MercsData.Chassis[chassis].Code
            : "";
    }

    private static string ChassisName(int chassis) {
        return chassis >= 0 && chassis < MercsData.Chassis.Length
            ? MercsData.Chassis[chassis].Name
            : "";
    }

    // Puts a mech variant into a star slot, if its chassis is known and
    // not too heavy for the star.
    private static void SetMech(int star, int slot, string variant) {
        // The star is selected with -1 arguments before GetStar. A slot outside the star's mech
        // array leaves the star unchanged.
        StarState.SelectStar(star, -1, -1, -1, -1);
        CustomStar s = StarState.GetStar(star);
        if (slot < 0 || slot >= s.Mechs.Length) {
            return;
        }
        s.Selected = slot;
        // An unknown variant leaves the slot's mech as it is. If the slot is the last counted one
        // and not slot 0, Count shrinks by one: with Count 3, slot 2 lowers it to 2.
        int chassis = MercsData.FindChassis(variant);
        if (chassis < 0) {
            if (slot != 0 && s.Count - slot == 1) {
                s.Count -= 1;
            }
            return;
        }
        if (s.Tonnage < MercsData.Chassis[chassis].Tons) {
            // The mech is too heavy to be fielded
            return;
        }
        // The stored code is at most 8 characters, and a bare three-letter chassis code becomes
        // its standard variant: a code XYZ is stored as XYZ00std.
        string code = variant.Length > 8 ? variant.Substring(0, 8) : variant;
        if (variant.Length == 3) {
            code += "00std";
        }
        // The pilot of the mech already in the slot carries over to the new mech.
        StarMech previous = s.Mechs[slot];
        s.Mechs[slot] = new StarMech(chassis, code,
            previous != null ? previous.Pilot : "");
        Recount(s);
    }

    /// <summary>
    /// Writes an empty mech with chassis NoMech, then recounts.
    /// </summary>
    private static void ClearMech(int star, int slot) {
        CustomStar s = StarState.GetStar(star);
        if (slot >= 0 && slot < s.Mechs.Length) {
            s.Mechs[slot] = new StarMech(NoMech, "", "");
        }
        Recount(s);
    }

    /// <summary>
    /// Count becomes the number of real chassis among the first Size slots, also capped by the
    /// array length. For Size 3 with slots holding chassis 5, -1 and 7, Count is 2.
    /// </summary>
    private static void Recount(CustomStar star) {
        star.Count = 0;
        for (int i = 0; i < star.Size && i < star.Mechs.Length; i++) {
            if (star.Mechs[i].Chassis >= 0) {
                star.Count += 1;
            }
        }
    }

    // Writes a drop point into its star, using the variant browsed for it
    private static void SetPoint(int index, bool useVariant) {
        Point point = points[index];
        // For example, index 4 maps to star 1, slot 1.
        int star = index < 3 ? 0 : 1;
        int slot = index < 3 ? index : index - 3;
        // A point without a chassis takes a random mech only on the enemy star. The enemy variant
        // from the mission config is cut to its three-letter chassis code, and an empty result
        // clears the slot instead.
        if (point.Chassis < 0) {
            string random = point.Chassis == RandomMech && star == 1
                ? MercsRandomMissions.Current.EnemyMek(slot)
                : "";
            random = random.Length > 3 ? random.Substring(0, 3) : random;
            if (random.Length != 0) {
                SetMech(star, slot, random);
            } else {
                ClearMech(star, slot);
            }
        } else if (useVariant && point.Browsing) {
            SetMech(star, slot, point.Variants[point.Variant] ?? "");
        } else {
            SetMech(star, slot, ChassisCode(point.Chassis));
        }
        // Each change rewrites the file of the star it touched.
        if (star == 0) {
            MercsStarFiles.WritePlayer();
        } else {
            MercsStarFiles.WriteEnemy();
        }
    }

    // Writes all six points into both stars
    private static void SetStars() {
        for (int i = 0; i < 6; i++) {
            // useVariant is false, so every point gets its chassis code rather than a browsed
            // variant.
            SetPoint(i, false);
        }
    }

    /// <summary>
    /// Closes any previous picture before opening the new one, so at most one chassis picture stays
    /// open. The video name is the letter a followed by the chassis code.
    /// </summary>
    private void ShowPicture(int chassis) {
        if (picture >= 0) {
            CloseVideo(picture);
        }
        picture = -1;
        string code = ChassisCode(chassis);
        if (code.Length != 0) {
            picture = Video("a" + code, 441, 26, 8);
        }
    }

    /// <summary>
    /// Rows 0 to 2 start at y 54, 98 and 142, and rows 3 to 5 at 268, 312 and 356, leaving a gap
    /// between the player and enemy points.
    /// </summary>
    private static int RowTop(int row) {
        return row >= 3 ? 268 + (row - 3) * 44 : 54 + row * 44;
    }

    /// <summary>
    /// Rebuilds every row label from the points. For a browsed point it loads the chosen variant
    /// into Loaded, which MechLab and DeleteVariant later use; if the load fails, the chassis name
    /// is shown. The selected row gets color 17 and the others color 22.
    /// </summary>
    private void Draw() {
        MercsFunds.Clear(texts);
        if (font == null) {
            return;
        }
        for (int i = 0; i < 6; i++) {
            Point point = points[i];
            string label;
            if (point.Chassis == NoMech) {
                label = String.Format("Point {0}: NO MECH ASSIGNED", i);
            } else if (point.Chassis == RandomMech) {
                label = String.Format("Point {0}: RANDOM MECH", i);
            } else if (point.Browsing) {
                point.Loaded = MercsMechs.Load(point.Variants[point.Variant]);
                label = point.Loaded != null
                    ? String.Format("Point {0}: Mech: {1}", i,
                        point.Loaded.Variant.VariantName)
                    : String.Format("Point {0}: Mech: {1}", i,
                        ChassisName(point.Chassis));
            } else {
                label = String.Format("Point {0}: Mech: {1}", i,
                    ChassisName(point.Chassis));
            }
            texts.Add(ShellText.AddOverlayText(font, RowLeft, RowTop(i), label,
                MercsShell.Colors(i == selectedRow ? 17 : 22)));
        }
    }

    /// <summary>
    /// Maps a click to a row. x must lie in 32 to 231 and y within 21 pixels below a row's top, so
    /// y 100 hits row 1 and y 130 hits no row.
    /// </summary>
    private int RowAt(int x, int y) {
        if (font == null || x < RowLeft || x >= RowLeft + RowWidth) {
            return -1;
        }
        for (int i = 0; i < 6; i++) {
            if (y >= RowTop(i) && y < RowTop(i) + StandardBackground) {
                return i;
            }
        }
        return -1;
    }

    // Finds the extra variants this game install has for a chassis.
    // Variants are named by the chassis code and a two digit number.
    private static void LoadVariants(Point point, string code) {
        // Resets the list first so variants from an earlier chassis don't remain.
        Array.Clear(point.Variants, 0, point.Variants.Length);
        point.VariantCount = 0;
        MWImporter.PrjFile prj = ShellMain.Instance != null
            ? ShellMain.Instance.Prj : null;
        // Standard names numbered 01 to 99 that exist as type 0x06 resources in the project file
        // are stored at the index equal to their number.
        for (int number = 1; number < 100; number++) {
            string name = string.Format("{0}{1:00}std", code, number);
            if (prj != null && prj.FindResourceIdByName(0x06, name) >= 0) {
                point.Variants[number] = name;
            }
        }
        // User variant files named by the code, two characters and usr.mek are added from index 0
        // upward, each cut to 8 characters, stopping when the array is full. IO and access errors
        // end the scan and keep what was found.
        try {
            if (Directory.Exists(GameFiles.MekFolder)) {
                foreach (string path in Directory.GetFiles(GameFiles.MekFolder,
                    code + "??usr.mek")) {
                    string variant = Path.GetFileNameWithoutExtension(path);
                    point.Variants[point.VariantCount++] = variant.Length > 8
                        ? variant.Substring(0, 8) : variant;
                    if (point.VariantCount >= point.Variants.Length) {
                        break;
                    }
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// A variant step runs first; without a chassis step the method only redraws. A chassis step
    /// clears browsing and wraps the chassis within the row's range.
    /// </summary>
    private void Step(int row, int chassisStep, int variantStep) {
        Point point = points[row];
        current = row;
        if (variantStep != 0) {
            // The first variant press loads the chassis's variants and shows the first one without
            // stepping. Later presses move by one and clamp to the list, so pressing back on
            // variant 0 stays at 0.
            if (!point.Browsing) {
                if (point.Chassis >= 0) {
                    LoadVariants(point, ChassisCode(point.Chassis));
                }
                if (point.VariantCount == 0) {
                    // Nothing to cycle to. The buttons only make a noise
                    point.Browsing = false;
                    point.Variant = 0;
                    point.VariantCount = 0;
                    point.Loaded = null;
                    return;
                }
                point.Browsing = true;
                point.Variant = 0;
            } else {
                point.Variant += variantStep;
                if (point.Variant < 0) {
                    point.Variant = 0;
                }
                if (point.VariantCount <= point.Variant) {
                    point.Variant = point.VariantCount - 1;
                }
            }
            // useVariant is true, so the browsed variant goes into the star.
            SetPoint(row, true);
        }
        if (chassisStep == 0) {
            Draw();
            return;
        }
        // Changing the chassis drops any variant being browsed
        point.Browsing = false;
        point.Variant = 0;
        point.VariantCount = 0;
        point.Loaded = null;
        // Rows 0 to 2 wrap between NoMech and LastChassis, so stepping forward from 61 gives
        // NoMech. Rows 3 to 5 wrap between RandomMech and LastChassis, and row 3 also skips
        // NoMech: forward from RandomMech goes to 0, and back from 0 goes to 61.
        int chassis = point.Chassis + chassisStep;
        if (row == 3 && chassis == NoMech) {
            chassis = chassisStep >= 0 ? 0 : LastChassis;
        }
        if (row < 3) {
            if (chassis < NoMech) {
                chassis = LastChassis;
            } else if (chassis > LastChassis) {
                chassis = NoMech;
            }
        } else {
            if (chassis < RandomMech) {
                chassis = LastChassis;
            } else if (chassis > LastChassis) {
                chassis = RandomMech;
            }
        }
        point.Chassis = chassis;
        ShowPicture(chassis);
        SetPoint(row, false);
        Draw();
    }

    /// <summary>
    /// Saves the config before leaving. A failed save is reported, but the screen is still left
    /// with the given message.
    /// </summary>
    private void Leave(int message) {
        if (!MercsRandomMissions.Current.Save()) {
            ShellDialog.ShowMessage(
                "Could not save RMG config#Ok", null);
        }
        Go(message);
    }

    protected override void Tick(float deltaTime) {
        // The difficulty override is reset to -1 on every tick.
        MercsStarFiles.DifficultyOverride = -1;
        int action = Hit();
        if (Clicked) {
            // A click on a row selects it and shows its chassis picture before the button under
            // the click is handled.
            int row = RowAt(Shell.Mouse.X, Shell.Mouse.Y);
            if (row >= 0) {
                current = row;
                selectedRow = row;
                ShowPicture(points[row].Chassis);
                Draw();
            }
            switch (action) {
                case 0:
                case 1:
                case 2:
                case 3: {
                    // Button frame 1 is shown while the step runs and frame 0 after it. Buttons 0
                    // and 1 step the variant of the selected row, and buttons 2 and 3 step its
                    // chassis.
                    int[] filters = {variantPrev, variantNext, chassisPrev,
                        chassisNext};
                    ShellVideo.SetFrame(filters[action], 1);
                    if (selectedRow >= 0) {
                        if (action < 2) {
                            Step(selectedRow, 0, action == 0 ? -1 : 1);
                        } else {
                            Step(selectedRow, action == 2 ? -1 : 1, 0);
                        }
                    }
                    click?.Start();
                    ShellVideo.SetFrame(filters[action], 0);
                    break;
                }
                case 4:
                    ShellVideo.SetFrame(exit, 1);
                    exitSound?.Start();
                    // Shell.Block is given a condition that holds while the exit sound plays, with
                    // Leave as the action.
                    Shell.Block(() => exitSound != null && exitSound.IsPlaying,
                        () => Leave(49195));
                    break;
                case 5: {
                    // Start mission
                    CustomStar ps = StarState.PlayerStar;
                    CustomStar es = StarState.EnemyStar;
                    // Launching needs a real chassis in player slot 0, at least one counted player
                    // mech and at least one counted enemy mech. Each failure shows its own
                    // message.
                    if (ps.Mechs.Length == 0 || ps.Mechs[0].Chassis < 0) {
                        ShellDialog.ShowMessage("You must choose a mech|" +
                            "for yourself#Ok", null);
                    } else if (ps.Count == 0) {
                        ShellDialog.ShowMessage("You have no mech to pilot" +
                            "#Ok", null);
                    } else if (es.Count == 0) {
                        ShellDialog.ShowMessage("You must select at least" +
                            " 1 enemy for combat!#Ok", null);
                    } else {
                        ShellVideo.SetFrame(launch, 1);
                        exitSound?.Start();
                        Shell.Block(() => exitSound != null && exitSound.IsPlaying,
                            () => Leave(49169));
                    }
                    break;
                }
                case 6:
                    MechLab();
                    break;
                case 7:
                    ShellVideo.SetFrame(mission, 1);
                    click?.Start();
                    // A failed config load clears the config before moving to screen 49201.
                    if (!MercsRandomMissions.Current.Load()) {
                        MercsRandomMissions.Current.Clear();
                    }
                    Shell.Block(() => click != null && click.IsPlaying,
                        () => Leave(49201));
                    break;
                case DeleteButton:
                    // Only offered on the rework
                    if (MercsShell.ReworkedLayout) {
                        DeleteVariant();
                    }
                    break;
            }
        }
    }

    // The first 8 characters of a variant name in upper case, used to
    // compare variants
    private static string Stem(string name) {
        if (name == null) {
            name = "";
        }
        // For example, abc01usr.mek becomes ABC01USR.
        string stem = name.Length > 8 ? name.Substring(0, 8) : name;
        return stem.ToUpperInvariant();
    }

    // Deletes the variant on the selected drop point and drops it from
    // every drop point. A variant used by another drop point just frees
    // that point back to a random mech or no mech.
    private void DeleteVariant() {
        if (selectedRow < 0) {
            ShellDialog.ShowMessage("Select variant to delete first" +
                "#Ok", null);
            return;
        }
        Point point = points[selectedRow];
        // Only a browsed variant that Draw has loaded can be deleted.
        if (!point.Browsing) {
            ShellDialog.ShowMessage("Selected mech cannot be deleted" +
                "#Ok", null);
            return;
        }
        if (point.Loaded == null) {
            return;
        }
        string stem = Stem(point.Loaded.File);
        // An 8-character stem ending in STD, like XYZ00STD, is a standard variant and is refused.
        if (stem.Length == 8 && stem.EndsWith("STD",
            StringComparison.Ordinal)) {
            ShellDialog.ShowMessage("Standard variants cannot be deleted#Ok",
                null);
            return;
        }
        for (int i = 0; i < points.Length; i++) {
            Point slot = points[i];
            int star = i < 3 ? 0 : 1;
            int index = i < 3 ? i : i - 3;
            StarMech[] mechs = StarState.GetStar(star).Mechs;
            // Any point whose star slot holds the deleted variant is reset, row 3 to RandomMech
            // and the others to NoMech, and written back to its star. Every point's variant list
            // drops the name.
            if (slot.Chassis >= 0 && index < mechs.Length
                && mechs[index].Chassis >= 0 && Stem(mechs[index].Variant)
                == stem) {
                slot.Chassis = i == RandomMech - RandomMech + 3 ? RandomMech
                    : NoMech;
                SetPoint(i, false);
            }
            RemoveVariant(slot, stem);
        }
        // The file is deleted after the points are cleared; the selected point then resets the
        // same way, row 3 to RandomMech and others to NoMech.
        global::MechLab.DeleteMekFile(stem);
        point.Chassis = selectedRow == 3 ? RandomMech : NoMech;
        Draw();
    }

    // Drops a variant out of the list of a drop point's variants, keeping
    // the browse position valid
    private static void RemoveVariant(Point point, string stem) {
        for (int i = 0; i < point.VariantCount; i++) {
            if (Stem(point.Variants[i]) == stem) {
                Array.Copy(point.Variants, i + 1, point.Variants, i,
                    point.VariantCount - i - 1);
                point.Variants[--point.VariantCount] = null;
                // The browse index moves down when the removed entry was at or before it, then is
                // clamped. With [A, B, C] showing C, removing B leaves [A, C] still showing C.
                if (i <= point.Variant) {
                    point.Variant--;
                }
                if (point.Variant >= point.VariantCount) {
                    point.Variant = point.VariantCount - 1;
                }
                if (point.Variant < 0) {
                    point.Variant = 0;
                }
                break;
            }
        }
        // An emptied list ends browsing.
        if (point.Browsing && point.VariantCount == 0) {
            point.Browsing = false;
            point.Loaded = null;
        }
    }

    // Opens the mech lab on a copy of the selected variant. The copy gets
    // a new user variant name and is put on the drop point in its place.
    private void MechLab() {
        if (selectedRow < 0) {
            ShellDialog.ShowMessage("Select point first!#Ok", null);
            return;
        }
        Point point = points[selectedRow];
        if (point.Chassis == NoMech) {
            ShellDialog.ShowMessage("Select mech type first!#Ok", null);
            return;
        }
        if (point.Chassis == RandomMech) {
            ShellDialog.ShowMessage("Random mechs cannot be customized" +
                "!#Ok", null);
            return;
        }
        string code = ChassisCode(point.Chassis);
        // A point not being browsed starts from its chassis's standard variant, the code plus
        // 00std.
        if (point.Loaded == null) {
            point.Loaded = MercsMechs.Load(code + "00std");
        }
        if (point.Loaded == null) {
            return;
        }
        // Find the first free modified designation
        int number = 0;
        // Takes the lowest number below 200, the length of Variants, that is used neither by a
        // listed variant nor by an existing user file. If Variants[0] is set or XYZ00usr.mek
        // exists, and neither holds for 1, number is 1, the file is XYZ01usr.mek and the name ends
        // in #2.
        while (number < RowWidth
            && (!string.IsNullOrEmpty(point.Variants[number])
                || File.Exists(Path.Combine(GameFiles.MekFolder,
                    String.Format("{0}{1:00}usr.mek", code, number))))) {
            number++;
        }
        if (number >= RowWidth) {
            ShellDialog.ShowMessage("Error: Too many mechs|of this variant" +
                " to customize.#Ok", null);
            return;
        }
        // The copy gets the chassis Type as Repairable and is handed to MercsCustomize through
        // InstantMech.
        MercsMech modified = point.Loaded.Copy();
        modified.Repairable = MercsData.Chassis[point.Chassis].Type;
        modified.Variant.VariantName = String.Format("{0} #{1}",
            modified.Variant.Title, number + 1);
        modified.File = String.Format("{0}{1:00}usr.mek", code, number);
        MercsCustomize.InstantMech = modified;
        int star = selectedRow < 3 ? 0 : 1;
        int slot = selectedRow < 3 ? selectedRow : selectedRow - 3;
        // SetMech cuts the file name to 8 characters, so the slot holds XYZ01usr. The star file is
        // rewritten before leaving.
        SetMech(star, slot, modified.File);
        if (star == 0) {
            MercsStarFiles.WritePlayer();
        } else {
            MercsStarFiles.WriteEnemy();
        }
        ShellVideo.SetFrame(lab, 1);
        click?.Start();
        // Star 0 is selected before leaving to 49199.
        StarState.SelectStar(0, -1, -1, -1, -1);
        Shell.Block(() => click != null && click.IsPlaying,
            () => Leave(49199));
    }

    /// <summary>
    /// Removes the row labels this screen added.
    /// </summary>
    protected override void OnClose() {
        MercsFunds.Clear(texts);
    }

    // A drop point: its chassis, or no mech or a random mech, and the
    // variants that can be browsed for it
    private sealed class Point {
        public int Chassis;
        public bool Browsing;
        public int Variant;
        public int VariantCount;
        public MercsMech Loaded;
        /// <summary>
        /// Holds up to 200 variant names. VariantCount counts the entries filled from user files,
        /// and Variant indexes the one shown while Browsing.
        /// </summary>
        public readonly string[] Variants = new string[200];
    }
}

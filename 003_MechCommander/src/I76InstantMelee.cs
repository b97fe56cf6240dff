/*
 * Runs the instant-melee setup screen: the player and up to seven computer opponents each get a
 * car and variant, an arena is chosen, and the choices are saved before a match or the garage is
 * launched. The setup lives in static fields, so it survives closing and reopening the screen.
 * Only the screen instance holds drawn images and input state. Mouse clicks are mapped through a
 * hotspot table to ids, and the ids drive popups, steppers and redraws. On leaving, the player's
 * settings go to user.mel and the opponents' loadouts go to multicar.def, which ReadMulticar turns
 * back into vehicle data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using I76ListPopup = NitroListPopup;

/// <summary>
/// Every draw call chains downward: DrawVehicle ends in DrawDrivers, which ends in DrawArenas, so
/// redrawing a higher panel also refreshes the panels below it.
/// </summary>
public sealed class I76InstantMelee : IShellScreen
{
    const int Background = 24;
    const int CarPictures = 60;
    const int ClickSound = 82;
    const int RowStep = 17;
    const int VisibleArenas = 6;
    const int MostDrivers = 8;
    const int RecordSize = 235;
    /// <summary>
    /// Index 0 is always the player; entries from 1 on are opponents.
    /// </summary>
    static List<Driver> drivers;
    /// <summary>
    /// Opponent names not yet in use. Removed drivers give their names back to this pool.
    /// </summary>
    static List<string> namePool;
    static int driverSel;
    static int playerCar;
    static int carIndex;
    /// <summary>
    /// Variant numbers are 1-based: pickers add 1 to a 0-based row, and loading clamps the value to
    /// at least 1.
    /// </summary>
    static int variant;
    /// <summary>
    /// The first visible row of the make popup, kept so the popup reopens at the same scroll
    /// position.
    /// </summary>
    static int makeFirst;
    static int scenario;
    static int scroll;
    static bool youSelected;
    static I76ShellDef[] defs;
    public static bool InGarage;
    readonly ShellMain shell;
    readonly ShellSample click;
    readonly byte[] pictures;
    /// <summary>
    /// Images drawn on screen, grouped by panel name ("vehicle", "drivers", "arenas"), so one panel
    /// can be destroyed and redrawn without touching the others.
    /// </summary>
    readonly Dictionary<string, List<ShellImage>> regions=new Dictionary<string, List<ShellImage>>();
    I76ListPopup popup;
    /// <summary>
    /// The id of a stepper button being held for auto-repeat, or -1 when no button is held.
    /// </summary>
    int held=-1;
    float repeat;
    /// <summary>
    /// True while the rename text field is open. Frame ignores all input until its callback clears
    /// this flag.
    /// </summary>
    bool editing;

    /// <summary>
    /// Runs at startup before any scene loads, so the static setup begins from defaults on each
    /// run.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        ResetDefaults();
    }

    internal static void ResetDefaults()
    {
        drivers=null;
        namePool=null;
        defs=null;
        // variant is set to 0 here with the others and then to 1 on the next lines, the lowest
        // valid variant number.
        carIndex=variant=makeFirst=scenario=scroll=0;
        playerCar=driverSel=0;
        variant=1;
        youSelected=true;
        driverName="Unnamed";
        netGame="";
        InGarage=false;
    }

    static string Folder=>System.IO.Path.Combine(Application.persistentDataPath,"I76");
    static List<I76Vehicles.Car> Cars=>I76Vehicles.Cars;

    /// <summary>
    /// The click sample is optional. When the database has no item for it, click stays null, which
    /// is why every use is written click?.Start().
    /// </summary>
    I76InstantMelee(ShellMain p_shell)
    {
        shell=p_shell;
        pictures=shell.Database.GetItem(CarPictures);
        byte[] sample=shell.Database.GetItem(ClickSound);
        if(sample!=null) click=new ShellSample(((Component)shell).gameObject,sample,"I76 melee click",SoundMods.Item(shell.Database,ClickSound));
    }

    public static I76InstantMelee Open(ShellMain p_shell)
    {
        // The arena list is rebuilt on every open, so add-on files added or removed since the last
        // open are picked up.
        BuildArenas();
        if(drivers==null) Init();
        // A scenario index saved earlier may point past a shorter arena list, so it falls back to
        // the first arena.
        if(scenario>=Arenas.Count) scenario=0;
        InGarage=false;
        I76InstantMelee screen=new I76InstantMelee(p_shell);
        p_shell.View.LoadBackground(p_shell.Database,Background);
        screen.DrawAll();
        return screen;
    }

    static void BuildArenas()
    {
        Arenas.Clear();
        Arenas.AddRange(StockArenas);
        string folder=I76Files.Addon;
        if(!System.IO.Directory.Exists(folder)) return;
        // Each add-on .lvl file becomes an arena: its display name is read from inside the file,
        // and its bare file name is the path passed to the world launch.
        foreach(string path in System.IO.Directory.GetFiles(folder,"*.lvl"))
        {
            string file=System.IO.Path.GetFileName(path);
            if(file.Equals("null",StringComparison.OrdinalIgnoreCase)) continue;
            Arenas.Add((AddonName(path),file));
        }
    }

    /// <summary>
    /// Returns "" when the file can't be read, has no WRLD tag, or is too short. A fixed offset
    /// past the tag start holds the name. If the tag is at byte 100, the name starts at 100+8+302 =
    /// 410 and runs to a zero byte or at most 31 characters.
    /// </summary>
    static string AddonName(string p_path)
    {
        byte[] data;
        try
        {
            data=System.IO.File.ReadAllBytes(p_path);
        }
        catch(Exception ex)
        {
            Debug.LogWarning("I76InstantMelee: "+p_path+": "+ex.Message);
            return "";
        }
        int wrldAt=-1;
        // The loop stops 8 bytes before the end, so a tag only counts when its 8-byte header fits
        // inside the data.
        for(int i=0;i+8<=data.Length;++i) if(data[i]=='W' && data[i+1]=='R' && data[i+2]=='L' && data[i+3]=='D') { wrldAt=i; break; }
        int name=wrldAt+8+302;
        if(wrldAt<0 || name>=data.Length) return "";
        int end=name;
        while(end<data.Length && end-name<31 && data[end]!=0) end++;
        return System.Text.Encoding.ASCII.GetString(data,name,end-name);
    }

    /// <summary>
    /// Must run after LoadUserMel has restored the saved car and variant. Every car gets a
    /// definition for variant 1, and only the saved car is reloaded for its saved variant. If that
    /// variant fails to load, the variant 1 definition is kept.
    /// </summary>
    static void Init()
    {
        LoadUserMel();
        defs=new I76ShellDef[Cars.Count];
        for(int i=0;i<Cars.Count;++i) defs[i]=I76Vehicles.Def(Cars[i],1);
        if(carIndex<0 || carIndex>=Cars.Count) carIndex=0;
        if(Cars.Count>0 && variant>1) defs[carIndex]=I76Vehicles.Def(Cars[carIndex],variant)??defs[carIndex];
        playerCar=carIndex;
        namePool=new List<string>(DriverNames);
        drivers=new List<Driver> { new Driver{ Car=carIndex, Variant=variant, Name=driverName, Def=Cars.Count>0?defs[0]:null } };
        driverSel=0;
        youSelected=true;
        // A new setup starts with the player and one random opponent.
        AddOpponent();
    }

    static void AddOpponent()
    {
        // Does nothing when there are no cars or fewer than two names left in the pool.
        if(Cars.Count==0 || namePool.Count<2) return;
        string name=namePool[random.Next()%(namePool.Count-1)];
        namePool.Remove(name);
        int car=random.Next()%Cars.Count;
        // Opponents always start on variant 1, with the shared definition for their car.
        drivers.Add(new Driver{ Car=car, Variant=1, Name=name, Def=defs[car] });
    }

    /// <summary>
    /// Layout of user.mel (80 bytes): int scenario at 0, int car at 4, int variant at 8, opponent
    /// count at 12 (written but not read back), then 32-byte driver name at 16 and 32-byte network
    /// name at 48. Files shorter than 80 bytes are ignored and the current values stay.
    /// </summary>
    static void LoadUserMel()
    {
        string path=System.IO.Path.Combine(Folder,"user.mel");
        try
        {
            if(!System.IO.File.Exists(path)) return;
            byte[] data=System.IO.File.ReadAllBytes(path);
            if(data.Length<80) return;
            scenario=BitConverter.ToInt32(data,0);
            carIndex=BitConverter.ToInt32(data,4);
            variant=Math.Max(1,BitConverter.ToInt32(data,8));
            driverName=Text(data,16,32);
            netGame=Text(data,48,32);
        }
        catch(Exception ex) when(ex is System.IO.IOException || ex is UnauthorizedAccessException) { Debug.LogWarning("I76InstantMelee: "+path+" could not be read: "+ex.Message); }
    }

    static void SaveUserMel()
    {
        byte[] data=new byte[80];
        BitConverter.GetBytes(scenario).CopyTo(data,0);
        // Stores playerCar, the player's own car, and not carIndex, which may be showing an
        // opponent's car.
        BitConverter.GetBytes(playerCar).CopyTo(data,4);
        BitConverter.GetBytes(variant).CopyTo(data,8);
        BitConverter.GetBytes(drivers.Count).CopyTo(data,12);
        I76Catalog.PutText(data,16,driverName,32);
        I76Catalog.PutText(data,48,netGame,32);
        Write("user.mel",data);
    }

    /// <summary>
    /// Creates the data folder first if needed. Failed writes are only logged, so the screen
    /// carries on without the file.
    /// </summary>
    static void Write(string name,byte[] data)
    {
        string path=System.IO.Path.Combine(Folder,name);
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllBytes(path,data);
        }
        catch(Exception ex) when(ex is System.IO.IOException || ex is UnauthorizedAccessException) { Debug.LogWarning("I76InstantMelee: "+path+" could not be written: "+ex.Message); }
    }

    static string Text(byte[] data,int at,int length)
    {
        return I76Catalog.Text(data,at,length);
    }

    void Clear(string region)
    {
        List<ShellImage> images;
        if(!regions.TryGetValue(region,out images)) return;
        // Destroys the images but keeps the emptied list in the dictionary, so Region reuses it on
        // the next draw.
        foreach(ShellImage image in images) if(image!=null) UnityEngine.Object.Destroy(image.gameObject);
        images.Clear();
    }

    List<ShellImage> Region(string region)
    {
        List<ShellImage> images;
        if(!regions.TryGetValue(region,out images)) regions[region]=images=new List<ShellImage>();
        return images;
    }

    /// <summary>
    /// Draws nothing for empty text or when font 2 is not available.
    /// </summary>
    void Text(string region,int x,int y,string text)
    {
        VfxFont font=I76Shell.Font(2);
        if(font==null || string.IsNullOrEmpty(text)) return;
        Region(region).Add(ShellText.AddText(font,x,y,text,ShellText.DefaultColors));
    }

    void DrawAll()
    {
        DrawVehicle();
    }

    void DrawDrivers()
    {
        Clear("drivers");
        // Shows the opponent count, excluding the player, as two digits, for example "03" with
        // four drivers.
        Text("drivers",0xAD,0x120,string.Format("{0:00}",drivers.Count-1));
        Text("drivers",0x0C,0x2D,driverName);
        Text("drivers",0x120,0x3A,drivers[driverSel].Name);
        // Opponents are listed 0x11 pixels apart from y 0x152. Click case 10 inverts this spacing
        // to find the clicked row.
        for(int i=1;i<drivers.Count;++i) Text("drivers",0x14,0x152+(i-1)*0x11,drivers[i].Name);
        DrawArenas();
    }

    void DrawArenas()
    {
        Clear("arenas");
        Text("arenas",0x22,0x6D,Arenas[scenario].Name);
        // Shows at most six arenas starting at scroll, and also repeats the chosen arena's name on
        // its own line above the list.
        for(int i=scroll;i<scroll+VisibleArenas && i<Arenas.Count;++i) Text("arenas",0x22,0x95+(i-scroll)*0x11,Arenas[i].Name);
    }

    void DrawVehicle()
    {
        Clear("vehicle");
        I76Vehicles.Car car=carIndex<Cars.Count?Cars[carIndex]:null;
        if(car!=null && pictures!=null)
        {
            // Each car has two picture frames, 2n and 2n+1, drawn one above the other. Picture 5
            // uses frames 10 and 11. Values above 23 are capped, so frames never go past 47.
            int pair=Math.Min(car.Picture,23)*2;
            Picture(pair,0xE5,0x4F);
            Picture(pair+1,0xE5,0x12D);
        }
        I76Vehicles.Variant shown=car==null?null:I76Vehicles.Load(car,variant);
        if(shown!=null)
        {
            Text("vehicle",0x14A,0x18F,shown.Make);
            Text("vehicle",0x124,0x1A5,shown.Name);
            for(int i=0;i<shown.Weapons.Count;++i) Text("vehicle",0x1D6,0x3A+i*0x11,shown.Weapons[i]);
            for(int i=0;i<shown.Parts.Count;++i) Text("vehicle",0x1D6,0xB1+i*0x11,shown.Parts[i]);
        }
        DrawDrivers();
    }

    void Picture(int frame,int x,int y)
    {
        if(!VfxShape.IsValid(pictures,frame)) return;
        int width,height;
        VfxImage rgba=VfxShape.Decode(pictures,frame,out width,out height);
        Region("vehicle").Add(ShellImage.Add(shell.View.Glyphs,rgba,x,y,string.Format("I76 car {0}",frame),null));
    }

    /// <summary>
    /// Replaces the cached definition of the shown car with the current variant. If that load
    /// returns null, the old definition stays.
    /// </summary>
    static void LoadShown()
    {
        if(carIndex<Cars.Count) defs[carIndex]=I76Vehicles.Def(Cars[carIndex],variant)??defs[carIndex];
    }

    /// <summary>
    /// Input goes to one place per frame, in priority order: a text edit blocks everything, then an
    /// open popup takes the mouse until it reports done, then a held stepper repeats, and only then
    /// are new clicks checked.
    /// </summary>
    public void Frame(float deltaTime)
    {
        if(editing) return;
        if(popup!=null)
        {
            if(popup.Frame(shell.Mouse,deltaTime)) popup=null;
            return;
        }
        ShellMouse mouse=shell.Mouse;
        if(held>=0)
        {
            if(!mouse.LeftDown) { held=-1; return; }
            repeat-=deltaTime;
            if(repeat>0f) return;
            // Adding 0.1 instead of resetting keeps a steady 10 steps per second even when a frame
            // overshoots the timer.
            repeat+=0.1f;
            Step(held);
            return;
        }
        if(!mouse.LeftPressed) return;
        int id=HotspotAt(mouse.X,mouse.Y);
        if(id>=0) Click(id,mouse);
    }

    /// <summary>
    /// Each hotspot row is id, left, right, top, bottom. Bounds are exclusive, and the first
    /// matching row wins. Returns -1 outside every hotspot.
    /// </summary>
    static int HotspotAt(int x,int y)
    {
        for(int i=0;i<Hotspots.GetLength(0);++i) if(Hotspots[i,1]<x && x<Hotspots[i,2] && Hotspots[i,3]<y && y<Hotspots[i,4]) return Hotspots[i,0];
        return -1;
    }

    void Click(int id,ShellMouse mouse)
    {
        switch(id)
        {
        case 3:
            click?.Start();
            // Lists every car by its definition name, or by its base name when it has no
            // definition. The popup opens scrolled to makeFirst.
            popup=new I76ListPopup(shell,I76ListPopup.MakeModel,Cars.Count,i=>defs[i]?.Name??Cars[i].Base,makeFirst,PickMake,null,RowStep);
            break;
        case 4:
            click?.Start();
            if(carIndex>=Cars.Count) break;
            I76Vehicles.Car car=Cars[carIndex];
            // Lists the current car's variants. Each row i loads variant i+1 just to get its name,
            // and rows that fail to load show blank.
            popup=new I76ListPopup(shell,I76ListPopup.MeleeVariant,car.MostVariants,i=>I76Vehicles.Load(car,i+1)?.Name??"",0,PickVariant,null,RowStep);
            break;
        case 5:
            click?.Start();
            InGarage=true;
            Leave(0xC00F);
            break;
        case 6:
            click?.Start();
            EnterArena();
            break;
        case 7:
            if(driverSel==0) break;
            click?.Start();
            driverSel=0;
            Show(drivers[0]);
            youSelected=true;
            DrawVehicle();
            break;
        // Stepper buttons step once right away and then auto-repeat through Frame after 0.1 s
        // while the button is held.
        case 8:
        case 9:
        case 12:
        case 13:
            click?.Start();
            held=id;
            repeat=.1f;
            Step(id);
            break;
        case 10:
            // Turns the click's y into a driver row. With y = 0x165, (357-338)/17 = 1, so drv = 2.
            // Clicks just under the hotspot top give a small negative difference that truncates to
            // 0, so drv = 1.
            int drv=(mouse.Y-0x152)/0x11+1;
            if(drv==driverSel || drv>=drivers.Count) break;
            click?.Start();
            driverSel=drv;
            Show(drivers[drv]);
            youSelected=false;
            DrawVehicle();
            break;
        case 11:
            // The row under y, counted from the current scroll. With y = 185, (185-151)/17 = 2.
            // The VisibleArenas check rejects clicks on row 6 at the bottom of the hotspot, where
            // no arena is drawn.
            int sc=scroll+(mouse.Y-0x97)/0x11;
            if(sc==scenario || sc>=Arenas.Count || sc-scroll>=VisibleArenas) break;
            click?.Start();
            scenario=sc;
            DrawArenas();
            break;
        case 14:
            click?.Start();
            Rename();
            break;
        case 15:
            click?.Start();
            // Clears all saved setup before leaving, so the next open rebuilds it through Init.
            ResetDefaults();
            Close();
            shell.PostMessage(I76Shell.Message(0xC00E),I76Shell.Message(0xC021));
            break;
        }
    }

    /// <summary>
    /// Makes the given driver's car current. The definition is reloaded only when the variant
    /// differs from the one shown, so the driver's Def ends up as whatever is cached for its car.
    /// </summary>
    static void Show(Driver driver)
    {
        carIndex=driver.Car;
        if(variant!=driver.Variant)
        {
            variant=driver.Variant;
            LoadShown();
        }
        if(carIndex<defs.Length) driver.Def=defs[carIndex];
    }

    void Step(int id)
    {
        switch(id)
        {
        case 8:
            if(drivers.Count>1)
            {
                // Removes only the last opponent and returns its name to the pool. The player at
                // index 0 is never removed.
                namePool.Add(drivers[drivers.Count-1].Name);
                drivers.RemoveAt(drivers.Count-1);
                // If the removed driver was the selected one, the selection moves to the new last
                // driver, and the vehicle panel is redrawn for that driver.
                if(driverSel==drivers.Count)
                {
                    driverSel=drivers.Count-1;
                    Show(drivers[driverSel]);
                    youSelected=driverSel==0;
                    DrawVehicle();
                }
            }
            DrawDrivers();
            break;
        case 9:
            if(drivers.Count<MostDrivers) AddOpponent();
            DrawDrivers();
            break;
        case 12:
            if((scroll=scroll-1)<0) scroll=0;
            DrawDrivers();
            break;
        case 13:
            // Scrolling down needs at least six arenas and stops once scroll reaches the last
            // index.
            if(scroll+1<Arenas.Count && Arenas.Count>=VisibleArenas) ++scroll;
            DrawDrivers();
            break;
        }
    }

    /// <summary>
    /// The popup's callback receives the picked row, or a negative value when nothing was picked.
    /// Either way the popup's scroll position is kept.
    /// </summary>
    void PickMake(int pick)
    {
        makeFirst=popup?.First??makeFirst;
        if(pick>=0 && pick!=carIndex)
        {
            carIndex=pick;
            variant=1;
            // The player's car only changes when the player's own row is selected, so editing an
            // opponent never touches the car saved to user.mel.
            if(youSelected) playerCar=pick;
            LoadShown();
            drivers[driverSel].Car=pick;
            drivers[driverSel].Variant=1;
            drivers[driverSel].Def=defs[pick];
        }
        DrawVehicle();
    }

    void PickVariant(int pick)
    {
        if(pick>=0 && pick+1!=variant)
        {
            variant=pick+1;
            LoadShown();
            drivers[driverSel].Variant=variant;
        }
        DrawVehicle();
    }

    void Rename()
    {
        Clear("drivers");
        editing=true;
        // Opens an edit field over the player's name, 160 pixels wide. The callback always clears
        // editing and redraws, but only a result of 1 with non-null text changes the name.
        ShellTextEdit.Begin(shell,I76Shell.Font(2),0x0C,0x2D,driverName,ShellText.DefaultColors,Background,160,(result,text)=>{
            editing=false;
            if(result==1 && text!=null) driverName=text;
            drivers[0].Name=driverName;
            DrawDrivers();
        });
    }

    /// <summary>
    /// Returns null and posts a message pair when there is no setup yet or the car index is out of
    /// range. Otherwise opens the garage on the current car, and the garage's callback writes the
    /// chosen variant back to the selected driver.
    /// </summary>
    public static IShellScreen OpenGarage(ShellMain p_shell)
    {
        if(drivers==null || carIndex>=Cars.Count)
        {
            p_shell.PostMessage(I76Shell.Message(0xC021),I76Shell.Message(0xC00F));
            return null;
        }
        return I76Garage.Open(p_shell,Cars[carIndex],variant,0xC021,number=>{
            variant=number;
            LoadShown();
            drivers[driverSel].Variant=number;
            drivers[driverSel].Def=defs[carIndex];
        });
    }

    void EnterArena()
    {
        // The opponents' loadouts are written first, while the drivers list still holds their
        // current definitions.
        SaveMulticar();
        if(variant!=drivers[0].Variant)
        {
            variant=drivers[0].Variant;
            carIndex=drivers[0].Car;
            LoadShown();
            drivers[0].Def=defs[carIndex];
        }
        driverName=drivers[0].Name;
        variant=drivers[0].Variant;
        SaveUserMel();
        Close();
        // The vehicle file name is the car's base name plus the variant, for example base "abc"
        // with variant 2 gives "abc2.vcf".
        I76Vehicles.Car car=playerCar<Cars.Count?Cars[playerCar]:null;
        I76WorldHandoff.ScoreName=defs!=null && playerCar<defs.Length ? defs[playerCar]?.Name : null;
        I76WorldScene.Launch(3,Arenas[scenario].Path,
            car!=null ? I76Vehicles.ReadVcf(car,variant) : null,
            (car!=null?car.Base:null)+variant+".vcf",
            driverName,null,null);
    }

    public void Interrupt(ShellMessage message)
    {
        Leave((int)message);
    }

    /// <summary>
    /// Saves the player's name and settings, tears the screen down, and then posts the given
    /// message with 0xC021.
    /// </summary>
    void Leave(int message)
    {
        driverName=drivers[0].Name;
        SaveUserMel();
        Close();
        shell.PostMessage(I76Shell.Message(message),I76Shell.Message(0xC021));
    }

    void Close()
    {
        popup?.Close();
        popup=null;
        // Loops over a copy of the keys so the dictionary is not enumerated while the panels are
        // cleared.
        foreach(string region in new List<string>(regions.Keys)) Clear(region);
        click?.Dispose();
        shell.Unregister(this);
    }

    static string MulticarPath=>System.IO.Path.Combine(Folder,"multicar.def");

    /// <summary>
    /// Layout of multicar.def: an int opponent count, then one fixed-size record for each opponent
    /// in list order. The player at index 0 is not written.
    /// </summary>
    static void SaveMulticar()
    {
        List<byte> data=new List<byte>(BitConverter.GetBytes(drivers.Count-1));
        for(int i=1;i<drivers.Count;++i) data.AddRange(Record(drivers[i].Def));
        Write("multicar.def",data.ToArray());
    }

    /// <summary>
    /// Record layout: packed weapon count at 0, weapon entries from 4, variant name at 0x6A, VDF
    /// and VTF names, three part levels at 0x94, three tire names at 0xA0, and 36 definition bytes
    /// at 0xC7. 0xC7+36 = 0xEB = 235 = RecordSize. A null definition gives an all-zero record.
    /// </summary>
    static byte[] Record(I76ShellDef def)
    {
        byte[] record=new byte[RecordSize];
        if(def==null) return record;

        I76Catalog.PutText(record,0x6A,def.Variant,16);
        I76Catalog.PutText(record,0x7A,def.Vdf,13);
        I76Catalog.PutText(record,0x87,def.Vtf,13);

        BitConverter.GetBytes(Level(FindPartOfType(def,2))).CopyTo(record,0x94);
        BitConverter.GetBytes(Level(FindPartOfType(def,3))).CopyTo(record,0x98);
        BitConverter.GetBytes(Level(FindPartOfType(def,4))).CopyTo(record,0x9C);
        List<I76Catalog.Record> tires=CollectTires(def);
        // Only the first and third tires are written. The middle tire field is always "null", and
        // a missing tire also gives "null".
        I76Catalog.PutText(record,0xA0,tires.Count>0?(tires[0]?.File??"null"):"null",13);
        I76Catalog.PutText(record,0xAD,"null",13);
        I76Catalog.PutText(record,0xBA,tires.Count>2?(tires[2]?.File??"null"):"null",13);
        Array.Copy(def.Bytes,2044,record,0xC7,36);

        List<I76Catalog.Record> weapons=CollectWeapons(def);
        int packed=0;
        const int headerSize=4;
        for(int i=0;i<weapons.Count;++i)
        {
            I76Catalog.Record part=weapons[i];
            if(part==null || part.Code=="null") continue;
            int at=headerSize+packed*17;
            // Stops before the variant name at 0x6A; 4+6*17 = 106, so at most six entries fit.
            if(at+17>0x6A) break;
            // Each entry stores i, its index in the collected weapon list, so skipped entries
            // leave gaps in the stored indices.
            BitConverter.GetBytes(i).CopyTo(record,at);
            I76Catalog.PutText(record,at+4,part.File,13);
            ++packed;
        }
        BitConverter.GetBytes(packed).CopyTo(record,0);
        return record;
    }

    /// <summary>
    /// Reads an optional minus sign and digits from the code starting at index 3, then subtracts 1.
    /// A code of "abc4" gives 3. A null part gives 0, but a code with no digits there, such as the
    /// placeholder's "null", gives -1.
    /// </summary>
    static int Level(I76Catalog.Record part)
    {
        if(part==null) return 0;
        string code=part.Code??"";
        int level=0;
        int at=3;
        bool negative=at<code.Length && code[at]=='-';
        if(negative) at++;
        while(at<code.Length && char.IsDigit(code[at])) level=level*10+(code[at++]-'0');
        return (negative?-level:level)-1;
    }
    static IEnumerable<I76Catalog.Record> Catalog(Func<int,bool> type)
    {
        foreach(I76Catalog.Record part in I76Catalog.Records) if(type(part.Type)) yield return part;
    }

    /// <summary>
    /// Scans up to 30 slots. It returns the first catalog record of the type whose name matches a
    /// slot of that type, or the placeholder when such a slot is named exactly "EMPTY". Slots whose
    /// names match nothing are skipped, and null means no slot matched.
    /// </summary>
    static I76Catalog.Record FindPartOfType(I76ShellDef def,int type)
    {
        int slots=Math.Min(def.SlotCount,30);
        for(int i=0;i<slots;++i)
        {
            string name=def.SlotName(i);
            // An EMPTY slot of the type gives the shared placeholder record.
            if(def.SlotType(i)==type && name=="EMPTY") return EmptyRecord;
            if(def.SlotType(i)!=type) continue;
            foreach(I76Catalog.Record part in Catalog(t => t==type)) if(part.Name==name) return part;
        }
        return null;
    }

    /// <summary>
    /// Scans three slots past SlotCount, up to 30, for type-5 tire slots. The first two tires match
    /// against axle 0, and later ones match against axle 2 when it is set. A record counts when its
    /// name matches and the first 7 characters of its file equal the axle, ignoring case. Unmatched
    /// slots add nothing.
    /// </summary>
    static List<I76Catalog.Record> CollectTires(I76ShellDef def)
    {
        List<I76Catalog.Record> result=new List<I76Catalog.Record>();
        int slots=Math.Min(def.SlotCount+3,30);
        for(int i=0;i<slots;++i)
        {
            if(def.SlotType(i)!=5) continue;
            string name=def.SlotName(i);
            if(string.Equals(name,"EMPTY",StringComparison.OrdinalIgnoreCase)) { result.Add(EmptyRecord); continue; }
            string axle=result.Count<2 || def.Axle(2)=="" ? def.Axle(0) : def.Axle(2);
            foreach(I76Catalog.Record part in Catalog(t => t==5))
            {
                if(part.Name==name && string.Compare(axle,0,part.File,0,7,StringComparison.OrdinalIgnoreCase)==0) { result.Add(part); break; }
            }
        }
        return result;
    }

    /// <summary>
    /// Collects records for slots of types 6, 7, 8 and 11, searching catalog types 6 to 11. When
    /// several records share a slot's name, one not yet collected is preferred, so two identical
    /// mounts get different records where the catalog has them. Otherwise the first match is
    /// reused.
    /// </summary>
    static List<I76Catalog.Record> CollectWeapons(I76ShellDef def)
    {
        List<I76Catalog.Record> result=new List<I76Catalog.Record>();
        Func<int,bool> weapons=t => t>=6 && t<=11;
        int slots=Math.Min(def.SlotCount+3,30);
        for(int i=0;i<slots;++i)
        {
            int type=def.SlotType(i);
            if(type!=11 && type!=8 && type!=6 && type!=7) continue;
            string name=def.SlotName(i);
            if(string.Equals(name,"EMPTY",StringComparison.OrdinalIgnoreCase)) { result.Add(EmptyRecord); continue; }
            I76Catalog.Record first=null;
            I76Catalog.Record pick=null;
            foreach(I76Catalog.Record part in Catalog(weapons))
            {
                if(part.Name!=name) continue;
                if(first==null) first=part;
                if(!result.Contains(part)) { pick=part; break; }
            }
            if(pick!=null) result.Add(pick);
            else if(first!=null) result.Add(first);
        }
        return result;
    }

    /// <summary>
    /// Returns null when the file is missing or can't be read, and an empty list when it is shorter
    /// than 4 bytes. Records that would run past the end of the data are dropped, so a truncated
    /// file yields only its complete records.
    /// </summary>
    public static List<byte[]> ReadMulticar()
    {
        byte[] data;
        try
        {
            if(!System.IO.File.Exists(MulticarPath))
            {
                Debug.LogWarning("I76InstantMelee: Opponent vehicle file not found");
                return null;
            }
            data=System.IO.File.ReadAllBytes(MulticarPath);
        }
        catch(Exception ex) when(ex is System.IO.IOException || ex is UnauthorizedAccessException) { Debug.LogWarning("I76InstantMelee: "+MulticarPath+" could not be read: "+ex.Message); return null; }
        List<byte[]> result=new List<byte[]>();
        if(data.Length<4) return result;
        int count=BitConverter.ToInt32(data,0);
        for(int i=0;i<count && 4+(i+1)*RecordSize<=data.Length;++i)
        {
            int at=4+i*RecordSize;
            // The 129 bytes from 0x6A run to the end of the record (0x6A+129 = 235) and cover the
            // names, levels, tires and the copied definition bytes.
            byte[] header=new byte[129];
            Array.Copy(data,at+0x6A,header,0,header.Length);
            int found=BitConverter.ToInt32(data,at);
            List<(int slot,string code)> parts=new List<(int slot,string code)>();
            // Reads the packed weapon entries as (slot index, file name) pairs. The bound only
            // keeps reads inside the 235-byte record.
            for(int p=0;p<found && 4+(p+1)*17<=RecordSize;++p)
            {
                parts.Add((BitConverter.ToInt32(data,at+4+p*17),I76Catalog.Text(data,at+8+p*17,13)));
            }
            result.Add(I76Trip.VcfBytes(header,parts,new int[3]));
        }
        return result;
    }

    /// <summary>
    /// Stock arenas followed by any add-on levels. It is rebuilt by BuildArenas on each open, and
    /// scenario and scroll index into it.
    /// </summary>
    static readonly List<(string Name,string Path)> Arenas=new List<(string,string)>();
    static readonly (string Name,string Path)[] StockArenas=
    {
        ("The Crater","m01.msn"),
        ("Dunes","m02.msn"),
        ("Air Base","m03.msn"),
        ("Suburbia","m04.msn"),
        ("Slick Track","m05.msn"),
        ("Tombstone","m06.msn"),
        ("Hope Springs","m07.msn"),
        ("Creeper Canyon","m08.msn"),
        ("Mesa Maze","m09.msn"),
        ("Salt Flats","m10.msn"),
        ("Vigilantes' Paradise","m11.msn"),
        ("Night Driver","m12.msn"),
        ("Dodge","m13.msn"),
        ("Jorczak's Peak","m14.msn"),
        ("A Lot of Asphalt","m15.msn"),
    };
    static readonly string[] DriverNames=
    {
        "Torque Daisy","Flack Driver","MacRill III","Thunder Heads","Sire Screech","Griffin Farquar",
        "The Chef","Bob Lemon","Four Banger","Highboy","Jane Brain","Fire Fly","Nine Ball","Dr. Wrinkles",
        "Sin Dee Racer","Pyre Rider","Steelwheels","Buckle Knuckle","Dualie Dasher","Mr. Citrus",
        "Liquid T","Hell Toupee","Handsome Devil","Nightmare Fred","The Black Watch","Sigh Clone",
        "Wolf Raider 1","Wolf Raider 2","Wolf Raider 3","Wolf Raider 5","Fatboy","Gasket Head","Giggler",
        "Cromax","Phil Vegas","Lillian Chill","Moog Fuel","Romeo Dare","Ice Trey","Radiator Mother",
        "Blue Llama","Too Tone","Adam Sabot","Brick Baby","Tar Mack","Mad Hooper","James Nicely","Quillery",
        "Glytch","Irv","Wicked","Redwood","Zippy"
    };
    /// <summary>
    /// Columns are id, left, right, top, bottom in screen pixels. HotspotAt returns the id of the
    /// first row containing the point.
    /// </summary>
    static readonly int[,] Hotspots=
    {
        { 3,0x262,0x26D,0x190,0x19F },
        { 4,0x1B5,0x1C1,0x1A3,0x1B2 },
        { 5,0x1C8,0x268,0x1A6,0x1B3 },
        { 6,0xE5,0x171,0x1C5,0x1D7 },
        { 7,0x0C,0x0A5,0x2C,0x3A },
        { 8,0x96,0xA6,0x120,0x12F },
        { 9,0xC6,0xD5,0x120,0x12F },
        { 10,0x09,0xD7,0x14F,0x1C6 },
        { 11,0x1F,0xD8,0x96,0x10E },
        { 12,0x09,0x1B,0x80,0x90 },
        { 13,0x09,0x1B,0xFA,0x10C },
        { 14,0xAD,0xD5,0x2E,0x39 },
        { 15,0x1E9,0x276,0x1C5,0x1D7 },
    };

    static string driverName="Unnamed";
    static string netGame="";
    static readonly System.Random random=new System.Random();
    static readonly I76Catalog.Record EmptyRecord=new I76Catalog.Record { Name="Empty", Code="null", File="null" };

    /// <summary>
    /// Car indexes into Cars, Variant is 1-based, and Def is the cached definition used when
    /// writing multicar.def.
    /// </summary>
    sealed class Driver
    {
        public int Car;
        public int Variant;
        public string Name="";
        public I76ShellDef Def;
    }
}

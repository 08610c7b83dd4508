// The RimWorld mod's stand-in host: does the game's part (load the mod folder, make a map with a
// colonist, tick, haul, run the game's searches and windows) and prints what the player would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

/// <summary>
/// Keeps one game session in static fields. Start and Load replace the map and pawns, and every
/// command reads map, colonist and dog again each time it runs.
/// </summary>
public static class Program
{
    /// <summary>
    /// Set only through UseMap, together with Current.Game.CurrentMap, so commands run after a load
    /// act on the rebuilt map.
    /// </summary>
    public static Map map;
    /// <summary>
    /// Load reassigns both to the rebuilt pawns whose thingIDNumber matches, so a reference kept
    /// from before a load points at the old objects.
    /// </summary>
    public static Pawn colonist, dog;
    /// <summary>
    /// The thing chosen by the last "select". "allow" reads its storage settings, and neither Start
    /// nor Load resets it.
    /// </summary>
    static Thing selected;
    /// <summary>
    /// Filled by "select"; "gizmo n" indexes into this list, so the numbers stay valid until the
    /// next select.
    /// </summary>
    static List<Gizmo> gizmos = new List<Gizmo>();
    /// <summary>
    /// One dictionary per thing, in the map's thing order at save time. Load creates the things
    /// again in this same order.
    /// </summary>
    static readonly List<Dictionary<string, object>> savedThings = new List<Dictionary<string, object>>();
    /// <summary>
    /// Keyed by component type, so each GameComponent class has one entry; a second component of
    /// the same type would overwrite the first one's data.
    /// </summary>
    static readonly Dictionary<Type, Dictionary<string, object>> savedComponents = new Dictionary<Type, Dictionary<string, object>>();
    /// <summary>
    /// Makes the data load in Start run once per process, so later restarts keep the defs already
    /// loaded.
    /// </summary>
    static bool loaded;

    /// <summary>
    /// Reads commands until the end of input (ReadLine returns null), handing each line to Run.
    /// </summary>
    static void Main()
    {
        // Start runs before the greeting because it creates the pawns and positions that the
        // greeting names.
        Start();
        Console.WriteLine("Map 30x30 with colonist Alice at (2, 0, 2) and her husky Rex at (3, 0, 2). Type 'help'.");
        string line;
        while ((line = Console.ReadLine()) != null) Run(line);
    }

    /// <summary>Loads the mod folder once, as the game does at start-up, then starts a new game on a fresh map.</summary>
    public static void Start()
    {
        // Only the first Start loads defs; each later Start only builds a new game on the data
        // already loaded.
        if (!loaded)
        {
            string modFolder = FindModFolder();
            // Later relative file paths resolve against the mod folder from here on.
            Directory.SetCurrentDirectory(modFolder);
            // Loads the Core data from stubs/RimWorld/Core under the mod folder first, then the
            // mod folder itself.
            PlayDataLoader.LoadAllPlayData(Path.Combine(modFolder, "stubs", "RimWorld", "Core"), modFolder);
            loaded = true;
        }
        // A new Game drops the previous game's components and maps, so a restart starts from
        // nothing.
        Current.Game = new Game();
        // Creates each non-abstract GameComponent class of the mod's assembly through its
        // constructor that takes a Game; a class without that constructor makes Activator throw.
        foreach (Type t in ModTypes(typeof(GameComponent))) Current.Game.components.Add((GameComponent)Activator.CreateInstance(t, Current.Game));
        // Windows left open by the previous game would otherwise still be drawn by "window".
        Find.WindowStack.Windows.Clear();
        // After a restart, "load" reports nothing saved until "save" runs again. savedComponents
        // is not cleared here, but Load checks only savedThings.
        savedThings.Clear();
        UseMap(NewMap());
        // The cast assumes the Human def spawns a Pawn; the husky two lines down relies on the
        // same for its def.
        colonist = (Pawn)Make("Human", 1, new IntVec3(2, 0, 2));
        dog = (Pawn)Make("Husky", 1, new IntVec3(3, 0, 2));
        dog.Name = "Rex";
        // Must come after the colonist exists, since it writes the colonist's name, settings and
        // drug policy.
        SetUpColonist();
    }

    /// <summary>One typed command; the game draws a frame before it reads the next input.</summary>
    public static void Run(string line)
    {
        // RemoveEmptyEntries keeps repeated spaces from producing empty arguments. Blank lines and
        // lines starting with # return before time moves.
        string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return;
        // Each command first counts as one frame at 60 fps, so time-based UI state moves on
        // between inputs.
        Time.Advance(1f / 60f);
        // Any failure inside a command, such as a bad number, a missing argument or an unknown
        // def, is printed as one error line and the loop goes on.
        try { Run(a); }
        catch (Exception e) { Console.WriteLine("error: " + e.Message); }
    }

    static void Run(string[] a)
    {
        // Parses argument i as an int. A missing argument throws IndexOutOfRangeException, which
        // Run(string) prints as an error.
        int I(int i) => int.Parse(a[i]);
        // Reads arguments i and i+1 as x and z; y is always 0. For example, "place SN_Cable 4 7"
        // gives (4, 0, 7).
        IntVec3 Cell(int i) => new IntVec3(I(i), 0, I(i + 1));
        switch (a[0])
        {
            case "help":
                Console.WriteLine(string.Join("\n", new[] {
                    "place <def> <x> <z>         build a building (SN_Cable, SN_Server_Small, SN_StorageTerminal, ...)",
                    "item <def> <count> <x> <z>  put an item stack on the ground",
                    "remove <x> <z>              deconstruct the building on a cell",
                    "tick [n]                    advance n ticks (colonists haul every 60)",
                    "select <x> <z>              print the inspect string and gizmos of the thing on a cell",
                    "gizmo <n>                   press gizmo n of the selection",
                    "window                      print what the top window draws",
                    "click <text>[#n]            click the (n-th) drawn item with that text (exact first), then redraw",
                    "type <text>                 type into the window's search field, then redraw",
                    "close                       close the top window",
                    "networks                    print the map's storage networks",
                    "overlay <def>               pick a build designator and draw the network overlay",
                    "power <x> <z> on|off        switch a building's power",
                    "temp <celsius>              set the map's temperature",
                    "rot <x> <z>                 print the rot progress of things on a cell or in a server",
                    "find <def>|food|medicine|drug|joy|dye [Rex]   run the colonist's (or the husky's) search and start a job on it",
                    "surgery <care>              pick medicine for a medical bill on Alice (care: NoMeds, HerbalOrWorse, NormalOrWorse, Best)",
                    "allow <def|category> on|off the storage tab: allow or disallow in the selected building's filter",
                    "counts <def>                resource counter, availability, bills, recipes, build stuff list",
                    "frame <def> <x> <z>         place a frame and deliver its materials",
                    "trade                       what a trader and a caravan see, and the beacon's rule",
                    "save | load                 save the game and load it back",
                    "god                         toggle god mode" }));
                break;
            case "place":
                // Make always spawns a building with count 1 and the player's faction, so it can
                // be deconstructed later.
                Thing b = Make(a[1], 1, Cell(2));
                Console.WriteLine($"placed {b.def.label} at {b.Position}");
                break;
            case "item":
                // The spawned stack may be taken in by a building on that cell, in which case it
                // is no longer spawned and the second message prints.
                Thing item = Make(a[1], I(2), Cell(3));
                Console.WriteLine(item.Spawned ? $"placed {item.LabelCap} at {item.Position}" : $"{item.LabelCap} was taken in by a building");
                break;
            case "remove":
                // Takes the first Building on the cell in list order; items and pawns there are
                // ignored.
                Building target = Cell(1).GetThingList(map).OfType<Building>().FirstOrDefault();
                if (target == null) { Console.WriteLine("no building there"); break; }
                // Asks the building whether the player may deconstruct it before destroying it, so
                // a refusal prints the reason and leaves it standing.
                AcceptanceReport r = target.DeconstructibleBy(Faction.OfPlayer);
                if (!r.Accepted) { Console.WriteLine("refused: " + r.Reason); break; }
                target.Destroy(DestroyMode.Deconstruct);
                Console.WriteLine($"removed {target.def.label}");
                break;
            case "tick":
                // Without a count this runs one tick. Hauling happens only on ticks divisible by
                // 60.
                for (int i = 0, n = a.Length > 1 ? I(1) : 1; i < n; i++) Tick();
                Console.WriteLine($"tick {Find.TickManager.TicksGame}, {map.temperature:0.0} C");
                break;
            case "select":
                // OrderBy is stable, so buildings come first and the cell list's order is kept
                // within each group.
                selected = Cell(1).GetThingList(map).OrderBy(t => t is Building ? 0 : 1).FirstOrDefault();
                if (selected == null) { Console.WriteLine("nothing there"); break; }
                Console.WriteLine(selected.LabelCap + "\n" + selected.GetInspectString());
                // Saved so that "gizmo n" presses the same gizmo that was printed as number n.
                gizmos = selected.GetGizmos().ToList();
                // A gizmo that is not a Command prints an empty label but still takes a number.
                for (int i = 0; i < gizmos.Count; i++) Console.WriteLine($"  gizmo {i}: {(gizmos[i] as Command)?.defaultLabel}");
                break;
            case "gizmo":
                // Rejects numbers outside the list from the last select. Before any select the
                // list is empty, so every number is rejected.
                if (I(1) < 0 || I(1) >= gizmos.Count) { Console.WriteLine($"no gizmo {a[1]}; 'select' lists them"); break; }
                ((Command_Action)gizmos[I(1)]).action();
                // Redraws only when a window is open, for example one the gizmo's action opened.
                if (Find.WindowStack.Windows.Count > 0) Draw();
                break;
            case "window": Draw(); break;
            case "click":
                string text = string.Join(" ", a.Skip(1));
                // A trailing "#n" picks the n-th match counting from 1, and the number is taken
                // after the last '#'. A text without '#' means the first match.
                int nth = text.Contains('#') ? int.Parse(text.Substring(text.LastIndexOf('#') + 1)) : 1;
                if (text.Contains('#')) text = text.Substring(0, text.LastIndexOf('#')).Trim();
                // Exact matches come first, then texts that contain the typed text, and null texts
                // count as empty. With "Steel" and "Steel x10" drawn, "click Steel#2" picks "Steel
                // x10".
                var matches = UIRecord.Drawn.Where(d => d.Text == text).Concat(UIRecord.Drawn.Where(d => d.Text != text && (d.Text ?? "").Contains(text))).ToList();
                // Skip with a count of zero or less skips nothing, so "#0" acts like "#1".
                DrawnItem hit = matches.Skip(nth - 1).FirstOrDefault();
                if (hit == null) { Console.WriteLine("nothing drawn with that text"); break; }
                // The click lands at the centre of the item's rect as it was recorded in the last
                // drawn frame.
                UIRecord.ClickAt(hit.Rect.center);
                // A silent frame lets the window handle the click. The printed redraw then shows
                // the state after the click, if a window is still open.
                Draw(false);
                if (Find.WindowStack.Windows.Count > 0) Draw();
                break;
            // The first silent frame hands the typed text to the search field, and the second
            // frame prints the result.
            case "type": UIRecord.PendingTyped = string.Join(" ", a.Skip(1)); Draw(false); Draw(); break;
            // Last() throws when no window is open; that is printed as an error.
            case "close": Find.WindowStack.Windows.Last().Close(); Console.WriteLine("closed"); break;
            case "networks":
                foreach (var net in StorageNetwork.StorageNetworkManager.For(map).Networks) Console.WriteLine(net.DescribeShort());
                break;
            case "overlay":
                Find.DesignatorManager.SelectedDesignator = new Designator_Build(DefDatabase<ThingDef>.GetNamed(a[1]));
                // The overlay section spans the whole 30 by 30 map, so every cable on it is
                // included.
                var layer = new StorageNetwork.SectionLayer_StorageNetworkOverlay(new Section { map = map, CellRect = new CellRect(0, 0, 30, 30) });
                layer.Regenerate();
                layer.DrawLayer();
                Console.WriteLine($"overlay: {layer.Planes.Count} cable planes, drawn={layer.Drawn}; cable atlas {StorageNetwork.StorageNetworkGraphics.CableOverlay.path}");
                break;
            case "power":
                ((ThingWithComps)Cell(1).GetThingList(map).OfType<Building>().First()).GetComp<CompPowerTrader>().PowerOn = a[3] == "on";
                Console.WriteLine("power " + a[3]);
                break;
            case "temp": map.temperature = float.Parse(a[1]); Console.WriteLine($"temperature {map.temperature} C"); break;
            case "rot":
                // A thing that holds others, such as a server, is replaced by the things it holds,
                // so the holder's own rot is never printed.
                foreach (Thing t in Cell(1).GetThingList(map).SelectMany(t => t is IThingHolder h ? h.GetDirectlyHeldThings().ToList() : new List<Thing> { t }))
                    if ((t as ThingWithComps)?.GetComp<CompRottable>() is CompRottable rot) Console.WriteLine($"{t.LabelCap}: rot {rot.RotProgress}");
                break;
            // The husky searches only when the second argument equals its name; any other second
            // argument keeps Alice as the seeker.
            case "find": Find_(a[1], a.Length > 2 && a[2] == dog.Name ? dog : colonist); break;
            // Enum.Parse is case-sensitive, so the care name must match exactly, for example
            // "NormalOrWorse".
            case "surgery": Surgery((MedicalCareCategory)Enum.Parse(typeof(MedicalCareCategory), a[1])); break;
            case "allow":
                StorageSettings settings = (selected as IStoreSettingsParent)?.GetStoreSettings();
                // Requires both storage settings and an ITab_Storage on the def, as the game needs
                // the tab to show the filter at all.
                if (settings == null || selected.def.inspectorTabs?.Contains(typeof(ITab_Storage)) != true) { Console.WriteLine("the selection has no storage tab"); break; }
                bool allow = a[2] == "on";
                // The name is tried as a category first, so a name that is both a category and a
                // ThingDef always sets the category.
                if (DefDatabase<ThingCategoryDef>.GetNamedSilentFail(a[1]) is ThingCategoryDef cat) settings.filter.SetAllow(cat, allow);
                else settings.filter.SetAllow(DefDatabase<ThingDef>.GetNamed(a[1]), allow);
                Console.WriteLine($"{selected.LabelCap} {(allow ? "allows" : "disallows")} {a[1]}");
                break;
            case "counts": Counts(DefDatabase<ThingDef>.GetNamed(a[1])); break;
            case "frame":
                // The frame def is made here on the spot, named "Frame_" plus the building's
                // defName, and not looked up in the database.
                var frame = (Frame)ThingMaker.MakeThing(new ThingDef { defName = "Frame_" + a[1], thingClass = typeof(Frame), category = ThingCategory.Building });
                frame.entityToBuild = DefDatabase<ThingDef>.GetNamed(a[1]);
                frame.SetFaction(Faction.OfPlayer);
                GenSpawn.Spawn(frame, Cell(2), map);
                // The work giver returns null when it finds no materials to bring, and the frame
                // then stays on the map without a job.
                Job job = new WorkGiver_ConstructDeliverResourcesToFrames().JobOnThing(colonist, frame);
                if (job == null) { Console.WriteLine("no materials to deliver"); break; }
                StartJob(job);
                break;
            case "trade": Trade(); break;
            case "save": Save(); break;
            case "load": Load(); break;
            case "god": DebugSettings.godMode = !DebugSettings.godMode; Console.WriteLine("god mode " + DebugSettings.godMode); break;
            default: Console.WriteLine("unknown command; type 'help'"); break;
        }
    }

    /// <summary>A map with the mod's map components, as the game adds every MapComponent class to a new map.</summary>
    static Map NewMap()
    {
        var m = new Map(30, 30);
        // Each non-abstract MapComponent class of the mod's assembly is built through its
        // constructor that takes the Map, before anything is spawned on it.
        foreach (Type t in ModTypes(typeof(MapComponent))) m.components.Add((MapComponent)Activator.CreateInstance(t, m));
        return m;
    }

    static void UseMap(Map m)
    {
        // The game is left with exactly one map, so the old map's things no longer take part in
        // game-wide searches.
        Current.Game.Maps.Clear();
        Current.Game.Maps.Add(m);
        // Both the game's current map and the static field change together, so Find lookups and
        // this host's commands agree.
        Current.Game.CurrentMap = map = m;
    }

    /// <summary>Alice, whose drug policy allows beer for joy.</summary>
    static void SetUpColonist()
    {
        colonist.Name = "Alice";
        // New settings replace whatever the pawn had, so the medical care from "surgery" goes back
        // to its default here.
        colonist.playerSettings = new Pawn_PlayerSettings();
        colonist.drugs = new Pawn_DrugPolicyTracker { CurrentPolicy = new DrugPolicy() };
        // The policy has a single entry, beer allowed for joy, which the "drug" and "joy" searches
        // rely on.
        colonist.drugs.CurrentPolicy.entries.Add(new DrugPolicyEntry { drug = DefDatabase<ThingDef>.GetNamed("Beer"), allowedForJoy = true });
    }

    /// <summary>Reads an object's saved values back, in the game's two load passes.</summary>
    static void ReadBack(IExposable x, Dictionary<string, object> saved)
    {
        // Each ExposeData reads from this dictionary while it is current.
        SaveStore.Current = saved;
        // The first pass reads the stored values.
        Scribe.mode = LoadSaveMode.LoadingVars;
        x.ExposeData();
        // The second pass runs after the values are in place. Load makes every thing before any
        // ReadBack, so this pass can find the other loaded things by id.
        Scribe.mode = LoadSaveMode.PostLoadInit;
        x.ExposeData();
        // Resetting the mode keeps later ExposeData calls outside a save or load from acting on
        // stale data.
        Scribe.mode = LoadSaveMode.Inactive;
    }

    static Thing Make(string defName, int count, IntVec3 cell)
    {
        Thing t = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
        // The count is set before spawning, so a building that takes in the item sees the full
        // stack.
        t.stackCount = count;
        // Only non-items get the player's faction, so loose items stay ownerless, as dropped items
        // are.
        if (t.def.category != ThingCategory.Item) t.SetFaction(Faction.OfPlayer);
        // Returns what GenSpawn.Spawn returns for the made thing, which callers treat as the
        // placed thing.
        return GenSpawn.Spawn(t, cell, map);
    }

    /// <summary>
    /// Searches only the assembly that holds StorageNetworkMod and skips abstract classes. It is
    /// used to build every game and map component of the mod.
    /// </summary>
    static IEnumerable<Type> ModTypes(Type baseType) => typeof(StorageNetwork.StorageNetworkMod).Assembly.GetTypes().Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract);

    static void Tick()
    {
        // The counter is raised first, so the first tick after a start is tick 1.
        int now = ++Find.TickManager.TicksGame;
        Time.Advance(1f / 60f);
        // ToList takes a snapshot, so things that spawn or despawn during a tick do not break the
        // loop. Things despawned earlier in the same pass are skipped.
        foreach (Thing t in map.listerThings.AllThings.ToList())
        {
            if (!t.Spawned) continue;
            t.Tick();
            // Each thing rare-ticks once every 250 ticks, offset by its ID. A thing with ID 503
            // has 503 % 250 = 3, so it rare-ticks at ticks 3, 253, 503 and so on.
            if (now % 250 == t.thingIDNumber % 250) t.TickRare();
        }
        // Map components tick after all things, and item availability after them, so both see this
        // tick's changes.
        foreach (MapComponent c in map.components) c.MapComponentTick();
        map.itemAvailability.Tick();
        // Hauls on ticks 60, 120, 180 and so on, at most one item each time.
        if (now % 60 == 0) Haul();
    }

    /// <summary>The colonist carries the first loose item to the best storage the game finds for it.</summary>
    static void Haul()
    {
        // Only item-category things are hauled, and the snapshot lets the loop despawn them
        // safely.
        foreach (Thing t in map.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item).ToList())
        {
            // An item on a cell with any Building_Storage counts as stored and is left where it
            // is.
            if (t.Position.GetThingList(map).Any(x => x is Building_Storage)) continue;
            // Passing Unstored as the current priority accepts any storage better than none. The
            // game returns both the cell and the destination object.
            if (!StoreUtility.TryFindBestBetterStorageFor(t, colonist, map, StoragePriority.Unstored, Faction.OfPlayer, out IntVec3 cell, out IHaulDestination dest)) continue;
            // The colonist has the HaulToCell job while the item is placed, and it ends after the
            // message is printed.
            colonist.jobs.StartJob(JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("HaulToCell"), t, cell));
            // The item is lifted and the colonist moved straight to the cell, with no walking.
            t.DeSpawn();
            colonist.Position = cell;
            // The label is taken now, while the stack still has its own count, because placing may
            // merge it into another stack.
            string label = t.LabelCap;
            // Direct placement is tried first. If that fails, the item is placed near the cell,
            // and that second result is not checked.
            if (!GenPlace.TryPlaceThing(t, cell, map, ThingPlaceMode.Direct)) GenPlace.TryPlaceThing(t, cell, map, ThingPlaceMode.Near);
            Console.WriteLine($"{colonist.LabelShort} hauls {label} to {((Thing)dest).def.label} at {cell}; it ends " +
                (t.Spawned ? $"on the ground at {t.Position}" : t.ParentHolder is Thing holder ? $"in the {holder.def.label} at {holder.Position}" : "merged into a stored stack"));
            colonist.jobs.EndCurrentJob(JobCondition.Succeeded);
            // Returns after the first item hauled, so one call moves at most one stack.
            return;
        }
    }

    static void Draw(bool print = true)
    {
        // Prints a notice and draws nothing when no window is open.
        if (Find.WindowStack.Windows.Count == 0) { Console.WriteLine("no window open"); return; }
        // Only the top window is drawn.
        Window w = Find.WindowStack.Windows.Last();
        // Starts a new record of drawn items, which "click" later searches.
        UIRecord.BeginFrame();
        // The contents rect is 36 units smaller than the window's initial size in each direction.
        // An 800 by 600 window draws into 764 by 564.
        w.DoWindowContents(new Rect(0f, 0f, w.InitialSize.x - 36f, w.InitialSize.y - 36f));
        // With print false this frame only handles a pending click or typed text.
        if (!print) return;
        // When drawing closed the window or put another on top, it draws again, so the printout
        // shows the window now on top. This stops once the top window stays the same or none is
        // left.
        if (!w.IsOpen || Find.WindowStack.Windows.Last() != w) { Draw(); return; }
        Console.WriteLine($"[{w.GetType().Name}]");
        // Items with no text are recorded for clicks but not printed.
        foreach (DrawnItem d in UIRecord.Drawn.Where(d => !string.IsNullOrEmpty(d.Text))) Console.WriteLine($"  {d.Kind}: {d.Text}");
        foreach (string m in UIRecord.Messages) Console.WriteLine("message: " + m);
        // Messages are printed once and then cleared, so the next draw shows only new ones.
        UIRecord.Messages.Clear();
    }

    static void StartJob(Job job, Pawn pawn = null, TargetIndex item = TargetIndex.A)
    {
        // With no pawn given, the job goes to Alice.
        pawn = pawn ?? colonist;
        pawn.jobs.StartJob(job);
        // The item slot differs by job: tending keeps the patient in A and the medicine in B.
        Thing t = job.GetTarget(item).Thing;
        Console.WriteLine($"{pawn.LabelShort} starts {job.def.defName} on {t?.LabelCap} " + (t != null && t.Spawned ? $"lying at {t.Position}" : "(not on the map)")
            + (job.count > 0 ? $", count {job.count}" : ""));
    }

    /// <summary>The pawn's search, then the job its job giver makes on the result, with the count that giver sets.</summary>
    static void Find_(string what, Pawn seeker)
    {
        Thing found;
        // By default the result is eaten one at a time. Drug, joy and dye keep this default.
        Func<Thing, Job> makeJob = f => Counted(JobMaker.MakeJob(JobDefOf.Ingest, f), 1);
        switch (what)
        {
            case "food":
                // When the food search fails, found is set to null, so a value left in the out
                // parameter is not used.
                if (!FoodUtility.TryFindBestFoodSourceFor(seeker, seeker, false, out found, out _)) found = null;
                // The count is how many of the found item the seeker eats, worked out from that
                // item's nutrition for this eater.
                makeJob = f => Counted(JobMaker.MakeJob(JobDefOf.Ingest, f), FoodUtility.WillIngestStackCountOf(seeker, f.def, FoodUtility.NutritionForEater(seeker, f)));
                break;
            case "medicine":
                // Injuries are set first so the search has something to tend. They stay set on the
                // pawn after the command.
                seeker.injuries = 2;
                found = HealthAIUtility.FindBestMedicine(seeker, seeker);
                // The seeker tends themself, in slot A, with the found medicine in slot B, and the
                // count is the medicine needed to fully heal them.
                makeJob = f => Counted(JobMaker.MakeJob(JobDefOf.TendPatient, seeker, f), Medicine.GetMedicineCountToFullyHeal(seeker));
                break;
            case "drug":
                found = new JoyGiver_TakeDrug().BestIngestItem(seeker, null);
                break;
            case "joy":
                var set = new List<Thing>();
                // A joy giver whose def lists only beer fills the search set. The first thing in
                // the set is taken.
                new JoyGiver { def = new JoyGiverDef { thingDefs = { DefDatabase<ThingDef>.GetNamed("Beer") } } }.GetSearchSet(seeker, set);
                found = set.FirstOrDefault();
                break;
            case "dye":
                found = PaintUtility.FindNearbyDyes(seeker, false).FirstOrDefault();
                break;
            default:
                // Any other word is a def name. It finds the nearest reachable thing of that def,
                // and an unknown name makes GetNamed throw.
                found = GenClosest.ClosestThingReachable(seeker.Position, map, ThingRequest.ForDef(DefDatabase<ThingDef>.GetNamed(what)),
                    PathEndMode.ClosestTouch, TraverseParms.For(seeker));
                // Any def found this way is hauled whole to the seeker's current cell.
                makeJob = f => Counted(JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("HaulToCell"), f, seeker.Position), f.stackCount);
                break;
        }
        if (found == null) { Console.WriteLine("found nothing"); return; }
        Job job = makeJob(found);
        // A thing inside a building prints its holder instead of a position.
        Console.WriteLine($"found {found.LabelCap} " + (found.Spawned ? $"at {found.Position}" : "held in " + found.ParentHolder));
        // For a tend job the medicine is in slot B, which StartJob prints as the item.
        StartJob(job, seeker, job.def == JobDefOf.TendPatient ? TargetIndex.B : TargetIndex.A);
    }

    static Job Counted(Job job, int count)
    {
        // Changes the job in place and returns it, so it can sit inside a MakeJob call.
        job.count = count;
        return job;
    }

    /// <summary>The doctor's ingredient choice for a medical bill on Alice, over the medicine on the map and in the network.</summary>
    static void Surgery(MedicalCareCategory care)
    {
        // Sets the care level the doctor's ingredient choice checks. It stays on Alice until
        // SetUpColonist runs again.
        colonist.playerSettings.medCare = care;
        var recipe = new RecipeDef { defName = "SurgeryOnAlice" };
        var ing = new IngredientCount { count = 1 };
        // One ingredient of count 1 that any thing in the Medicine category fills.
        ing.filter.SetAllow(DefDatabase<ThingCategoryDef>.GetNamed("Medicine"), true);
        recipe.ingredients.Add(ing);
        // The bill stack's giver is Alice, so the search treats her as the patient.
        var bill = new Bill_Medical { recipe = recipe, billStack = new BillStack { billGiver = colonist } };
        // Things on the map come first, then the contents of each storage server. Only medicine
        // stays in the list, and this order is the order printed.
        var candidates = map.listerThings.AllThings.Concat(map.listerThings.AllThings.OfType<StorageNetwork.Building_StorageServer>().SelectMany(s => s.InnerContainer))
            .Where(t => t.def.IsMedicine).ToList();
        var chosen = new List<ThingCount>();
        // Calls the game's private static ingredient search by name. If its name or parameters
        // differ, GetMethod returns null or Invoke throws, and the failure prints as an error.
        bool ok = (bool)typeof(WorkGiver_DoBill).GetMethod("TryFindBestBillIngredientsInSet", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .Invoke(null, new object[] { candidates, bill, chosen, colonist.Position, false, new List<IngredientCount>() });
        Console.WriteLine($"care {care}; candidates in order: " + string.Join(", ", candidates.Select(t => $"{t.LabelCap} ({(t.Spawned ? "ground" : "network")})")));
        Console.WriteLine(ok ? "chosen: " + string.Join(", ", chosen.Select(c => $"{c.Count} of {c.Thing.LabelCap}")) : "no medicine allowed");
    }

    static void Counts(ThingDef def)
    {
        // Recounts before reading, so items added since the last count are included.
        map.resourceCounter.UpdateResourceCounts();
        Console.WriteLine($"resource counter: {def.label} {map.resourceCounter.GetCount(def)}");
        // Asks whether 50 of the def can be had anywhere on the map for Alice.
        Console.WriteLine($"available anywhere (50): {map.itemAvailability.ThingsAvailableAnywhere(def, 50, colonist)}");
        // The first storage server holding any of the def. The bill counter line is skipped when
        // no server has it.
        var server = map.listerThings.AllThings.OfType<StorageNetwork.Building_StorageServer>().FirstOrDefault(s => s.GetTotalByDef(def) > 0);
        if (server != null)
            Console.WriteLine($"bill counter in {server.def.label}: {new RecipeWorkerCounter().CountValidThings(server.InnerContainer, new Bill_Production(), def)}");
        var recipe = new RecipeDef { defName = "Make_" + def.defName };
        // A recipe that needs 10 of the def, used to see which ingredients the game reports as
        // missing.
        var ing = new IngredientCount { count = 10 };
        ing.filter.SetAllow(def, true);
        recipe.ingredients.Add(ing);
        Console.WriteLine("recipe missing ingredients: " + string.Join(", ", recipe.PotentiallyMissingIngredients(colonist, map).Select(d => d.label)));
        var designator = new Designator_Build(DefDatabase<ThingDef>.GetNamed("SN_Cable"));
        // Processing the designator's input with no event fills its list of stuff options, which
        // is printed next.
        designator.ProcessInput(null);
        Console.WriteLine("build menu stuff: " + string.Join(", ", designator.stuffOptions.Select(d => d.label)));
    }

    static void Trade()
    {
        // A temporary trader pawn is made and spawned at (1, 0, 1), then destroyed at the end of
        // the method.
        var trader = (Pawn)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Human"));
        trader.Name = "Trader";
        GenSpawn.Spawn(trader, new IntVec3(1, 0, 1), map);
        Console.WriteLine("trader buys: " + string.Join(", ", trader.trader.ColonyThingsWillingToBuy(colonist).Select(t => t.LabelCap)));
        Console.WriteLine("orbital trade: " + string.Join(", ", TradeUtility.AllLaunchableThingsForTrade(map).Select(t => t.LabelCap)));
        foreach (Thing t in map.listerThings.AllThings.OfType<StorageNetwork.Building_StorageServer>().SelectMany(s => s.InnerContainer))
            Console.WriteLine($"  {t.LabelCap} sellable: {TradeDeal.InSellablePosition(t, out string reason)} {reason}");
        Console.WriteLine("caravan items: " + string.Join(", ", CaravanFormingUtility.AllReachableColonyItems(map).Select(t => t.LabelCap)));
        trader.Destroy();
    }

    /// <summary>Saves the map's things and the game's components as they are now.</summary>
    static void Save()
    {
        savedThings.Clear();
        // Both stores are emptied first, so a save never mixes with an earlier one.
        savedComponents.Clear();
        // Every ExposeData until the reset writes values instead of reading them.
        Scribe.mode = LoadSaveMode.Saving;
        map.ExposeData();
        foreach (Thing t in map.listerThings.AllThings)
        {
            // Each thing gets a fresh dictionary, added to the list and made current at once, so
            // its ExposeData writes into its own entry.
            savedThings.Add(SaveStore.Current = new Dictionary<string, object>());
            t.ExposeData();
        }
        foreach (GameComponent c in Current.Game.components)
        {
            // One dictionary per component type, which Load later looks up by type.
            SaveStore.Current = savedComponents[c.GetType()] = new Dictionary<string, object>();
            c.ExposeData();
        }
        Scribe.mode = LoadSaveMode.Inactive;
        // The count is things plus components.
        Console.WriteLine($"saved {savedThings.Count + savedComponents.Count} objects");
    }

    /// <summary>Rebuilds the map from the save alone: new things of the saved defs, their data read back, then spawned.</summary>
    static void Load()
    {
        // Only saved things are checked, so a load right after a restart reports nothing saved.
        if (savedThings.Count == 0) { Console.WriteLine("nothing saved yet"); return; }
        // The new map has fresh mod components, and the old map stays current until UseMap at the
        // end.
        var newMap = NewMap();
        // Ids from an earlier load are dropped, so this load matches only the things made here.
        SaveStore.Loaded.Clear();
        // Each thing is made again from its saved def and stuff only, and is not spawned yet.
        var things = savedThings.Select(d => (saved: d, thing: ThingMaker.MakeThing((ThingDef)d["def"], (ThingDef)d["stuff"]))).ToList();
        // Every thing is registered under its saved id before any data is read, so reading one
        // thing can find any other.
        foreach (var (saved, thing) in things) SaveStore.Loaded[(int)saved["id"]] = thing;
        foreach (var (saved, thing) in things) ReadBack(thing, saved);
        foreach (var (_, t) in things)
        {
            // Things spawn only after all their data is read back, with the after-load flag set,
            // onto the map that is not yet current.
            t.SpawnSetup(newMap, true);
            // The rebuilt pawns are matched to the old ones by thingIDNumber, so the static fields
            // follow the loaded objects.
            if (t.thingIDNumber == colonist.thingIDNumber) colonist = (Pawn)t;
            if (t.thingIDNumber == dog.thingIDNumber) dog = (Pawn)t;
        }
        // Game components are read back after the things. A component type missing from the save
        // throws KeyNotFoundException.
        foreach (GameComponent c in Current.Game.components) ReadBack(c, savedComponents[c.GetType()]);
        UseMap(newMap);
        // Drug policy and player settings are set up again for the loaded colonist.
        SetUpColonist();
        Console.WriteLine($"loaded {things.Count} things");
    }

    static string FindModFolder()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
        return dir.FullName;
    }
}

// Plain stand-in for RimWorld's Verse namespace (the game is not on these machines): only the
// types and members that the mod and its host use, with the plainest behaviour that lets them run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();
        public static void Message(string text) { Lines.Add(text); Console.WriteLine(text); }
        public static void Warning(string text) { Lines.Add("WARNING: " + text); Console.WriteLine("WARNING: " + text); }
        public static void Error(string text) { Lines.Add("ERROR: " + text); Console.WriteLine("ERROR: " + text); }
    }

    public static class DebugSettings { public static bool godMode; }

    public enum DestroyMode { Vanish, WillReplace, KillFinalize, Deconstruct }
    public enum ThingCategory { None, Pawn, Item, Building, Plant }
    public enum LookMode { Undefined, Value, Deep, Reference, Def }
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum ThingPlaceMode { Direct, Near }
    public enum AltitudeLayer { Item = 6, Building = 8, MetaOverlays = 28 }
    public enum RegionType { Normal = 1, Portal = 4, Set_Passable = 5, Set_All = 7 }
    public enum GameFont { Tiny, Small, Medium }
    public enum LinkDrawerType { Basic }
    [Flags] public enum LinkFlags { None = 0, Custom1 = 1 << 20 }
    [Flags] public enum LinkDirections : byte { None = 0, Up = 1, Right = 2, Down = 4, Left = 8 }
    [Flags] public enum MeshParts { All = 7 }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static readonly IntVec3 Invalid = new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public int LengthHorizontalSquared => x * x + z * z;
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(IntVec3 a, IntVec3 b) => !(a == b);
        public bool Equals(IntVec3 o) => this == o;
        public override bool Equals(object o) => o is IntVec3 v && this == v;
        public override int GetHashCode() => x * 7919 + z * 31 + y;
        public override string ToString() => $"({x}, {y}, {z})";
        public Vector3 ToVector3ShiftedWithAltitude(AltitudeLayer alt) => new Vector3(x + 0.5f, (float)alt, z + 0.5f);
    }

    public struct CellRect : IEnumerable<IntVec3>
    {
        public int minX, minZ, maxX, maxZ;
        public CellRect(int minX, int minZ, int width, int height) { this.minX = minX; this.minZ = minZ; maxX = minX + width - 1; maxZ = minZ + height - 1; }
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
        public IEnumerator<IntVec3> GetEnumerator()
        {
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    yield return new IntVec3(x, 0, z);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] CardinalDirections = { new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0) };
        public static CellRect OccupiedRect(this Thing t)
        {
            IntVec2 size = t.def.size;
            return new CellRect(t.Position.x - (size.x - 1) / 2, t.Position.z - (size.z - 1) / 2, size.x, size.z);
        }
    }

    public struct IntVec2 { public int x, z; public IntVec2(int x, int z) { this.x = x; this.z = z; } public static readonly IntVec2 One = new IntVec2(1, 1); }

    public static class GenRadial
    {
        /// <summary>
        /// Only offsets from -20 to 20 on each axis are built (41 × 41 = 1681 cells), so radial
        /// searches and NumCellsInRadius stop growing past that, unlike RimWorld's pattern, which
        /// reaches a larger radius.
        /// </summary>
        public static readonly IntVec3[] RadialPattern = Build();
        static IntVec3[] Build()
        {
            var cells = new List<IntVec3>();
            for (int x = -20; x <= 20; x++) for (int z = -20; z <= 20; z++) cells.Add(new IntVec3(x, 0, z));
            return cells.OrderBy(c => c.LengthHorizontalSquared).ToArray();
        }
        public static int NumCellsInRadius(float radius) => RadialPattern.Count(c => c.LengthHorizontalSquared <= radius * radius);
    }

    public static class GridsUtility
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        public static List<Thing> GetThingList(this IntVec3 c, Map map) => map.thingGrid.ThingsListAt(c);
        public static Building GetEdifice(this IntVec3 c, Map map) => c.GetThingList(map).OfType<Building>().FirstOrDefault(b => b.def.passability == Traversability.Impassable || b.def.building != null);
        /// <summary>
        /// Every in-bounds cell gives the map's one Region and the type is ignored, unlike
        /// RimWorld, which splits the map into many regions bounded by walls and doors; GetRoom
        /// below likewise gives one Room.
        /// </summary>
        public static Region GetRegion(this IntVec3 c, Map map, RegionType type = RegionType.Set_Passable) => c.InBounds(map) ? map.region : null;
        public static Room GetRoom(this IntVec3 c, Map map) => c.InBounds(map) ? map.room : null;
        public static bool Fogged(this IntVec3 c, Map map) => map != null && map.fogged.Contains(c);
    }

    public enum Traversability { Standable, PassThroughOnly, Impassable }

    public static class Gen
    {
        public static int HashCombine<T>(int seed, T obj) => unchecked(seed * 31 + (obj == null ? 0 : obj.GetHashCode()));
    }

    public static class GenText
    {
        public static string TrimEndNewlines(this string s) => s.TrimEnd('\r', '\n');
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);
    }

    public static class GenCollection
    {
        public static bool Any<T>(this HashSet<T> set) => set.Count > 0;
    }

    // ---------------------------------------------------------------- defs
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpper(label[0]) + label.Substring(1);
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        public static IEnumerable<T> AllDefs => defs;
        public static void Add(T def) { defs.RemoveAll(d => d.defName == def.defName); defs.Add(def); }
        public static T GetNamedSilentFail(string name) => defs.FirstOrDefault(d => d.defName == name);
        public static T GetNamed(string name, bool errorOnFail = true)
        {
            var d = GetNamedSilentFail(name);
            if (d == null && errorOnFail) Log.Error($"Failed to find {typeof(T).Name} named {name}");
            return d;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    public static class DefOfHelper
    {
        /// <summary>
        /// Does nothing here, unlike RimWorld, which warns when a DefOf class is used before its
        /// fields are bound.
        /// </summary>
        public static void EnsureInitializedInCtor(Type defOf) { }
    }

    public class GraphicData
    {
        public string texPath;
        public Type graphicClass;
        public LinkFlags linkFlags;
        public Vector2 drawSize = Vector2.one;
    }

    public class BuildingProperties
    {
        public StorageSettings fixedStorageSettings;
        public StorageSettings defaultStorageSettings;
    }

    public class CompProperties
    {
        public Type compClass = typeof(ThingComp);
        public float basePowerConsumption;
        public float heatPerSecond;
    }

    public class IngestibleProperties
    {
        public FoodPreferability preferability;
        public DrugCategory drugCategory;
        public float nutrition;
    }

    public class StatModifier { public StatDef stat; public float value; }

    public class ThingDef : BuildableDef
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public int stackLimit = 1;
        public IntVec2 size = IntVec2.One;
        public GraphicData graphicData;
        public BuildingProperties building;
        public IngestibleProperties ingestible;
        public RaceProperties race;
        public List<Type> inspectorTabs;
        public List<CompProperties> comps = new List<CompProperties>();
        public List<StatModifier> statBases = new List<StatModifier>();
        public List<ThingCategoryDef> thingCategories;
        public List<string> stuffCategories;
        public StuffProperties stuffProps;
        public Traversability passability;
        public bool useHitPoints = true;
        public bool isMedicine;
        public bool countAsResource;
        public bool alwaysHaulable;
        public bool canLoadIntoCaravan = true;
        public bool minifiable;
        public object plant;
        public bool IsMedicine => isMedicine;
        public bool MadeFromStuff => stuffCategories != null && stuffCategories.Count > 0;
        public bool CountAsResource => countAsResource;
        public bool IsNutritionGivingIngestible => ingestible != null && ingestible.nutrition > 0f;
        /// <summary>
        /// Always false in this stub, unlike RimWorld, where a def with apparel properties is
        /// apparel.
        /// </summary>
        public bool IsApparel => false;
        public bool Minifiable => minifiable;
        public bool EverHaulable => alwaysHaulable || category == ThingCategory.Item;
        public float GetStatValueAbstract(StatDef stat) => StatExtension.BaseValue(this, stat);
    }

    public class ThingCategoryDef : Def
    {
        public ThingCategoryDef parent;
        public List<ThingCategoryDef> childCategories = new List<ThingCategoryDef>();
        public List<ThingDef> childThingDefs = new List<ThingDef>();
        public IEnumerable<ThingDef> DescendantThingDefs => childThingDefs.Concat(childCategories.SelectMany(c => c.DescendantThingDefs));
    }

    public class SoundDef : Def { }


    // ---------------------------------------------------------------- translation
    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        /// <summary>
        /// Returns the text as it is, unlike RimWorld, which resolves tags such as colour markup in
        /// it.
        /// </summary>
        public string Resolve() => text;
        public string RawText => text;
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text;
    }

    public struct NamedArgument
    {
        public object arg;
        public NamedArgument(object arg) { this.arg = arg; }
        public static implicit operator NamedArgument(int v) => new NamedArgument(v);
        public static implicit operator NamedArgument(float v) => new NamedArgument(v);
        public static implicit operator NamedArgument(string v) => new NamedArgument(v);
        public static implicit operator NamedArgument(TaggedString v) => new NamedArgument(v.RawText);
        public override string ToString() => arg?.ToString() ?? "";
    }

    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();
    }

    public static class TranslatorFormattedStringExtensions
    {
        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            if (!LanguageDatabase.Keyed.TryGetValue(key, out var text))
            {
                Log.Warning("Missing translation key: " + key);
                text = key;
            }
            // Arguments fill numbered placeholders through string.Format, so a key text with named
            // placeholders, which RimWorld fills by argument name, throws FormatException here.
            return new TaggedString(string.Format(text, args.Select(a => (object)a.ToString()).ToArray()));
        }
    }

    // ---------------------------------------------------------------- content
    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath, bool reportFailure = true)
        {
            // Only a .png file under one of the root folders counts, and a found one gives an
            // empty 1×1 texture named by the path, unlike RimWorld, which loads the image itself.
            if (ContentFinderRoots.Folders.Any(root => System.IO.File.Exists(System.IO.Path.Combine(root, itemPath + ".png"))))
                return new Texture2D(1, 1) { name = itemPath } as T;
            if (reportFailure) Log.Error("Could not load texture " + itemPath);
            return null;
        }
    }

    public static class ShaderDatabase { public static readonly Shader MetaOverlay = new Shader(); }

    public class Graphic
    {
        public string path;
        public Color color;
        public Material MatSingle;
        public Graphic_Linked WrapLinked(LinkDrawerType type) => new Graphic_Linked(this);
    }
    public class Graphic_Single : Graphic { }
    public class Graphic_Linked : Graphic
    {
        public Graphic SubGraphic;
        public Graphic_Linked(Graphic sub) { SubGraphic = sub; path = sub.path; MatSingle = sub.MatSingle; }
    }

    public static class GraphicDatabase
    {
        public static T Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic, new()
        {
            ContentFinder<Texture2D>.Get(path);
            // A new Graphic is made on each call, unlike RimWorld, which hands back the cached
            // graphic for the same path, shader, size and colour.
            return new T { path = path, color = color, MatSingle = new Material(shader) };
        }
    }

    public static class MaterialAtlasPool
    {
        /// <summary>
        /// Returns the atlas material itself whatever the directions, unlike RimWorld, which gives
        /// the sub-material for that link pattern.
        /// </summary>
        public static Material SubMaterialFromAtlas(Material mat, LinkDirections dirs) => mat;
    }

    public static class Printer_Plane
    {
        /// <summary>
        /// Records only the centre; size and material are ignored, unlike RimWorld, which adds a
        /// quad to the layer's mesh.
        /// </summary>
        public static void PrintPlane(SectionLayer layer, Vector3 center, Vector2 size, Material mat) => layer.Planes.Add(center);
    }

    public class Section
    {
        public Map map;
        public CellRect CellRect;
    }

    public abstract class SectionLayer
    {
        protected Section section;
        protected ulong relevantChangeTypes;
        public readonly List<Vector3> Planes = new List<Vector3>();
        public bool Drawn;
        protected SectionLayer(Section section) { this.section = section; }
        protected Map Map => section.map;
        public virtual void DrawLayer() { Drawn = true; }
        public abstract void Regenerate();
        protected void ClearSubMeshes(MeshParts parts) => Planes.Clear();
        protected void FinalizeMesh(MeshParts parts) { }
    }

    // ---------------------------------------------------------------- saving
    public interface IExposable { void ExposeData(); }

    public static class Scribe { public static LoadSaveMode mode; }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            // Saving stores the value even when it equals defaultValue, unlike RimWorld, which
            // writes nothing then unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving) SaveStore.Current[label] = value;
            else if (Scribe.mode == LoadSaveMode.LoadingVars) value = SaveStore.Current.TryGetValue(label, out var v) ? (T)v : defaultValue;
        }
    }

    public static class Scribe_Deep
    {
        /// <summary>Saving keeps a copy of the object as it is now; loading makes another copy for the new owner.</summary>
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving) { SaveStore.Current[label] = target == null ? null : Copy(target, new object[0]); return; }
            if (Scribe.mode != LoadSaveMode.LoadingVars) return;
            if (!SaveStore.Current.TryGetValue(label, out var saved) || saved == null) { target = default; return; }
            target = (T)Copy(saved, ctorArgs);
        }

        /// <summary>
        /// The copy is built by constructor alone and then filled only for a ThingOwner (with a
        /// SaveStore.Copy of each thing) or StorageSettings; ExposeData is never called, unlike
        /// RimWorld, where Scribe_Deep saves and loads the object's own exposed fields.
        /// </summary>
        private static object Copy(object from, object[] ctorArgs)
        {
            var copy = Activator.CreateInstance(from.GetType(), ctorArgs);
            if (copy is ThingOwner owner) foreach (var t in ((ThingOwner)from).ToList()) owner.TryAdd(SaveStore.Copy(t), false);
            else if (copy is StorageSettings settings) settings.CopyFrom((StorageSettings)from);
            return copy;
        }
    }

    /// <summary>A reference is saved as the thing's ID and loaded as the loaded thing of that ID.</summary>
    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : Thing
        {
            // The reference is resolved at LoadingVars from SaveStore.Loaded, so the target must
            // be loaded first, unlike RimWorld, which resolves references in the
            // ResolvingCrossRefs pass.
            if (Scribe.mode == LoadSaveMode.Saving) SaveStore.Current[label] = refee?.thingIDNumber;
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                refee = SaveStore.Current.TryGetValue(label, out var id) && id != null && SaveStore.Loaded.TryGetValue((int)id, out var t) ? (T)t : null;
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref HashSet<T> valueHashSet, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving) SaveStore.Current[label] = valueHashSet == null ? null : new HashSet<T>(valueHashSet);
            else if (Scribe.mode == LoadSaveMode.LoadingVars) valueHashSet = SaveStore.Current.TryGetValue(label, out var v) && v != null ? new HashSet<T>((HashSet<T>)v) : null;
        }
    }

    /// <summary>The stand-in's save file: one dictionary of values per exposed object.</summary>
    public static class SaveStore
    {
        public static Dictionary<string, object> Current = new Dictionary<string, object>();
        /// <summary>While loading: the loaded things by the ID they were saved under.</summary>
        public static readonly Dictionary<int, Thing> Loaded = new Dictionary<int, Thing>();

        /// <summary>A new thing of the same def, stuff, stack count and hit points.</summary>
        public static Thing Copy(Thing t)
        {
            Thing copy = ThingMaker.MakeThing(t.def, t.Stuff);
            copy.stackCount = t.stackCount;
            copy.HitPoints = t.HitPoints;
            return copy;
        }
    }

    // ---------------------------------------------------------------- game
    public static class Current
    {
        public static Game Game;
    }

    public class Game
    {
        public readonly List<GameComponent> components = new List<GameComponent>();
        public readonly List<Map> Maps = new List<Map>();
        public Map CurrentMap;
        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void ExposeData() { }
        public virtual void GameComponentTick() { }
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        protected MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class TickManager
    {
        public int TicksGame;
    }

    public static class Find
    {
        public static TickManager TickManager = new TickManager();
        public static WindowStack WindowStack = new WindowStack();
        public static DesignatorManager DesignatorManager = new DesignatorManager();
        public static Map CurrentMap => Current.Game?.CurrentMap;
    }

    public class DesignatorManager { public Designator SelectedDesignator; }

    public class Designator
    {
        public virtual void ProcessInput(Event ev) { }
    }

    public class Region
    {
        public Map Map;
        public bool IsDoorway;
        /// <summary>
        /// Always true, whatever the parms, unlike RimWorld, which refuses regions the pawn may not
        /// pass, such as a door it cannot open.
        /// </summary>
        public bool Allows(TraverseParms tp, bool isDestination) => true;
    }

    public class Room { }

    // ---------------------------------------------------------------- map
    public class ThingGrid
    {
        private readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();
        private static readonly List<Thing> empty = new List<Thing>();
        public List<Thing> ThingsListAt(IntVec3 c) => cells.TryGetValue(c, out var l) ? l : empty;
        public List<Thing> ThingsListAtFast(IntVec3 c) => ThingsListAt(c);
        public void Register(Thing t)
        {
            foreach (var c in t.OccupiedRect())
            {
                if (!cells.TryGetValue(c, out var l)) cells[c] = l = new List<Thing>();
                l.Add(t);
            }
        }
        public void Deregister(Thing t)
        {
            foreach (var c in t.OccupiedRect())
                if (cells.TryGetValue(c, out var l)) l.Remove(t);
        }
    }

    public class ListerThings
    {
        public readonly List<Thing> AllThings = new List<Thing>();
        public List<Thing> ThingsOfDef(ThingDef def) => AllThings.Where(t => t.def == def).ToList();
    }

    public class LinkGrid
    {
        private readonly Map map;
        public LinkGrid(Map map) { this.map = map; }
        /// <summary>
        /// Empty in this stub; LinkFlagsAt reads the things on the cell each time instead of a
        /// stored grid, which RimWorld updates here.
        /// </summary>
        public void Notify_LinkerCreatedOrDestroyed(Thing linker) { }
        public LinkFlags LinkFlagsAt(IntVec3 c)
        {
            LinkFlags f = LinkFlags.None;
            foreach (var t in map.thingGrid.ThingsListAt(c))
                if (t.def.graphicData != null) f |= t.def.graphicData.linkFlags;
            return f;
        }
    }

    public class MapDrawer
    {
        public readonly List<IntVec3> DirtyCells = new List<IntVec3>();
        /// <summary>
        /// Only records the cell; the flags and adjacent options are ignored and nothing is
        /// regenerated, unlike RimWorld, which marks the section's layers for rebuilding.
        /// </summary>
        public void MapMeshDirty(IntVec3 loc, ulong dirtyFlags, bool regenAdjacentCells = false, bool regenAdjacentSections = false) => DirtyCells.Add(loc);
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
        public List<Pawn> SpawnedPawnsInFaction(Faction f) => AllPawnsSpawned.Where(p => p.Faction == f).ToList();
    }

    public class ListerBuildings
    {
        private readonly Map map;
        public ListerBuildings(Map map) { this.map = map; }
        public IEnumerable<T> AllColonistBuildingsOfType<T>() => map.listerThings.AllThings.OfType<Building>().Where(b => b.Faction == Faction.OfPlayer).OfType<T>();
    }

    public class HaulDestinationManager
    {
        private readonly Map map;
        public HaulDestinationManager(Map map) { this.map = map; }
        public List<IHaulSource> AllHaulSourcesListForReading => map.listerThings.AllThings.OfType<IHaulSource>().ToList();
        public List<IHaulDestination> AllHaulDestinationsListForReading => map.listerThings.AllThings.OfType<IHaulDestination>().ToList();
    }

    public class Map : IExposable
    {
        public IntVec3 Size;
        public int uniqueID;
        public readonly List<MapComponent> components = new List<MapComponent>();
        public readonly ThingGrid thingGrid = new ThingGrid();
        public readonly ListerThings listerThings = new ListerThings();
        public readonly LinkGrid linkGrid;
        public readonly MapDrawer mapDrawer = new MapDrawer();
        public readonly MapPawns mapPawns;
        public readonly ListerBuildings listerBuildings;
        public readonly ListerHaulables listerHaulables;
        public readonly HaulDestinationManager haulDestinationManager;
        public readonly ReservationManager reservationManager;
        public readonly PhysicalInteractionReservationManager physicalInteractionReservationManager = new PhysicalInteractionReservationManager();
        public readonly Reachability reachability;
        public readonly PathFinder pathFinder;
        public readonly ResourceCounter resourceCounter;
        public readonly ItemAvailability itemAvailability;
        public readonly HashSet<IntVec3> fogged = new HashSet<IntVec3>();
        public float temperature = 21f;
        internal readonly Region region;
        internal readonly Room room = new Room();

        public Map(int sizeX, int sizeZ)
        {
            Size = new IntVec3(sizeX, 1, sizeZ);
            linkGrid = new LinkGrid(this);
            mapPawns = new MapPawns(this);
            listerBuildings = new ListerBuildings(this);
            listerHaulables = new ListerHaulables(this);
            haulDestinationManager = new HaulDestinationManager(this);
            reservationManager = new ReservationManager(this);
            reachability = new Reachability(this);
            pathFinder = new PathFinder(this);
            resourceCounter = new ResourceCounter(this);
            itemAvailability = new ItemAvailability(this);
            region = new Region { Map = this };
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExposeData()
        {
            foreach (var c in components) c.ExposeData();
        }
    }

    // ---------------------------------------------------------------- things
    public interface IThingHolder
    {
        IThingHolder ParentHolder { get; }
        ThingOwner GetDirectlyHeldThings();
        void GetChildHolders(List<IThingHolder> outChildren);
    }

    public static class ThingOwnerUtility
    {
        public static void AppendThingHoldersFromThings(List<IThingHolder> outThingsHolders, IList<Thing> container)
        {
            if (container == null) return;
            foreach (var t in container) if (t is IThingHolder h) outThingsHolders.Add(h);
        }
    }

    public class Thing : IExposable
    {
        public ThingDef def;
        public int thingIDNumber = nextID++;
        private static int nextID = 1;
        public int stackCount = 1;
        public int HitPoints = 100;
        public ThingDef stuffInt;
        public IThingHolder holdingOwner;
        private IntVec3 positionInt = IntVec3.Invalid;
        private Map mapInt;
        private Faction factionInt;
        private bool destroyed;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public ThingDef Stuff => stuffInt;
        public Faction Faction => factionInt;
        public void SetFaction(Faction f) => factionInt = f;
        public IThingHolder ParentHolder => holdingOwner;
        public Map MapHeld => Spawned ? Map : (ParentHolder as Thing)?.MapHeld;
        public IntVec3 PositionHeld => Spawned ? Position : (ParentHolder as Thing)?.PositionHeld ?? IntVec3.Invalid;
        public bool SpawnedOrAnyParentSpawned => MapHeld != null;
        public Thing SpawnedParentOrMe => Spawned ? this : (ParentHolder as Thing)?.SpawnedParentOrMe;
        public virtual string LabelNoCount => def.label;
        public virtual string Label => stackCount > 1 ? $"{def.label} x{stackCount}" : def.label;
        public string LabelCap => def.LabelCap + (stackCount > 1 ? " x" + stackCount : "");
        public virtual string LabelShort => def.label;
        public float AmbientTemperature => MapHeld?.temperature ?? 21f;
        public bool IngestibleNow => def.IsNutritionGivingIngestible;
        public float MarketValue => this.GetStatValue(StatDefOf.MarketValue);
        public override string ToString() => def?.defName + "#" + GetHashCode();

        public virtual void PostMake() { }

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.thingGrid.Register(this);
            map.listerThings.AllThings.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            var map = mapInt;
            if (map == null) return;
            map.thingGrid.Deregister(this);
            map.listerThings.AllThings.Remove(this);
            mapInt = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second call returns silently here, unlike RimWorld, which logs an error for
            // destroying an already destroyed thing.
            if (destroyed) return;
            if (Spawned) DeSpawn(mode);
            if (holdingOwner?.GetDirectlyHeldThings() is ThingOwner owner) owner.Remove(this);
            destroyed = true;
        }

        public virtual void Tick() { }
        public virtual void TickRare() { }
        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref def, "def");
            Scribe_Values.Look(ref stuffInt, "stuff");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref HitPoints, "health", 100);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref factionInt, "faction");
        }
        public virtual string GetInspectString() => "";
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual void PreApplyDamage(ref DamageInfo dinfo, out bool absorbed) { absorbed = false; }
        public virtual void TakeDamage(DamageInfo dinfo)
        {
            PreApplyDamage(ref dinfo, out bool absorbed);
            // Hit points only fall, to zero and below, and the thing is never destroyed, unlike
            // RimWorld, which destroys it when they run out.
            if (!absorbed) HitPoints -= (int)dinfo.Amount;
        }

        public bool CanStackWith(Thing other) => other != null && other.def == def && other.Stuff == Stuff && def.stackLimit > 1;

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                (holdingOwner?.GetDirectlyHeldThings())?.Remove(this);
                return this;
            }
            var piece = ThingMaker.MakeThing(def, Stuff);
            piece.stackCount = count;
            stackCount -= count;
            (holdingOwner?.GetDirectlyHeldThings() as ThingOwner)?.NotifyCountChanged(this);
            return piece;
        }

        public bool TryAbsorbStack(Thing other, bool respectStackLimit)
        {
            if (!CanStackWith(other)) return false;
            int take = respectStackLimit ? Math.Min(other.stackCount, def.stackLimit - stackCount) : other.stackCount;
            stackCount += take;
            other.stackCount -= take;
            if (other.stackCount <= 0) { other.Destroy(); return true; }
            return false;
        }

        public virtual bool PreventPlayerSellingThingsNearby(ref string reason) => false;
        public virtual void Notify_ReceivedThing(Thing newItem) { }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
        public CompProperties props;
        public virtual void CompTick() { }
        public virtual void CompTickRare() { }
        public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
    }

    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> comps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

        public override void PostMake()
        {
            base.PostMake();
            foreach (var p in def.comps)
            {
                var comp = (ThingComp)Activator.CreateInstance(p.compClass);
                comp.parent = this;
                comp.props = p;
                comps.Add(comp);
            }
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            foreach (var c in comps) c.PostSpawnSetup(respawningAfterLoad);
        }

        public override void Tick() { foreach (var c in comps) c.CompTick(); }

        /// <summary>Ticks the comps, and the things this one holds, as their holder's tick does in the game.</summary>
        public override void TickRare()
        {
            foreach (var c in comps) c.CompTickRare();
            if (this is IThingHolder holder && holder.GetDirectlyHeldThings() is ThingOwner held)
                foreach (var t in held.ToList()) t.TickRare();
        }

        public override string GetInspectString() =>
            string.Join("\n", comps.OfType<CompPower>().Select(c => c.CompInspectStringExtra()).Where(s => !string.IsNullOrEmpty(s)));
    }

    public class Building : ThingWithComps
    {
        public virtual AcceptanceReport DeconstructibleBy(Faction faction) =>
            Faction == faction ? AcceptanceReport.WasAccepted : new AcceptanceReport("not ours");
    }

    public struct AcceptanceReport
    {
        public string Reason;
        public bool Accepted;
        public AcceptanceReport(string reason) { Reason = reason; Accepted = false; }
        public static AcceptanceReport WasAccepted => new AcceptanceReport { Accepted = true };
        public static implicit operator AcceptanceReport(bool value) => new AcceptanceReport { Accepted = value };
    }

    public struct DamageInfo
    {
        public Thing Instigator;
        public float Amount;
        public DamageInfo(float amount, Thing instigator) { Amount = amount; Instigator = instigator; }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var t = (Thing)Activator.CreateInstance(def.thingClass);
            t.def = def;
            t.stuffInt = stuff;
            t.PostMake();
            return t;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing t, IntVec3 loc, Map map)
        {
            t.Position = loc;
            t.SpawnSetup(map, false);
            if (t.def.category == ThingCategory.Item)
                foreach (var other in loc.GetThingList(map).ToList())
                    if (other != t && other is Building_Storage storage) storage.Notify_ReceivedThing(t);
            return t;
        }
    }

    public static class GenPlace
    {
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode,
            Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null, Rot4? rot = null)
            => TryPlaceThing(thing, center, map, mode, out _, placedAction, nearPlaceValidator, rot);

        /// <summary>
        /// rot and squareRadius are ignored in this stub, unlike RimWorld, which uses them for the
        /// placed rotation and the extent of a Near search.
        /// </summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode, out Thing lastResultingThing,
            Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null, Rot4? rot = null, int squareRadius = 1)
        {
            lastResultingThing = null;
            foreach (var offset in GenRadial.RadialPattern)
            {
                var c = center + offset;
                if (!c.InBounds(map)) continue;
                if (mode == ThingPlaceMode.Direct && c != center) break;
                if (nearPlaceValidator != null && !nearPlaceValidator(c)) continue;
                var list = c.GetThingList(map);
                if (list.Any(t => t.def.category == ThingCategory.Building && t.def.passability == Traversability.Impassable)) continue;
                var same = list.FirstOrDefault(t => t.def.category == ThingCategory.Item && t != thing && t.CanStackWith(thing) && t.stackCount + thing.stackCount <= t.def.stackLimit);
                if (same != null)
                {
                    same.TryAbsorbStack(thing, true);
                    lastResultingThing = same;
                    return true;
                }
                if (list.Any(t => t.def.category == ThingCategory.Item)) continue;
                lastResultingThing = GenSpawn.Spawn(thing, c, map);
                placedAction?.Invoke(thing, thing.stackCount);
                return true;
            }
            return false;
        }
    }

    public struct Rot4 { }

    public abstract class ThingOwner : IList<Thing>
    {
        protected IThingHolder owner;
        public int maxStacks = 999999;
        public IThingHolder Owner => owner;
        public abstract int Count { get; }
        public abstract Thing this[int index] { get; set; }
        public abstract bool Remove(Thing item);
        public abstract bool TryAdd(Thing item, bool canMergeWithExistingStacks = true);
        public abstract int TryAdd(Thing item, int count, bool canMergeWithExistingStacks = true);
        public abstract int GetCountCanAccept(Thing item, bool canMergeWithExistingStacks = true);
        public abstract bool Contains(Thing item);
        internal virtual void NotifyCountChanged(Thing item) { }

        public bool TryAddOrTransfer(Thing item, bool canMergeWithExistingStacks = true)
        {
            (item.holdingOwner?.GetDirectlyHeldThings())?.Remove(item);
            return TryAdd(item, canMergeWithExistingStacks);
        }

        public int TryTransferToContainer(Thing item, ThingOwner otherContainer, int count, bool canMergeWithExistingStacks = true)
        {
            var piece = item.SplitOff(Math.Min(count, item.stackCount));
            return otherContainer.TryAdd(piece, canMergeWithExistingStacks) ? piece.stackCount : 0;
        }

        public bool TryDropAll(IntVec3 dropLoc, Map map, ThingPlaceMode mode)
        {
            bool all = true;
            for (int i = Count - 1; i >= 0; i--)
            {
                var t = this[i];
                Remove(t);
                if (!GenPlace.TryPlaceThing(t, dropLoc, map, mode)) all = false;
            }
            return all;
        }

        public int IndexOf(Thing item) { for (int i = 0; i < Count; i++) if (this[i] == item) return i; return -1; }
        public void Insert(int index, Thing item) => TryAdd(item);
        public void RemoveAt(int index) => Remove(this[index]);
        public void Add(Thing item) => TryAdd(item);
        public void Clear() { for (int i = Count - 1; i >= 0; i--) Remove(this[i]); }
        public void CopyTo(Thing[] array, int arrayIndex) { for (int i = 0; i < Count; i++) array[arrayIndex + i] = this[i]; }
        public bool IsReadOnly => false;
        public IEnumerator<Thing> GetEnumerator() { for (int i = 0; i < Count; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ThingOwner<T> : ThingOwner where T : Thing
    {
        private readonly List<T> innerList = new List<T>();

        public ThingOwner() { }
        public ThingOwner(IThingHolder owner) { this.owner = owner; }
        public ThingOwner(IThingHolder owner, bool oneStackOnly, LookMode contentsLookMode = LookMode.Deep, bool removeContentsIfDestroyed = true)
        {
            this.owner = owner;
            if (oneStackOnly) maxStacks = 1;
        }

        public override int Count => innerList.Count;
        public override Thing this[int index] { get => innerList[index]; set => innerList[index] = (T)value; }
        public override bool Contains(Thing item) => item is T t && innerList.Contains(t);

        public override int GetCountCanAccept(Thing item, bool canMergeWithExistingStacks = true)
        {
            int room = innerList.Count < maxStacks ? item.def.stackLimit : 0;
            if (canMergeWithExistingStacks)
                foreach (var t in innerList)
                    if (t.CanStackWith(item)) room += Math.Max(0, t.def.stackLimit - t.stackCount);
            return room;
        }

        public override bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            if (item == null || item.Spawned || !(item is T typed)) return false;
            if (canMergeWithExistingStacks)
            {
                foreach (var t in innerList)
                {
                    if (!t.CanStackWith(item) || t.stackCount >= t.def.stackLimit) continue;
                    int take = Math.Min(item.stackCount, t.def.stackLimit - t.stackCount);
                    t.stackCount += take;
                    item.stackCount -= take;
                    NotifyAdded(t);
                    if (item.stackCount <= 0) { item.Destroy(); return true; }
                }
            }
            if (innerList.Count >= maxStacks) return false;
            innerList.Add(typed);
            item.holdingOwner = owner;
            NotifyAdded(item);
            return true;
        }

        public override int TryAdd(Thing item, int count, bool canMergeWithExistingStacks = true)
        {
            int before = item.stackCount;
            var piece = count >= item.stackCount ? item : item.SplitOff(count);
            int wanted = piece.stackCount;
            if (TryAdd(piece, canMergeWithExistingStacks)) return wanted;
            if (piece != item) item.TryAbsorbStack(piece, false);
            return before - item.stackCount;
        }

        public override bool Remove(Thing item)
        {
            if (!(item is T t) || !innerList.Remove(t)) return false;
            item.holdingOwner = null;
            NotifyRemoved(item);
            return true;
        }

        internal override void NotifyCountChanged(Thing item) => NotifyRemoved(item);
        protected virtual void NotifyAdded(Thing item) { }
        protected virtual void NotifyRemoved(Thing item) { }
    }

    // ---------------------------------------------------------------- commands and windows
    public abstract class Gizmo { }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public Texture icon;
    }

    public class Command_Action : Command
    {
        public Action action;
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override void DoWindowContents(Rect inRect)
        {
            float y = inRect.y;
            foreach (var o in options)
            {
                if (Widgets.ButtonText(new Rect(inRect.x, y, inRect.width, 24f), o.Label)) { o.action?.Invoke(); Close(); }
                y += 24f;
            }
        }
    }

    public class WindowResizer { public Vector2 minWindowSize = new Vector2(150f, 150f); }

    public abstract class Window
    {
        public Rect windowRect;
        public bool doCloseX;
        public bool doCloseButton;
        public bool closeOnClickedOutside;
        public bool closeOnAccept = true;
        public bool closeOnCancel = true;
        public bool absorbInputAroundWindow;
        public bool forcePause;
        public bool draggable;
        public bool resizeable;
        public bool preventCameraMotion;
        public string optionalTitle;
        public SoundDef soundAppear;
        public SoundDef soundClose;
        private WindowResizer resizer;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        /// <summary>
        /// Puts the window in the top-left corner at InitialSize, unlike RimWorld, which centres it
        /// on the screen.
        /// </summary>
        public virtual void PreOpen() { windowRect = new Rect(0f, 0f, InitialSize.x, InitialSize.y); }
        public virtual void PostOpen() { }
        public virtual void PreClose() { }
        public virtual void PostClose() { }
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack.TryRemove(this, doCloseSound);
        public bool IsOpen => Find.WindowStack.Windows.Contains(this);
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window)
        {
            // No open window of the same type is closed first, unlike RimWorld, which does so when
            // the window's onlyOneOfTypeAllowed is set.
            window.PreOpen();
            Windows.Add(window);
            window.PostOpen();
        }
        public bool TryRemove(Window window, bool doCloseSound = true)
        {
            if (!Windows.Contains(window)) return false;
            window.PreClose();
            Windows.Remove(window);
            window.PostClose();
            return true;
        }
    }
}

namespace Verse.Sound
{
    public static class SoundStarter
    {
        /// <summary>
        /// Plays nothing in this stub, unlike RimWorld, which plays the sound at the camera.
        /// </summary>
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) { }
    }
}

// Plain stand-in for RimWorld's own classes (the RimWorld and RimWorld.Planet namespaces, and Verse.Pawn):
// only the types and members that the mod and its host use, with the plainest behaviour that lets them run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public class RaceProperties
    {
        public bool Animal;
        public bool Humanlike = true;
    }

    public class Pawn : ThingWithComps, IBillGiver
    {
        public string Name = "pawn";
        public RaceProperties RaceProps => def.race;
        public Pawn_JobTracker jobs;
        public Pawn_DrugPolicyTracker drugs;
        public Pawn_StoryTracker story;
        public Pawn_PlayerSettings playerSettings;
        public Pawn_TraderTracker trader;
        public bool InMentalState;
        public int injuries;
        public Pawn() { jobs = new Pawn_JobTracker(this); trader = new Pawn_TraderTracker(this); }
        public Job CurJob => jobs?.curJob;
        public bool IsColonist => Faction == Faction.OfPlayer && RaceProps.Humanlike;
        public override string LabelShort => Name;
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref Name, "name");
        }
    }
}

namespace RimWorld
{
    public class Faction
    {
        public string Name;
        public static Faction OfPlayer = new Faction { Name = "Colony" };
    }

    public enum StoragePriority { Unstored, Low, Normal, Preferred, Important, Critical }
    public enum FoodPreferability { Undefined, NeverForNutrition, RawBad, RawTasty, MealAwful, MealSimple, MealFine }
    public enum DrugCategory { None, Medical, Social, Hard }
    public enum MedicalCareCategory { NoCare, NoMeds, HerbalOrWorse, NormalOrWorse, Best }
    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

    public struct FloatRange { public float min, max; public FloatRange(float min, float max) { this.min = min; this.max = max; } }
    public struct QualityRange
    {
        public QualityCategory min, max;
        public static QualityRange All => new QualityRange { min = QualityCategory.Awful, max = QualityCategory.Legendary };
    }

    public class StatDef : Def { public float defaultBaseValue; }

    public static class StatExtension
    {
        public static float BaseValue(ThingDef def, StatDef stat)
        {
            var m = def.statBases.FirstOrDefault(s => s.stat == stat);
            return m != null ? m.value : stat?.defaultBaseValue ?? 0f;
        }
        /// <summary>
        /// Gives only the def's base stat value and ignores the last two arguments; RimWorld
        /// computes the value through the stat's worker, with stuff, quality and other factors.
        /// </summary>
        public static float GetStatValue(this Thing thing, StatDef stat, bool applyPostProcess = true, int cacheStaleAfterTicks = -1) => BaseValue(thing.def, stat);
    }

    [DefOf] public static class StatDefOf { public static StatDef Mass; public static StatDef MedicalPotency; public static StatDef MarketValue; }
    [DefOf] public static class ThingDefOf { public static ThingDef Steel; public static ThingDef Dye; }
    [DefOf] public static class JobDefOf { public static JobDef HaulToContainer; public static JobDef Ingest; public static JobDef TendPatient; }
    [DefOf] public static class TraitDefOf { public static TraitDef DrugDesire; }
    [DefOf] public static class SoundDefOf { public static SoundDef Tick_Tiny; public static SoundDef Tick_Low; public static SoundDef Tick_High; public static SoundDef CommsWindow_Open; public static SoundDef CommsWindow_Close; }
    [DefOf] public static class MessageTypeDefOf { public static MessageTypeDef NeutralEvent; public static MessageTypeDef RejectInput; }

    public static class MapMeshFlagDefOf
    {
        public const ulong Things = 1;
        public const ulong Buildings = 2;
    }

    // ------------------------------------------------------------ storage
    public class ThingFilter
    {
        private readonly HashSet<ThingDef> allowedDefs = new HashSet<ThingDef>();
        public int AllowedDefCount => allowedDefs.Count;
        public IEnumerable<ThingDef> AllowedThingDefs => allowedDefs;
        /// <summary>
        /// The filter is only a set of defs, so Allows(Thing) checks the def alone; RimWorld's
        /// filter also tests hit points, quality and special filters.
        /// </summary>
        public bool Allows(ThingDef def) => allowedDefs.Contains(def);
        public bool Allows(Thing t) => Allows(t.def);
        public void SetAllow(ThingDef def, bool allow) { if (allow) allowedDefs.Add(def); else allowedDefs.Remove(def); }
        public void SetAllow(ThingCategoryDef cat, bool allow) { foreach (var d in cat.DescendantThingDefs) SetAllow(d, allow); }
        public void CopyAllowancesFrom(ThingFilter other) { allowedDefs.Clear(); allowedDefs.UnionWith(other.allowedDefs); }
        // The XML loader fills these lists, then ResolveReferences turns them into allowed defs.
        public List<string> thingDefs = new List<string>();
        public List<string> categories = new List<string>();
        public void ResolveReferences()
        {
            foreach (var n in thingDefs) { var d = DefDatabase<ThingDef>.GetNamed(n); if (d != null) allowedDefs.Add(d); }
            foreach (var n in categories) { var c = DefDatabase<ThingCategoryDef>.GetNamed(n); if (c != null) SetAllow(c, true); }
        }
    }

    public interface IStoreSettingsParent
    {
        bool StorageTabVisible { get; }
        StorageSettings GetStoreSettings();
        StorageSettings GetParentStoreSettings();
        void Notify_SettingsChanged();
    }

    public interface IHaulDestination : IStoreSettingsParent
    {
        IntVec3 Position { get; }
        Map Map { get; }
        bool HaulDestinationEnabled { get; }
        bool Accepts(Thing t);
    }

    public interface IHaulSource : IThingHolder
    {
        bool HaulSourceEnabled { get; }
    }

    public interface IConstructible { }

    public class StorageSettings : IExposable
    {
        public IStoreSettingsParent owner;
        public ThingFilter filter = new ThingFilter();
        private StoragePriority priorityInt = StoragePriority.Normal;
        public StorageSettings() { }
        public StorageSettings(IStoreSettingsParent owner) { this.owner = owner; }

        public StoragePriority Priority
        {
            get => priorityInt;
            set { priorityInt = value; owner?.Notify_SettingsChanged(); }
        }

        public void CopyFrom(StorageSettings other)
        {
            priorityInt = other.priorityInt;
            filter.CopyAllowancesFrom(other.filter);
            owner?.Notify_SettingsChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowedToAccept(Thing t)
        {
            if (!filter.Allows(t)) return false;
            var parent = owner?.GetParentStoreSettings();
            return parent == null || parent.AllowedToAccept(t);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowedToAccept(ThingDef t)
        {
            if (!filter.Allows(t)) return false;
            var parent = owner?.GetParentStoreSettings();
            return parent == null || parent.AllowedToAccept(t);
        }

        /// <summary>
        /// Saves only the priority, so the filter's allowed defs are lost over a save and load;
        /// RimWorld's StorageSettings saves the filter too.
        /// </summary>
        public void ExposeData() => Scribe_Values.Look(ref priorityInt, "priority", StoragePriority.Normal);
    }

    public class Building_Storage : Building, IHaulDestination, IStoreSettingsParent
    {
        public StorageSettings settings;

        public bool StorageTabVisible => true;
        public virtual bool HaulDestinationEnabled => true;
        public StorageSettings GetStoreSettings() => settings;
        public StorageSettings GetParentStoreSettings() => def.building?.fixedStorageSettings;
        public virtual void Notify_SettingsChanged() { }
        public bool Accepts(Thing t) => settings.AllowedToAccept(t);

        public override void PostMake()
        {
            base.PostMake();
            settings = new StorageSettings(this);
            if (def.building?.defaultStorageSettings != null) settings.CopyFrom(def.building.defaultStorageSettings);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref settings, "settings", this);
        }
    }

    public class Building_OrbitalTradeBeacon : Building { }

    // ------------------------------------------------------------ power and heat
    public abstract class CompPower : ThingComp
    {
        public virtual string CompInspectStringExtra() => null;
    }

    public class CompPowerTrader : CompPower
    {
        private bool powerOnInt = true;
        public bool PowerOn { get => powerOnInt; set => powerOnInt = value; }
        public override string CompInspectStringExtra() => $"Power needed: {props.basePowerConsumption:0} W" + (PowerOn ? "" : " (off)");
    }

    public class CompHeatPusher : ThingComp
    {
        public virtual bool ShouldPushHeatNow => parent.Spawned;
        public override void CompTickRare()
        {
            if (!ShouldPushHeatNow) return;
            // Adds heat to one map-wide temperature value, where RimWorld pushes heat into the
            // room around the building.
            parent.Map.temperature += props.heatPerSecond * 0.01f;
        }
    }

    public class CompHeatPusherPowered : CompHeatPusher
    {
        public override bool ShouldPushHeatNow => base.ShouldPushHeatNow && (parent.GetComp<CompPowerTrader>()?.PowerOn ?? true);
    }

    public class CompRottable : ThingComp
    {
        public float RotProgress;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompTickInterval(int delta) => RotProgress += delta;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CompTickRare() => RotProgress += 250f;
    }

    public static class RottableUtility
    {
        /// <summary>
        /// Any rot progress above zero counts as not fresh here, while RimWorld keeps a thing fresh
        /// until its rot stage passes Fresh.
        /// </summary>
        public static bool IsNotFresh(this Thing t) => (t as ThingWithComps)?.GetComp<CompRottable>()?.RotProgress > 0f;
    }

    // ------------------------------------------------------------ colony lists
    public class ListerHaulables
    {
        private readonly Map map;
        public readonly List<Thing> haulables = new List<Thing>();
        public ListerHaulables(Map map) { this.map = map; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateAllInHaulSource(IHaulSource source)
        {
            haulables.RemoveAll(t => t.ParentHolder == source);
            foreach (var t in source.GetDirectlyHeldThings()) haulables.Add(t);
        }
    }

    public class ResourceCounter
    {
        private readonly Map map;
        private readonly Dictionary<ThingDef, int> countedAmounts = new Dictionary<ThingDef, int>();
        public ResourceCounter(Map map) { this.map = map; }
        public Dictionary<ThingDef, int> AllCountedAmounts => countedAmounts;
        public int GetCount(ThingDef def) => countedAmounts.TryGetValue(def, out int n) ? n : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateResourceCounts()
        {
            // Counts every thing on the map whose def counts as a resource; RimWorld's counter
            // counts only things held in storage.
            countedAmounts.Clear();
            foreach (var t in map.listerThings.AllThings)
                if (t.def.CountAsResource)
                    countedAmounts[t.def] = GetCount(t.def) + t.stackCount;
        }
    }

    public class ItemAvailability
    {
        private readonly Map map;
        private readonly Dictionary<int, bool> cachedResults = new Dictionary<int, bool>();
        public ItemAvailability(Map map) { this.map = map; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ThingsAvailableAnywhere(ThingDef need, int amount, Pawn pawn)
        {
            int key = Gen.HashCombine(need.GetHashCode(), pawn.Faction);
            if (cachedResults.TryGetValue(key, out bool cached)) return cached;
            int have = map.listerThings.ThingsOfDef(need).Where(t => !t.IsForbidden(pawn)).Sum(t => t.stackCount);
            return cachedResults[key] = have >= amount;
        }

        public void Tick() => cachedResults.Clear();
    }

    public static class ForbidUtility
    {
        public static readonly HashSet<Thing> Forbidden = new HashSet<Thing>();
        /// <summary>
        /// The pawn is ignored: a thing in the Forbidden set is forbidden to everyone, while
        /// RimWorld checks the pawn's faction and allowed area.
        /// </summary>
        public static bool IsForbidden(this Thing t, Pawn pawn) => Forbidden.Contains(t);
    }

    public static class RegionAndRoomQuery
    {
        public static Room GetRoom(this Thing t, RegionType allowedRegionTypes = RegionType.Set_Passable) => t.PositionHeld.GetRoom(t.MapHeld);
    }

    // ------------------------------------------------------------ pawns' needs
    public class TraitDef : Def { }
    public class TraitSet
    {
        public readonly Dictionary<TraitDef, int> degrees = new Dictionary<TraitDef, int>();
        public int DegreeOfTrait(TraitDef tDef) => tDef != null && degrees.TryGetValue(tDef, out int d) ? d : 0;
    }
    public class Pawn_StoryTracker { public TraitSet traits = new TraitSet(); }
    public class Pawn_PlayerSettings { public MedicalCareCategory medCare = MedicalCareCategory.Best; }

    public class DrugPolicyEntry { public ThingDef drug; public bool allowedForJoy; }
    public class DrugPolicy
    {
        public readonly List<DrugPolicyEntry> entries = new List<DrugPolicyEntry>();
        public int Count => entries.Count;
        public DrugPolicyEntry this[int index] => entries[index];
    }
    public class Pawn_DrugPolicyTracker { public DrugPolicy CurrentPolicy; }

    public static class FoodUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryFindBestFoodSourceFor(Pawn getter, Pawn eater, bool desperate, out Thing foodSource, out ThingDef foodDef,
            bool canRefillDispenser = true, bool canUseInventory = true, bool canUsePackAnimalInventory = false,
            bool allowForbidden = false, bool allowCorpse = true, bool allowSociallyImproper = false, bool allowHarvest = false,
            bool forceScanWholeMap = false, bool ignoreReservations = false, bool calculateWantedStackCount = false,
            bool allowVenerated = false, FoodPreferability minPrefOverride = FoodPreferability.Undefined)
        {
            // Most flags, among them canRefillDispenser, canUseInventory and minPrefOverride, are
            // ignored, and WillEat ignores the eater's diet; RimWorld also weighs dispensers,
            // inventories and food preference.
            Predicate<Thing> validator = t => WillEat(eater, t, getter) && (allowForbidden || !t.IsForbidden(getter)) && (desperate || !t.IsNotFresh());
            // A humanlike getter scans the food lying on the map; others search region by region.
            foodSource = getter.RaceProps.Humanlike
                ? getter.Map.listerThings.AllThings.Where(t => t.def.IsNutritionGivingIngestible && validator(t) && getter.CanReach(t, PathEndMode.ClosestTouch, Danger.Deadly))
                    .OrderBy(t => (t.Position - getter.Position).LengthHorizontalSquared).FirstOrDefault()
                : GenClosest.ClosestThingReachable(getter.Position, getter.Map, ThingRequest.ForGroup(ThingRequestGroup.FoodSourceNotPlantOrTree),
                    PathEndMode.Touch, TraverseParms.For(getter), 9999f, validator);
            foodDef = foodSource?.def;
            return foodSource != null;
        }

        public static bool WillEat(Pawn p, Thing food, Pawn getter = null) => food.def.IsNutritionGivingIngestible;
        public static float NutritionForEater(Pawn eater, Thing food) => food.def.ingestible?.nutrition ?? 0f;
        /// <summary>
        /// Sizes the stack against a fixed 0.9 nutrition, not the eater's hunger as RimWorld does:
        /// 0.3 per item gives 3, 0.05 gives 18, and zero or less gives 1.
        /// </summary>
        public static int WillIngestStackCountOf(Pawn ingester, ThingDef def, float singleFoodNutrition)
            => singleFoodNutrition <= 0f ? 1 : Mathf.Max(1, Mathf.RoundToInt(0.9f / singleFoodNutrition));
        public static ThingDef GetFinalIngestibleDef(Thing foodSource, bool harvest = false) => foodSource.def;
    }

    public static class HealthAIUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Thing FindBestMedicine(Pawn healer, Pawn patient, bool onlyUseInventory = false)
        {
            var care = WorkGiver_DoBill.GetMedicalCareCategory(patient);
            // With onlyUseInventory set this gives null instead of searching the healer's
            // inventory, and otherwise takes the closest allowed medicine; RimWorld also ranks by
            // potency.
            if (onlyUseInventory || care <= MedicalCareCategory.NoMeds) return null;
            return GenClosest.ClosestThingReachable(patient.Position, patient.Map, ThingRequest.ForGroup(ThingRequestGroup.Medicine),
                PathEndMode.ClosestTouch, TraverseParms.For(healer), 9999f,
                t => MedicalCareUtility.AllowsMedicine(care, t.def) && !t.IsForbidden(healer));
        }
    }

    public static class MedicalCareUtility
    {
        public static bool AllowsMedicine(this MedicalCareCategory cat, ThingDef meds)
        {
            float potency = meds.GetStatValueAbstract(StatDefOf.MedicalPotency);
            switch (cat)
            {
                case MedicalCareCategory.HerbalOrWorse: return potency <= 0.6f;
                case MedicalCareCategory.NormalOrWorse: return potency <= 1f;
                case MedicalCareCategory.Best: return true;
                default: return false;
            }
        }
    }

    public class Medicine : ThingWithComps
    {
        public static int GetMedicineCountToFullyHeal(Pawn pawn) => pawn.injuries;
    }

    // ------------------------------------------------------------ bills and recipes
    public class ThingCount { public Thing Thing; public int Count; }

    public class IngredientCount
    {
        public ThingFilter filter = new ThingFilter();
        public float count = 1f;
        public bool IsFixedIngredient => filter.AllowedDefCount == 1;
    }

    public class RecipeDef : Def
    {
        public List<IngredientCount> ingredients = new List<IngredientCount>();
        public ThingFilter fixedIngredientFilter = new ThingFilter();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<ThingDef> PotentiallyMissingIngredients(Pawn billDoer, Map map)
        {
            foreach (var ing in ingredients)
            {
                // Checks only the first def each ingredient's filter allows; RimWorld looks for
                // any def the filter allows.
                var def = ing.filter.AllowedThingDefs.FirstOrDefault();
                if (def == null) continue;
                int have = map.listerThings.ThingsOfDef(def).Where(t => billDoer == null || !t.IsForbidden(billDoer)).Sum(t => t.stackCount);
                if (have < ing.count) yield return def;
            }
        }
    }

    public class BillStack { public IBillGiver billGiver; }
    public interface IBillGiver { }

    public class Bill
    {
        public RecipeDef recipe;
        public BillStack billStack;
    }

    public class Bill_Production : Bill
    {
        public bool includeTainted = true;
        public FloatRange hpRange = new FloatRange(0f, 1f);
        public QualityRange qualityRange = QualityRange.All;
        public bool limitToAllowedStuff;
    }

    public class Bill_Medical : Bill { }
    public class ITab_Storage { }

    public class RecipeWorkerCounter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CountValidThings(ThingOwner thingOwner, Bill_Production bill, ThingDef def)
        {
            int n = 0;
            // Counts every stack of the def and ignores the bill's tainted, hit point, quality and
            // stuff limits, which RimWorld applies.
            for (int i = 0; i < thingOwner.Count; i++)
                if (thingOwner[i].def == def) n += thingOwner[i].stackCount;
            return n;
        }
    }

    public class WorkGiver_DoBill
    {
        public static MedicalCareCategory GetMedicalCareCategory(Thing billGiver) => (billGiver as Pawn)?.playerSettings?.medCare ?? MedicalCareCategory.Best;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryFindBestBillIngredientsInSet(List<Thing> availableThings, Bill bill, List<ThingCount> chosen, IntVec3 rootCell, bool alreadySorted, List<IngredientCount> missingIngredients)
        {
            chosen.Clear();
            foreach (var ing in bill.recipe.ingredients)
            {
                // Takes the first allowed thing per ingredient, capped by that one stack, where
                // RimWorld sorts by distance from rootCell and gathers several stacks: needing 10
                // with a first stack of 4 chooses 4 and still counts as found.
                var t = availableThings.FirstOrDefault(x => ing.filter.Allows(x));
                if (t == null) { missingIngredients?.Add(ing); continue; }
                chosen.Add(new ThingCount { Thing = t, Count = Mathf.Min(t.stackCount, Mathf.CeilToInt(ing.count)) });
            }
            return missingIngredients == null || missingIngredients.Count == 0;
        }

        public static bool FindIngredients(List<Thing> availableThings, Bill bill, List<ThingCount> chosen, IntVec3 rootCell)
            => TryFindBestBillIngredientsInSet(availableThings, bill, chosen, rootCell, false, new List<IngredientCount>());
    }

    public abstract class WorkGiver_ConstructDeliverResources
    {
        /// <summary>Hauls the closest reachable stack of a material the site still needs to the site.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual Job JobOnThing(Pawn pawn, Thing t, bool forced = false)
        {
            // Asks for the full cost count of the first material with any reachable stack, without
            // subtracting what the site already holds, unlike RimWorld.
            foreach (ThingDefCountClass cost in ((t as Frame)?.entityToBuild ?? t.def).costList)
            {
                Thing resource = GenClosest.ClosestThingReachable(pawn.Position, pawn.Map, ThingRequest.ForDef(cost.thingDef),
                    PathEndMode.ClosestTouch, TraverseParms.For(pawn), 9999f, x => !x.IsForbidden(pawn));
                if (resource != null) return new Job { def = JobDefOf.HaulToContainer, targetA = resource, targetC = t, count = cost.count };
            }
            return null;
        }
    }

    public class Frame : Building, IConstructible { public ThingDef entityToBuild; }

    public class WorkGiver_ConstructDeliverResourcesToFrames : WorkGiver_ConstructDeliverResources
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => base.JobOnThing(pawn, t, forced);
    }

    public class WorkGiver_ConstructDeliverResourcesToBlueprints : WorkGiver_ConstructDeliverResources
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Job JobOnThing(Pawn pawn, Thing t, bool forced = false) => base.JobOnThing(pawn, t, forced);
    }

    // ------------------------------------------------------------ hauling
    public static class StoreUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryFindBestBetterStorageFor(Thing t, Pawn carrier, Map map, StoragePriority currentPriority, Faction faction,
            out IntVec3 foundCell, out IHaulDestination haulDestination, bool needAccurateResult = true)
        {
            foundCell = IntVec3.Invalid;
            haulDestination = null;
            StoragePriority best = currentPriority;
            foreach (var dest in map.haulDestinationManager.AllHaulDestinationsListForReading)
            {
                var prio = dest.GetStoreSettings()?.Priority ?? StoragePriority.Unstored;
                // Uses each destination's Position only and keeps the first one met at the highest
                // priority; RimWorld searches storage cells and prefers the closest.
                if (prio <= best || !dest.HaulDestinationEnabled || !dest.Accepts(t)) continue;
                if (!IsGoodStoreCell(dest.Position, map, t, carrier, faction)) continue;
                best = prio;
                haulDestination = dest;
                foundCell = dest.Position;
            }
            return haulDestination != null;
        }

        public static bool IsGoodStoreCell(IntVec3 c, Map map, Thing t, Pawn carrier, Faction faction)
            => c.InBounds(map) && (carrier == null || map.reachability.CanReach(t.SpawnedOrAnyParentSpawned ? t.PositionHeld : carrier.Position, c, PathEndMode.ClosestTouch, TraverseParms.For(carrier)));
    }

    public static class MinifyUtility
    {
        public static Thing GetInnerIfMinified(this Thing outerThing) => outerThing;
    }

    // ------------------------------------------------------------ joy, drugs, dye
    public class JoyGiverDef : Def { public List<ThingDef> thingDefs = new List<ThingDef>(); }

    public class JoyGiver
    {
        public JoyGiverDef def;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void GetSearchSet(Pawn pawn, List<Thing> outCandidates)
        {
            outCandidates.Clear();
            foreach (var d in def.thingDefs) outCandidates.AddRange(pawn.Map.listerThings.ThingsOfDef(d));
        }
    }

    public class JoyGiver_TakeDrug : JoyGiver
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Thing BestIngestItem(Pawn pawn, Predicate<Thing> extraValidator)
        {
            var policy = pawn.drugs?.CurrentPolicy;
            if (policy == null) return null;
            return pawn.Map.listerThings.AllThings.FirstOrDefault(t => t.Spawned && policy.entries.Any(e => e.drug == t.def && e.allowedForJoy)
                && (extraValidator == null || extraValidator(t)));
        }
    }

    public static class PaintUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Thing> FindNearbyDyes(Pawn pawn, bool forced)
            => pawn.Map.listerThings.ThingsOfDef(ThingDefOf.Dye).Where(t => forced || !t.IsForbidden(pawn)).ToList();
    }

    // ------------------------------------------------------------ trade
    public interface ITrader { }

    public class Pawn_TraderTracker : ITrader
    {
        private readonly Pawn pawn;
        public Pawn_TraderTracker(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Thing> ColonyThingsWillingToBuy(Pawn playerNegotiator)
            => pawn.Map.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item && TradeUtility.PlayerSellableNow(t, pawn)).ToList();
    }

    public static class TradeUtility
    {
        public static bool PlayerSellableNow(Thing t, ITrader trader) => t.def.category == ThingCategory.Item && !t.IsForbidden(null);
        public static bool PlayerSellableNow(Thing t, Pawn trader) => PlayerSellableNow(t, trader?.trader);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<Thing> AllLaunchableThingsForTrade(Map map, ITrader trader = null)
            => map.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item && PlayerSellableNow(t, trader)).ToList();
    }

    public class TradeDeal
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool InSellablePosition(Thing t, out string reason)
        {
            reason = t.Spawned ? null : "not on the map";
            return t.Spawned && !t.Position.Fogged(t.Map);
        }
    }

    // ------------------------------------------------------------ building
    public class Designator_Build : Designator
    {
        public BuildableDef entDef;
        public ThingDef selectedStuff;
        public readonly List<ThingDef> stuffOptions = new List<ThingDef>();
        public Designator_Build(BuildableDef entDef) { this.entDef = entDef; }
        public BuildableDef PlacingDef => entDef;

        /// <summary>Offers the stuffs of which the current map holds any, as the material menu does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ProcessInput(Event ev)
        {
            // Only fills stuffOptions and selects the designator; RimWorld opens a float menu of
            // the stuffs.
            stuffOptions.Clear();
            var map = Find.CurrentMap;
            foreach (var stuff in DefDatabase<ThingDef>.AllDefs.Where(d => d.stuffProps != null))
                if (map.listerThings.ThingsOfDef(stuff).Count > 0) stuffOptions.Add(stuff);
            Find.DesignatorManager.SelectedDesignator = this;
        }
    }
}

namespace Verse
{
    public class BuildableDef : Def { public List<ThingDefCountClass> costList = new List<ThingDefCountClass>(); }
    public class ThingDefCountClass { public ThingDef thingDef; public int count; }
    public class StuffProperties { public List<string> categories = new List<string>(); }
}

namespace RimWorld.Planet
{
    public static class CaravanFormingUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Thing> AllReachableColonyItems(Map map, bool allowEvenIfOutsideHomeArea = false, bool allowEvenIfReserved = false, bool canMinify = false)
            => map.listerThings.AllThings.Where(t => t.def.category == ThingCategory.Item && t.def.canLoadIntoCaravan
                && (allowEvenIfReserved || !map.reservationManager.IsReservedByAnyoneOf(t, RimWorld.Faction.OfPlayer))).ToList();
    }
}

using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;
using Xunit;

namespace StorageNetwork.Tests
{
    /// <summary>One test per job of the RimWorld host (R2–R12).</summary>
    public class JobTests
    {
        [Fact]
        public void R2_NetworkFormsSplitsAndDescribesItself()
        {
            var w = new World();
            var (terminal, server) = w.Network();
            var manager = StorageNetworkManager.For(w.Map);
            Assert.Single(manager.Networks);
            Assert.Contains("Network #1: 1 terminals, 1 servers", terminal.GetInspectString());
            Assert.Equal(2, terminal.GetGizmos().Count());

            Find.DesignatorManager.SelectedDesignator = new Designator_Build(SN_DefOf.SN_Cable);
            var layer = new SectionLayer_StorageNetworkOverlay(new Section { map = w.Map, CellRect = new CellRect(0, 0, 20, 20) });
            layer.Regenerate();
            layer.DrawLayer();
            Assert.Equal(3, layer.Planes.Count);
            Assert.True(layer.Drawn);

            new IntVec3(6, 0, 5).GetThingList(w.Map).First().Destroy();
            w.Tick();
            Assert.Equal(2, manager.Networks.Count);
            Assert.Null(manager.GetNetworkOf(terminal)?.Servers.FirstOrDefault());
        }

        [Fact]
        public void R3_HaulingThroughTheTerminalStoresUpToCapacityAndFilter()
        {
            var w = new World();
            var (terminal, server) = w.Network("SN_Server_Food");
            Thing meal = w.Make("MealSimple", 5, 12, 12);
            Assert.True(StoreUtility.TryFindBestBetterStorageFor(meal, w.Colonist, w.Map, StoragePriority.Unstored, Faction.OfPlayer, out IntVec3 cell, out IHaulDestination dest));
            Assert.Same(terminal, dest);
            meal.DeSpawn();
            GenSpawn.Spawn(meal, cell, w.Map);
            Assert.Equal(5, server.GetTotalByDef(World.Def("MealSimple")));

            // The food server's filter refuses steel, so the terminal ejects it beside itself.
            Thing steel = w.Make("Steel", 10, 5, 5);
            Assert.True(steel.Spawned);
            Assert.NotEqual(new IntVec3(5, 0, 5), steel.Position);
            Assert.Equal(0, server.GetTotalByDef(World.Def("Steel")));
        }

        [Fact]
        public void R4_ServerOverheatsRefusesDeconstructionAndKeepsFoodFresh()
        {
            var w = new World();
            var (terminal, server) = w.Network("SN_Server_Food");
            w.Make("MealSimple", 5, 5, 5);
            Thing groundMeal = w.Make("MealSimple", 5, 12, 12);
            server.TickRare();
            groundMeal.TickRare();
            var stored = server.InnerContainer[0];
            Assert.Equal(0f, ((ThingWithComps)stored).GetComp<CompRottable>().RotProgress);
            Assert.True(((ThingWithComps)groundMeal).GetComp<CompRottable>().RotProgress > 0f);
            Assert.Contains("Capacity: 1 / 40 stacks (5 items)", server.GetInspectString());

            Assert.False(server.DeconstructibleBy(Faction.OfPlayer).Accepted);

            w.Map.temperature = 120f;
            server.TickRare();
            Assert.True(server.IsOverheated);
            Assert.False(server.IsPowered);
            Assert.False(server.GetComp<CompHeatPusherPowered_Server>().ShouldPushHeatNow);
        }

        [Fact]
        public void R5_TerminalWindowListsSortsFavouritesAndTakesAStack()
        {
            var w = new World();
            var (terminal, _) = w.Network();
            w.Make("Steel", 50, 5, 5);
            w.Make("Dye", 10, 5, 5);
            ((Command_Action)terminal.GetGizmos().First()).action();
            var window = Find.WindowStack.Windows.OfType<Window_StorageTerminal>().Single();
            World.Draw(window);
            List<string> Names() => UIRecord.Drawn.Where(d => d.Text == "Steel" || d.Text == "Dye").Select(d => d.Text).ToList();
            Assert.Equal(new[] { "Steel", "Dye" }, Names());
            World.Click(window, "Sort: quantity   ↓");
            World.Click(Find.WindowStack.Windows.OfType<FloatMenu>().Single(), "Sort: name");
            World.Draw(window);
            Assert.Equal(new[] { "Steel", "Dye" }, Names());
            // Picking the current mode again flips it to ascending.
            World.Click(window, "Sort: name   ↓");
            World.Click(Find.WindowStack.Windows.OfType<FloatMenu>().Single(), "Sort: name");
            World.Draw(window);
            Assert.Equal(new[] { "Dye", "Steel" }, Names());

            UIRecord.PendingTyped = "dy";
            World.Draw(window);
            World.Draw(window);
            Assert.DoesNotContain(UIRecord.Drawn, d => d.Text == "Steel");
            UIRecord.PendingTyped = "";
            World.Click(window, "☆");
            Assert.True(SN_FavoritesComponent.Instance.IsFavorite(World.Def("Dye")));

            World.Click(window, "Steel");
            World.Click(window, "Stack (75)");
            UIRecord.Messages.Clear();
            World.Click(window, "Take");
            Assert.Contains("Dropped 50 Steel beside the terminal.", UIRecord.Messages);
            Thing dropped = w.Map.listerThings.ThingsOfDef(World.Def("Steel")).Single();
            Assert.False(terminal.OccupiedRect().Contains(dropped.Position));
        }

        [Fact]
        public void R6_SettingsWindowChangesPriorityFiltersAndAnimals()
        {
            var w = new World();
            var (terminal, _) = w.Network();
            ((Command_Action)terminal.GetGizmos().ElementAt(1)).action();
            var window = Find.WindowStack.Windows.OfType<Window_TerminalSettings>().Single();
            World.Click(window, "Priority: Important");
            World.Click(Find.WindowStack.Windows.OfType<FloatMenu>().Single(), "Critical");
            Assert.Equal(StoragePriority.Critical, terminal.GetStoreSettings().Priority);
            World.Click(window, "Animals may use this terminal: off");
            Assert.True(terminal.allowAnimals);
            World.Click(window, "Foods: on");
            Assert.False(terminal.GetStoreSettings().filter.Allows(World.Def("MealSimple")));
            Assert.True(terminal.GetStoreSettings().filter.Allows(World.Def("Steel")));
        }

        [Fact]
        public void R7_ColonistFindsNetworkItemsAndTheyAreWithdrawnWhenTheJobStarts()
        {
            var w = new World();
            var (terminal, server) = w.Network();
            foreach (var (def, n) in new[] { ("Steel", 50), ("MealSimple", 5), ("MedicineIndustrial", 4), ("Beer", 3), ("Dye", 10) })
                w.Make(def, n, 5, 5);
            Pawn p = w.Colonist;
            p.drugs = new Pawn_DrugPolicyTracker { CurrentPolicy = new DrugPolicy() };
            p.drugs.CurrentPolicy.entries.Add(new DrugPolicyEntry { drug = World.Def("Beer"), allowedForJoy = true });

            Thing steel = GenClosest.ClosestThingReachable(p.Position, w.Map, ThingRequest.ForDef(World.Def("Steel")), PathEndMode.Touch, TraverseParms.For(p));
            Assert.Same(server, steel.ParentHolder);
            p.jobs.StartJob(JobMaker.MakeJob(JobDefOf.HaulToContainer, steel));
            Assert.True(p.CurJob.targetA.Thing.Spawned);
            Assert.Equal(0, server.GetTotalByDef(World.Def("Steel")));

            FoodUtility.TryFindBestFoodSourceFor(p, p, false, out Thing food, out _);
            Assert.Equal("MealSimple", food.def.defName);
            p.jobs.StartJob(JobMaker.MakeJob(JobDefOf.Ingest, food));
            Assert.True(p.CurJob.targetA.Thing.Spawned);
            p.injuries = 2;
            Assert.Equal("MedicineIndustrial", HealthAIUtility.FindBestMedicine(p, p).def.defName);
            Assert.Equal("Beer", new JoyGiver_TakeDrug().BestIngestItem(p, null).def.defName);
            var joy = new List<Thing>();
            new JoyGiver { def = new JoyGiverDef { thingDefs = { World.Def("Beer") } } }.GetSearchSet(p, joy);
            Assert.NotEmpty(joy);
            Assert.Single(PaintUtility.FindNearbyDyes(p, false));
        }

        [Fact]
        public void R8_CountersSeeWhatTheNetworkHolds()
        {
            var w = new World();
            var (_, server) = w.Network();
            w.Make("Steel", 50, 5, 5);
            ThingDef steel = World.Def("Steel");
            w.Map.resourceCounter.UpdateResourceCounts();
            Assert.Equal(50, w.Map.resourceCounter.GetCount(steel));
            Assert.True(w.Map.itemAvailability.ThingsAvailableAnywhere(steel, 50, w.Colonist));
            Assert.Equal(50, new RecipeWorkerCounter().CountValidThings(server.InnerContainer, new Bill_Production(), steel));
            var recipe = new RecipeDef();
            var ing = new IngredientCount { count = 10 };
            ing.filter.SetAllow(steel, true);
            recipe.ingredients.Add(ing);
            Assert.Empty(recipe.PotentiallyMissingIngredients(w.Colonist, w.Map));
            var designator = new Designator_Build(SN_DefOf.SN_Cable);
            designator.ProcessInput(null);
            Assert.Contains(steel, designator.stuffOptions);
        }

        [Fact]
        public void R9_FrameGetsItsMaterialsFromTheNetwork()
        {
            var w = new World();
            w.Network();
            w.Make("Steel", 50, 5, 5);
            var frame = (Frame)ThingMaker.MakeThing(new ThingDef { defName = "Frame_SN_Cable", thingClass = typeof(Frame), category = ThingCategory.Building });
            frame.entityToBuild = SN_DefOf.SN_Cable;
            GenSpawn.Spawn(frame, new IntVec3(3, 0, 3), w.Map);
            Job job = new WorkGiver_ConstructDeliverResourcesToFrames().JobOnThing(w.Colonist, frame);
            w.Colonist.jobs.StartJob(job);
            Assert.True(job.targetA.Thing.Spawned);
            Assert.Equal(1, job.targetA.Thing.stackCount);
        }

        [Fact]
        public void R10_PoweredBeaconMakesNetworkItemsSellableAndCaravanReady()
        {
            var w = new World();
            var (_, server) = w.Network();
            var beacon = (Building_StorageTradeBeacon)w.Make("SN_TradeBeacon", 1, 5, 6);
            w.Tick();
            w.Make("Steel", 50, 5, 5);
            Thing stored = server.InnerContainer[0];
            Assert.True(TradeDeal.InSellablePosition(stored, out _));
            Assert.Contains(stored, TradeUtility.AllLaunchableThingsForTrade(w.Map));
            Assert.Contains(stored, CaravanFormingUtility.AllReachableColonyItems(w.Map));
            Pawn trader = (Pawn)w.Make("Human", 1, 2, 2);
            Assert.Contains(stored, trader.trader.ColonyThingsWillingToBuy(w.Colonist));

            beacon.GetComp<CompPowerTrader>().PowerOn = false;
            Assert.False(TradeDeal.InSellablePosition(stored, out _));
            Assert.DoesNotContain(stored, TradeUtility.AllLaunchableThingsForTrade(w.Map));
        }

        [Fact]
        public void R11_SaveAndLoadKeepSettingsContentsAndFavourites()
        {
            var w = new World();
            var (terminal, server) = w.Network();
            w.Make("Steel", 50, 5, 5);
            terminal.allowAnimals = true;
            terminal.GetStoreSettings().Priority = StoragePriority.Critical;
            SN_FavoritesComponent.Instance.Toggle(World.Def("Steel"));
            Thing taken = StorageNetworkMod.SpawnFromTerminalForPawn(terminal, World.Def("Steel"), null, 5, w.Colonist, JobDefOf.HaulToContainer);
            Assert.Same(w.Colonist, w.Map.physicalInteractionReservationManager.FirstReserverOf(taken));

            Scribe.mode = LoadSaveMode.Saving;
            w.Map.ExposeData();
            Assert.Null(w.Map.physicalInteractionReservationManager.FirstReserverOf(taken));
            var saved = new Dictionary<object, Dictionary<string, object>>();
            foreach (IExposable x in new IExposable[] { terminal, server, SN_FavoritesComponent.Instance })
            {
                SaveStore.Current = saved[x] = new Dictionary<string, object>();
                x.ExposeData();
            }
            var game = new World();
            var loaded = new List<IExposable> { ThingMaker.MakeThing(terminal.def), ThingMaker.MakeThing(server.def), SN_FavoritesComponent.Instance };
            var keys = saved.Keys.ToList();
            for (int i = 0; i < 3; i++)
            {
                SaveStore.Current = saved[keys[i]];
                Scribe.mode = LoadSaveMode.LoadingVars; loaded[i].ExposeData();
                Scribe.mode = LoadSaveMode.PostLoadInit; loaded[i].ExposeData();
            }
            Scribe.mode = LoadSaveMode.Inactive;
            var t2 = (Building_StorageTerminal)loaded[0];
            var s2 = (Building_StorageServer)loaded[1];
            Assert.True(t2.allowAnimals);
            Assert.Equal(StoragePriority.Critical, t2.GetStoreSettings().Priority);
            Assert.Equal(45, s2.GetTotalCount());
            Assert.Same(s2, s2.InnerContainer[0].ParentHolder);
            Assert.True(SN_FavoritesComponent.Instance.IsFavorite(World.Def("Steel")));
        }

        [Fact]
        public void R12_GodModeDevGizmosRun()
        {
            var w = new World();
            var terminal = (Building_StorageTerminal)w.Make("SN_StorageTerminal", 1, 5, 5);
            DebugSettings.godMode = true;
            try
            {
                var gizmos = terminal.GetGizmos().Cast<Command_Action>().ToList();
                Assert.Equal(9, gizmos.Count);
                gizmos[2].action();
                Assert.Equal(500, terminal.GetTotalByDef(World.Def("Steel")));
                int lines = Log.Lines.Count;
                gizmos[3].action();
                Assert.Contains("  [0] steel ×500", Log.Lines.Skip(lines));
                gizmos[6].action();
                Assert.True(Profiler.Enabled);
                terminal.GetTotalCount();
                gizmos[7].action();
                gizmos[6].action();
            }
            finally { DebugSettings.godMode = false; Profiler.Enabled = false; }
        }
    }
}

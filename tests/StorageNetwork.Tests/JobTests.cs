/*
 * Exercises the mod end to end in two styles: typing commands into the host's Program and checking
 * what it prints, and building a World in code and calling game methods on it directly. Host swaps
 * Console.Out for a StringWriter around Program.Run, so a test can assert on the text a run of
 * commands produced. The constructor loads the mod (only once per run, through ModLoad's Lazy) and
 * restarts the host before every test. Both styles touch global state such as Program.map,
 * Find.WindowStack and SN_FavoritesComponent.Instance, so the tests rely on the assembly-wide
 * setting in World.cs that turns off parallel test runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;
using Xunit;

namespace StorageNetwork.Tests
{
    /// <summary>One test per job of the RimWorld host.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets a freshly started host,
        /// while ModLoad.Ensure loads the mod only the first time.
        /// </summary>
        public JobTests() { ModLoad.Ensure(); Program.Start(); }

        /// <summary>Runs typed commands in the RimWorld host and returns what it printed.</summary>
        internal static string Host(params string[] lines)
        {
            // Console.Out is shared by the whole process, so the previous writer is kept and
            // restored in the finally block; without that, a command that throws would leave every
            // later test printing into this buffer.
            TextWriter was = Console.Out;
            var printed = new StringWriter();
            Console.SetOut(printed);
            try { foreach (string l in lines) Program.Run(l); }
            finally { Console.SetOut(was); }
            // All output from every command comes back as one string, which is why the assertions
            // look for fragments with Contains rather than whole lines.
            return printed.ToString();
        }

        [Fact]
        public void NetworkFormsSplitsAndTheInspectTextFollows()
        {
            // The five buildings sit in a row at z=5 and the cables at x=6 and x=8 join them. The
            // tick runs before the selection, as World.Network also ticks before it uses a
            // network.
            string o = Host("place SN_StorageTerminal 5 5", "place SN_Cable 6 5", "place SN_Server_Small 7 5", "place SN_Cable 8 5",
                "place SN_FoodServer 9 5", "tick", "select 7 5");
            // The small server and the food server are both counted, giving 2 servers.
            Assert.Contains("Network #1: 1 terminals, 2 servers", o);
            Assert.Contains("overlay: 8 cable planes, drawn=True", Host("overlay SN_Cable"));
            // Removing the cable at (8,5) cuts the food server off, so after the next tick the
            // same network reports only one server.
            o = Host("remove 8 5", "tick", "select 7 5");
            Assert.Contains("Network #1: 1 terminals, 1 servers", o);
            // The terminal's first gizmo is its settings command; the settings and load tests open
            // it with "gizmo 1".
            Assert.Contains("gizmo 1: Terminal settings", Host("select 5 5"));
        }

        [Fact]
        public void HaulingThroughTheTerminalStoresUpToCapacityAndFilter()
        {
            var w = new World();
            var (terminal, server) = w.Network("SN_FoodServer");
            Thing meal = w.Make("MealSimple", 5, 12, 12);
            // StoragePriority.Unstored treats the meal as not stored at all, so any storage that
            // accepts it counts as better; the food server accepts meals, so the terminal is
            // returned as the destination.
            Assert.True(StoreUtility.TryFindBestBetterStorageFor(meal, w.Colonist, w.Map, StoragePriority.Unstored, Faction.OfPlayer, out IntVec3 cell, out IHaulDestination dest));
            Assert.Same(terminal, dest);
            // The meal is despawned and spawned again on the returned cell to act as a finished
            // haul, and the terminal passes all 5 on to the server.
            meal.DeSpawn();
            GenSpawn.Spawn(meal, cell, w.Map);
            Assert.Equal(5, server.GetTotalByDef(World.Def("MealSimple")));

            // The food server's filter refuses steel, so the terminal ejects it beside itself.
            Thing steel = w.Make("Steel", 10, 5, 5);
            // Steel spawned on the terminal's cell (5,5) is refused by the food server, so it
            // stays spawned but is moved off that cell, and the server's steel count stays 0.
            Assert.True(steel.Spawned);
            Assert.NotEqual(new IntVec3(5, 0, 5), steel.Position);
            Assert.Equal(0, server.GetTotalByDef(World.Def("Steel")));
        }

        [Fact]
        public void ServerReportsPowerOverheatsRefusesDeconstructionAndKeepsFoodFresh()
        {
            // Five meals are dropped on the terminal's cell and then 250 ticks pass while the
            // server is powered.
            Host("place SN_StorageTerminal 5 5", "place SN_Cable 6 5", "place SN_FoodServer 7 5", "tick",
                "item MealSimple 5 5 5", "tick 250");
            // Stored meals in a powered server still show rot 0 after those ticks.
            Assert.Contains("Simple meal x5: rot 0", Host("rot 7 5"));
            // Carriage returns are stripped so this two-line check matches whether the inspect
            // text uses \n or \r\n line endings; one stack of 5 meals fills 1 of 40 slots.
            Assert.Contains("Capacity: 1 / 40 stacks (5 items)\nPowered", Host("select 7 5").Replace("\r", ""));
            // Deconstruction is refused while the server still holds the meal stack.
            Assert.Contains("refused: The server still holds 1 stacks", Host("remove 7 5"));
            Assert.Contains("No power: stored items are unavailable", Host("power 7 5 off", "select 7 5"));
            // With the power off for another 250 ticks the meals are no longer at rot 0, so
            // freshness depends on power.
            Assert.DoesNotContain("rot 0", Host("tick 250", "rot 7 5"));
            // Power comes back but a temperature of 120 shuts the server down after 250 ticks.
            Assert.Contains("Overheated: shut down", Host("power 7 5 on", "temp 120", "tick 250", "select 7 5"));
        }

        [Fact]
        public void TerminalWindowListsSortsFavouritesAndTakesAStack()
        {
            var w = new World();
            var (terminal, _) = w.Network();
            w.Make("Steel", 50, 5, 5);
            w.Make("Dye", 10, 5, 5);
            ((Command_Action)terminal.GetGizmos().First()).action();
            var window = Find.WindowStack.Windows.OfType<Window_StorageTerminal>().Single();
            World.Draw(window);
            // Names keeps only the Steel and Dye labels, in the order UIRecord recorded them.
            List<string> Names() => UIRecord.Drawn.Where(d => d.Text == "Steel" || d.Text == "Dye").Select(d => d.Text).ToList();
            // Default sort is quantity, descending, so 50 Steel is listed before 10 Dye.
            Assert.Equal(new[] { "Steel", "Dye" }, Names());
            World.Click(window, "Sort: quantity   ↓");
            World.Click(Find.WindowStack.Windows.OfType<FloatMenu>().Single(), "Sort: name");
            World.Draw(window);
            // Name sort also starts descending, so Steel still comes before Dye.
            Assert.Equal(new[] { "Steel", "Dye" }, Names());
            // Picking the current mode again flips it to ascending.
            World.Click(window, "Sort: name   ↓");
            World.Click(Find.WindowStack.Windows.OfType<FloatMenu>().Single(), "Sort: name");
            World.Draw(window);
            // Ascending by name now puts Dye before Steel.
            Assert.Equal(new[] { "Dye", "Steel" }, Names());

            // Search text goes in through UIRecord.PendingTyped rather than a click; "dy" matches
            // Dye but not Steel.
            UIRecord.PendingTyped = "dy";
            World.Draw(window);
            World.Draw(window);
            Assert.DoesNotContain(UIRecord.Drawn, d => d.Text == "Steel");
            // Clearing the search brings both rows back. Click presses the first drawn match, and
            // with ascending name order Dye's row comes first, so its star is the one pressed.
            UIRecord.PendingTyped = "";
            World.Click(window, "☆");
            Assert.True(SN_FavoritesComponent.Instance.IsFavorite(World.Def("Dye")));

            World.Click(window, "Steel");
            // "Stack (75)" asks for a full stack, but the network holds only 50 steel, so Take
            // drops 50.
            World.Click(window, "Stack (75)");
            // Messages are cleared just before Take so the assertion sees only what Take reported.
            UIRecord.Messages.Clear();
            World.Click(window, "Take");
            Assert.Contains("Dropped 50 Steel beside the terminal.", UIRecord.Messages);
            Thing dropped = w.Map.listerThings.ThingsOfDef(World.Def("Steel")).Single();
            // The dropped steel lands outside the terminal's footprint.
            Assert.False(terminal.OccupiedRect().Contains(dropped.Position));
        }

        [Fact]
        public void SettingsWindowChangesPriorityFiltersAndAnimals()
        {
            Host("place SN_StorageTerminal 5 5", "place SN_Cable 6 5", "place SN_Server_Small 7 5", "tick", "item Dye 10 5 5");
            // With default settings the dog finds nothing to haul to the terminal.
            Assert.Contains("found nothing", Host("find Dye Rex"));
            // The clicks run in order in the settings window: the priority button opens a list
            // where Critical is chosen, then animals are allowed and Foods is turned off.
            string o = Host("select 5 5", "gizmo 1", "click Priority: Important", "click Critical", "click Animals may use", "click Foods: on");
            Assert.Contains("Button: Priority: Critical", o);
            Assert.Contains("Checkbox: Foods: off", o);
            // close shuts the settings window before the dog searches again; this time it starts
            // hauling the dye.
            Assert.Contains("Rex starts HaulToCell on Dye x10", Host("close", "find Dye Rex"));
        }

        [Fact]
        public void ColonistFindsTheNearestNetworkItemsAndJobsWithdrawTheirCount()
        {
            // A second steel stack lies at (28,28), away from the network, so the later steel
            // search must choose the network's 50 over it.
            Host("place SN_StorageTerminal 5 5", "place SN_Cable 6 5", "place SN_Server_Small 7 5", "tick", "item Steel 28 28 28");
            foreach (var (def, n) in new[] { ("Steel", 50), ("MealSimple", 5), ("MedicineIndustrial", 4), ("Beer", 3), ("Dye", 10) })
                Host($"item {def} {n} 5 5");
            var server = Program.map.listerThings.AllThings.OfType<Building_StorageServer>().Single();
            int Held(string def) => server.GetTotalByDef(World.Def(def));
            Assert.Contains("found Steel x50 held in", Host("find Steel"));
            // One meal is taken out and dropped at (4,0,5) beside the terminal for the colonist to
            // eat, leaving 4 of 5.
            Assert.Contains("Alice starts Ingest on Simple meal lying at (4, 0, 5), count 1", Host("find food"));
            Assert.Equal(4, Held("MealSimple"));
            // Medicine is withdrawn two at a time, so 4 stored become 2.
            Assert.Contains("count 2", Host("find medicine"));
            Assert.Equal(2, Held("MedicineIndustrial"));
            // Beer answers both the drug search and the joy search.
            Assert.Contains("found Beer", Host("find drug"));
            Assert.Contains("found Beer", Host("find joy"));
            Assert.Contains("found Dye x10 held in", Host("find dye"));
            // With Best care the candidate list puts ground medicine before network medicine, two
            // of each; the herbal medicine dropped first goes into the network.
            Assert.Contains("care Best; candidates in order: Medicine x2 (ground), Medicine x2 (network)", Host("item MedicineHerbal 5 5 5", "surgery Best"));
            // HerbalOrWorse picks one of the five herbal medicine.
            Assert.Contains("chosen: 1 of Herbal medicine x5", Host("surgery HerbalOrWorse"));
        }

        [Fact]
        public void CountersSeeWhatTheNetworkHolds()
        {
            var w = new World();
            var (_, server) = w.Network();
            w.Make("Steel", 50, 5, 5);
            ThingDef steel = World.Def("Steel");
            // The resource counter is refreshed by hand so its count is taken while the 50 steel
            // is held in the server.
            w.Map.resourceCounter.UpdateResourceCounts();
            Assert.Equal(50, w.Map.resourceCounter.GetCount(steel));
            Assert.True(w.Map.itemAvailability.ThingsAvailableAnywhere(steel, 50, w.Colonist));
            // Counting straight from the server's InnerContainer finds all 50 for a bill.
            Assert.Equal(50, new RecipeWorkerCounter().CountValidThings(server.InnerContainer, new Bill_Production(), steel));
            var recipe = new RecipeDef();
            var ing = new IngredientCount { count = 10 };
            ing.filter.SetAllow(steel, true);
            recipe.ingredients.Add(ing);
            // A recipe that needs 10 steel reports nothing missing, because the 50 stored steel
            // counts.
            Assert.Empty(recipe.PotentiallyMissingIngredients(w.Colonist, w.Map));
            var designator = new Designator_Build(SN_DefOf.SN_Cable);
            designator.ProcessInput(null);
            // Building cable offers steel as its material while that steel is stored in the
            // network.
            Assert.Contains(steel, designator.stuffOptions);
        }

        [Fact]
        public void FrameGetsItsMaterialsFromTheNetwork()
        {
            var w = new World();
            w.Network();
            w.Make("Steel", 50, 5, 5);
            // A frame def is made on the spot with the Frame class so the frame can be spawned to
            // build SN_Cable.
            var frame = (Frame)ThingMaker.MakeThing(new ThingDef { defName = "Frame_SN_Cable", thingClass = typeof(Frame), category = ThingCategory.Building });
            frame.entityToBuild = SN_DefOf.SN_Cable;
            GenSpawn.Spawn(frame, new IntVec3(3, 0, 3), w.Map);
            // The delivery work giver chooses the network's steel. Once the job starts, its target
            // is a spawned item of stack 1 rather than the stored 50.
            Job job = new WorkGiver_ConstructDeliverResourcesToFrames().JobOnThing(w.Colonist, frame);
            w.Colonist.jobs.StartJob(job);
            Assert.True(job.targetA.Thing.Spawned);
            Assert.Equal(1, job.targetA.Thing.stackCount);
        }

        [Fact]
        public void PoweredBeaconMakesNetworkItemsSellableAndCaravanReady()
        {
            var w = new World();
            var (_, server) = w.Network();
            var beacon = (Building_StorageTradeBeacon)w.Make("SN_TradeBeacon", 1, 5, 6);
            w.Tick();
            w.Make("Steel", 50, 5, 5);
            // The 50 steel is the only stored stack, so InnerContainer[0] is that Thing itself.
            Thing stored = server.InnerContainer[0];
            Assert.True(TradeDeal.InSellablePosition(stored, out _));
            Assert.Contains(stored, TradeUtility.AllLaunchableThingsForTrade(w.Map));
            Assert.Contains(stored, CaravanFormingUtility.AllReachableColonyItems(w.Map));
            Pawn trader = (Pawn)w.Make("Human", 1, 2, 2);
            // A spawned Human acts as the trader; the stored steel is among the colony things it
            // will buy.
            Assert.Contains(stored, trader.trader.ColonyThingsWillingToBuy(w.Colonist));

            // Switching off the beacon's power alone takes the stored steel out of the sellable
            // and launchable sets.
            beacon.GetComp<CompPowerTrader>().PowerOn = false;
            Assert.False(TradeDeal.InSellablePosition(stored, out _));
            Assert.DoesNotContain(stored, TradeUtility.AllLaunchableThingsForTrade(w.Map));
        }

        [Fact]
        public void LoadRestoresWhatWasSavedAndReleasesReservations()
        {
            // Priority is set to Critical and animals are allowed before saving, so load can be
            // checked against these values.
            Host("place SN_StorageTerminal 5 5", "place SN_Cable 6 5", "place SN_Server_Small 7 5", "tick", "item Steel 75 5 5", "item Steel 9 5 5",
                "select 5 5", "gizmo 1", "click Priority: Important", "click Critical", "click Animals may use", "close");
            SN_FavoritesComponent.Instance.Toggle(World.Def("Steel"));
            Host("find Steel");
            // The steel search starts a job whose target is a stack taken out of the network; the
            // colonist is its reserver.
            Thing taken = Program.colonist.CurJob.targetA.Thing;
            Assert.Same(Program.colonist, Program.map.physicalInteractionReservationManager.FirstReserverOf(taken));
            Host("save");
            // Saving clears that physical-interaction reservation.
            Assert.Null(Program.map.physicalInteractionReservationManager.FirstReserverOf(taken));
            // Everything changed after the save (20 more steel, Low priority, the favourite
            // toggled off) must be undone by load.
            Host("item Steel 20 5 5", "select 5 5", "gizmo 1", "click Priority: Critical", "click Low", "close");
            SN_FavoritesComponent.Instance.Toggle(World.Def("Steel"));
            string o = Host("load", "tick", "select 5 5", "gizmo 1");
            // After load the network again holds the saved 1 stack of 9 items, so the 20 added
            // later are gone.
            Assert.Contains("Network contents: 1 stacks, 9 items", o);
            Assert.Contains("Button: Priority: Critical", o);
            Assert.Contains("Checkbox: Animals may use this terminal: on", o);
            Assert.True(SN_FavoritesComponent.Instance.IsFavorite(World.Def("Steel")));
            // The only steel left on the map is the 75 stack that was taken out before saving.
            Assert.Equal(75, Program.map.listerThings.ThingsOfDef(World.Def("Steel")).Single().stackCount);
        }

        [Fact]
        public void GodModeDevGizmosRun()
        {
            var w = new World();
            // The terminal is placed with no cable or server, so the dev gizmos run on a terminal
            // outside any network.
            var terminal = (Building_StorageTerminal)w.Make("SN_StorageTerminal", 1, 5, 5);
            // godMode and the profiler are global; the finally block resets both so later tests
            // see the normal gizmo set.
            DebugSettings.godMode = true;
            try
            {
                var gizmos = terminal.GetGizmos().Cast<Command_Action>().ToList();
                Assert.Equal(9, gizmos.Count);
                // The third gizmo puts 500 steel into the terminal.
                gizmos[2].action();
                Assert.Equal(500, terminal.GetTotalByDef(World.Def("Steel")));
                // The log length is recorded first so only lines written by the fourth gizmo are
                // searched.
                int lines = Log.Lines.Count;
                gizmos[3].action();
                Assert.Contains("  [0] steel ×500", Log.Lines.Skip(lines));
                // The seventh gizmo turns the profiler on; GetTotalCount runs under it before the
                // eighth and then the seventh gizmo are pressed.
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

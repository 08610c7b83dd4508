/*
 * Checks one rule at a time. Most tests build a World in code and call the storing, withdrawing,
 * access and damage methods directly; two drive the host's typed commands instead. Every test
 * builds its own network with World.Network or "place" commands, and MakeItem creates unspawned
 * items, so an item reaches the network only through the call being tested.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace StorageNetwork.Tests
{
    /// <summary>The rules the RimWorld jobs rest on: storing, withdrawing, terminal access and damage.</summary>
    public class RuleTests
    {
        [Fact]
        public void AServerRefusesWhatItsStorageTabNoLongerAllows()
        {
            // These host tests do not go through JobTests' constructor, so each one loads the mod
            // and restarts the host itself.
            ModLoad.Ensure();
            Program.Start();
            // The selected server's storage tab is set to refuse steel before five steel are
            // dropped away from the network at (12,12).
            JobTests.Host("place SN_StorageTerminal 5 5", "place SN_Cable 6 5", "place SN_Server_Small 7 5", "tick", "select 7 5", "allow Steel off", "item Steel 5 12 12");
            // With steel refused, no haul happens in 60 ticks.
            Assert.DoesNotContain("hauls", JobTests.Host("tick 60"));
            // Allowing Resources on the server lets the colonist haul the steel through the
            // terminal into the server.
            Assert.Contains("Alice hauls Steel x5 to storage terminal at (5, 0, 5); it ends in the small storage server",
                JobTests.Host("select 7 5", "allow Resources on", "tick 60"));
            // The terminal has no storage tab of its own, so allow on it is refused.
            Assert.Contains("has no storage tab", JobTests.Host("select 5 5", "allow Steel off"));
        }

        [Fact]
        public void NetworkFoodAndDrugsPassTheChecksVanillaMakes()
        {
            ModLoad.Ensure();
            Program.Start();
            // The single meal at (4,4) lies on the ground outside the network.
            JobTests.Host("place SN_StorageTerminal 5 5", "place SN_Cable 6 5", "place SN_Server_Small 7 5", "tick", "item MealSimple 5 5 5", "item Beer 3 5 5", "item MealSimple 1 4 4");
            var server = Program.map.listerThings.AllThings.OfType<Building_StorageServer>().Single();
            ((ThingWithComps)new IntVec3(4, 0, 4).GetThingList(Program.map).Single()).GetComp<CompRottable>().RotProgress = 1000f;
            Assert.DoesNotContain("(4, 0, 4)", JobTests.Host("find food"));
            Assert.Equal(4, server.GetTotalByDef(World.Def("MealSimple")));

            Thing beer = server.InnerContainer.First(t => t.def.defName == "Beer");
            // Forbidden network beer is not offered as a drug.
            ForbidUtility.Forbidden.Add(beer);
            Assert.Contains("found nothing", JobTests.Host("find drug"));
            ForbidUtility.Forbidden.Clear();
            // After the forbid is cleared, beer reserved by the dog is also skipped.
            Program.map.reservationManager.Reserve(Program.dog, null, beer);
            Assert.Contains("found nothing", JobTests.Host("find drug"));
        }

        [Fact]
        public void StoringFillsTheHigherPriorityServerAndStopsAtCapacity()
        {
            var w = new World();
            var (terminal, small) = w.Network();
            var large = (Building_StorageServer)w.Make("SN_Server_Large", 1, 8, 5);
            w.Tick();
            // Set to Critical, the large server gets the 10 steel ahead of the small one.
            large.GetStoreSettings().Priority = StoragePriority.Critical;
            StorageNetwork net = terminal.Network;
            Assert.True(net.TryStore(MakeItem("Steel", 10)));
            Assert.Equal(10, large.GetTotalByDef(World.Def("Steel")));

            // A full server takes only what merges into its stacks.
            large.GetComp<CompPowerTrader>().PowerOn = false;
            for (int i = 0; i < 19; i++) Assert.True(net.TryStore(MakeItem("Beer", 25)));
            Assert.True(net.TryStore(MakeItem("Dye", 5)));
            Assert.True(small.IsFull);
            // 70 more dye still fit because they merge into the dye stack already held, while one
            // more dye after that does not.
            Assert.True(net.TryStore(MakeItem("Dye", 70)));
            Assert.False(net.TryStore(MakeItem("Dye", 1)));
        }

        static Thing MakeItem(string def, int count, bool stackLimitFill = false)
        {
            Thing t = ThingMaker.MakeThing(World.Def(def));
            // With stackLimitFill the count argument is ignored and the def's stack limit is used;
            // the item is returned unspawned.
            t.stackCount = stackLimitFill ? t.def.stackLimit : count;
            return t;
        }

        [Fact]
        public void WithdrawingSplitsStacksAndSkipsOtherStuff()
        {
            var w = new World();
            var (terminal, server) = w.Network();
            server.TryAcceptItem(MakeItem("Steel", 30));
            server.TryAcceptItem(MakeItem("Steel", 75, stackLimitFill: true));
            var results = new List<Thing>();
            // The full stack here holds 75 steel: 30 + 75 = 105 stored, 105 − 80 = 25 remain, and
            // the 80 arrive as two Things.
            Assert.Equal(80, terminal.WithdrawInto(World.Def("Steel"), null, 80, results));
            Assert.Equal(25, server.GetTotalByDef(World.Def("Steel")));
            Assert.Equal(2, results.Count);
            Thing carried = terminal.WithdrawForCarrier(World.Def("Steel"), World.Def("Steel"), 10);
            // Asking for steel whose stuff is Steel matches none of the stored steel, so nothing
            // is carried.
            Assert.Null(carried);
            server.GetComp<CompPowerTrader>().PowerOn = false;
            // An unpowered server makes the withdrawal return null even with no stuff filter.
            Assert.Null(terminal.WithdrawForCarrier(World.Def("Steel"), null, 10));
        }

        [Fact]
        public void TerminalAccessFollowsFactionAnimalsAndTheNetworkFilters()
        {
            var w = new World();
            var (terminal, server) = w.Network("SN_FoodServer");
            Pawn dog = (Pawn)ThingMaker.MakeThing(World.Def("Husky"));
            dog.SetFaction(Faction.OfPlayer);
            // A player-faction dog is refused until the terminal's allowAnimals is set.
            Assert.False(StorageNetworkMod.CanPawnUseTerminal(terminal, dog));
            terminal.allowAnimals = true;
            Assert.True(StorageNetworkMod.CanPawnUseTerminal(terminal, dog));
            // A Human with no faction set is refused.
            Assert.False(StorageNetworkMod.CanPawnUseTerminal(terminal, (Pawn)ThingMaker.MakeThing(World.Def("Human"))));

            // The terminal's settings answer with the network's servers' filters.
            Assert.True(terminal.GetStoreSettings().AllowedToAccept(World.Def("MealSimple")));
            Assert.False(terminal.GetStoreSettings().AllowedToAccept(World.Def("Steel")));
            // Destroying the cable at (6,5) cuts the food server off; after a tick the terminal
            // accepts not even a meal.
            new IntVec3(6, 0, 5).GetThingList(w.Map).First().Destroy();
            w.Tick();
            Assert.False(terminal.GetStoreSettings().AllowedToAccept(MakeItem("MealSimple", 1)));
        }

        [Fact]
        public void ServersTakeDamageOnlyFromPawnsAndEmptyOnesCanBeDeconstructed()
        {
            var w = new World();
            var (_, server) = w.Network();
            server.TakeDamage(new DamageInfo(10f, null));
            // Damage with no instigator leaves the server at 100 HP, and damage from the colonist
            // costs the full 10.
            Assert.Equal(100, server.HitPoints);
            server.TakeDamage(new DamageInfo(10f, w.Colonist));
            Assert.Equal(90, server.HitPoints);
            Assert.True(server.DeconstructibleBy(Faction.OfPlayer).Accepted);
        }
    }
}

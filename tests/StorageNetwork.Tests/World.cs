/*
 * Gives code-level tests a fresh game and a 20×20 map with the mod's game and map components
 * added, plus helpers to spawn things, run ticks, build a standard network and draw or click
 * windows. The assembly attribute turns off parallel test runs because Current.Game, Find and
 * UIRecord are shared by every test.
 */
using System;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageNetwork.Tests
{
    /// <summary>A fresh game and map after the mod has loaded, joined as the game joins it.</summary>
    public class World
    {
        public readonly Map Map = new Map(20, 20);
        public readonly Pawn Colonist;

        public World()
        {
            ModLoad.Ensure();
            // Each World replaces Current.Game and clears the window stack and the forbidden set,
            // so nothing from an earlier test leaks into this one.
            Current.Game = new Game();
            Current.Game.components.Add(new SN_FavoritesComponent(Current.Game));
            Map.components.Add(new StorageNetworkManager(Map));
            Current.Game.Maps.Add(Map);
            Current.Game.CurrentMap = Map;
            Find.WindowStack.Windows.Clear();
            ForbidUtility.Forbidden.Clear();
            // The colonist is spawned at (1,1), away from the network World.Network builds at z=5.
            Colonist = (Pawn)Make("Human", 1, 1, 1);
        }

        public static ThingDef Def(string name) => DefDatabase<ThingDef>.GetNamed(name);

        public Thing Make(string def, int count, int x, int z)
        {
            Thing t = ThingMaker.MakeThing(Def(def));
            t.stackCount = count;
            // Anything that is not an item, such as buildings and pawns, is given to the player
            // faction.
            if (t.def.category != ThingCategory.Item) t.SetFaction(Faction.OfPlayer);
            return GenSpawn.Spawn(t, new IntVec3(x, 0, z), Map);
        }

        public void Tick(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                // Each tick moves the game clock on by one and then runs every map component's
                // tick, which includes the StorageNetworkManager added in the constructor.
                Find.TickManager.TicksGame++;
                foreach (MapComponent c in Map.components) c.MapComponentTick();
            }
        }

        /// <summary>Terminal at (5,5), cable at (6,5), small server at (7,5), network built.</summary>
        public (Building_StorageTerminal terminal, Building_StorageServer server) Network(string server = "SN_Server_Small")
        {
            var terminal = (Building_StorageTerminal)Make("SN_StorageTerminal", 1, 5, 5);
            Make("SN_Cable", 1, 6, 5);
            var s = (Building_StorageServer)Make(server, 1, 7, 5);
            Tick();
            return (terminal, s);
        }

        public static void Draw(Window w)
        {
            UIRecord.BeginFrame();
            // The contents rect is the window's initial size less 36 on each axis.
            w.DoWindowContents(new Rect(0f, 0f, w.InitialSize.x - 36f, w.InitialSize.y - 36f));
        }

        public static void Click(Window w, string text)
        {
            // Drawing first records where each label sits. First picks the earliest drawn match,
            // and the second draw shows the result of the click.
            Draw(w);
            DrawnItem item = UIRecord.Drawn.First(d => d.Text == text);
            UIRecord.ClickAt(item.Rect.center);
            Draw(w);
        }
    }
}

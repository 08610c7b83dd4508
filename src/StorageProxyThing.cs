/*
 * Represents network contents through an owning terminal and a saved count, and is kept off the
 * map. If it is spawned, it destroys itself right after setup. After loading, it does the same if
 * it turns out to be spawned.
 */
using RimWorld;
using Verse;

namespace StorageNetwork
{
    /// <summary>
    /// A virtual, aggregated view of the network contents, owned by a
    /// storage terminal. It is never meant to exist on a map: if it gets
    /// spawned, it destroys itself.
    /// </summary>
    public class StorageProxyThing : ThingWithComps
    {
        /// <summary>The Storage Terminal that owns this proxy.</summary>
        public Building_StorageTerminal sourceTerminal;

        /// <summary>
        /// Cached aggregate count snapshot.
        /// </summary>
        public int totalAvailable;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            // Base setup runs first, so the check that follows sees the spawned state.
            base.SpawnSetup(map, respawningAfterLoad);
            // Proxy must NEVER be on a map.
            if (Spawned) this.Destroy(DestroyMode.Vanish);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref sourceTerminal, "sourceTerminal");
            // Defaults to 0 when absent from the save.
            Scribe_Values.Look(ref totalAvailable, "totalAvailable", 0);
            // Runs only in the post-load pass, after references such as sourceTerminal are
            // resolved.
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (Spawned) this.Destroy(DestroyMode.Vanish);
            }
        }
    }
}

/*
 * ThingOwner used for server contents. Before every add or capacity query it copies the owning
 * server's MaxStacks into maxStacks, so capacity follows the server's current value. After each
 * add or remove it tells the server to invalidate its cached totals. Both hooks act only when the
 * owner is a Building_StorageServer; other owners get plain ThingOwner behaviour.
 */
using Verse;

namespace StorageNetwork
{
    // Container of a storage server: keeps maxStacks in sync with the server's
    // MaxStacks and invalidates the server's cached totals on add/remove.

    public class SN_ServerThingOwner : ThingOwner<Thing>
    {
        public SN_ServerThingOwner() { }
        public SN_ServerThingOwner(IThingHolder owner) : base(owner) { }
        /// <summary>
        /// LookMode.Deep makes the contents save in full with their owner.
        /// </summary>
        public SN_ServerThingOwner(IThingHolder owner, bool oneStackOnly)
            : base(owner, oneStackOnly, LookMode.Deep, true) { }
        public SN_ServerThingOwner(Building_StorageServer server, bool oneStackOnly = false)
            : base(server, oneStackOnly, LookMode.Deep, true) { }

        private void SyncMaxStacks()
        {
            // Syncing at call time rather than once in the constructor means a change to MaxStacks
            // takes effect on the next add or query.
            if (owner is Building_StorageServer sn) maxStacks = sn.MaxStacks;
        }

        public override bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            SyncMaxStacks();
            return base.TryAdd(item, canMergeWithExistingStacks);
        }

        public override int TryAdd(Thing item, int count, bool canMergeWithExistingStacks = true)
        {
            SyncMaxStacks();
            return base.TryAdd(item, count, canMergeWithExistingStacks);
        }

        public override int GetCountCanAccept(Thing item, bool canMergeWithExistingStacks = true)
        {
            SyncMaxStacks();
            return base.GetCountCanAccept(item, canMergeWithExistingStacks);
        }

        protected override void NotifyAdded(Thing item)
        {
            // The base call runs first, so the thing is already in the list when the server's
            // cache is invalidated.
            base.NotifyAdded(item);
            (owner as Building_StorageServer)?.InvalidateTotalCache();
        }

        protected override void NotifyRemoved(Thing item)
        {
            // Same order as NotifyAdded: the thing has left the list before the cache is cleared.
            base.NotifyRemoved(item);
            (owner as Building_StorageServer)?.InvalidateTotalCache();
        }
    }
}

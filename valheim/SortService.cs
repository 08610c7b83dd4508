using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// Moves the items of an Input chest into the Storage chests in its range whose tags match the
    /// item's tags. What matches no chest goes to a chest tagged with the overflow tag.
    /// </summary>
    internal static class SortService
    {
        internal class OverviewEntry
        {
            internal string Prefab;
            internal string Display;
            internal int Count;
            internal ICollection<ZDOID> Chests = new HashSet<ZDOID>();
        }

        /// <summary>A Storage chest in an Input chest's range.</summary>
        internal class Target
        {
            internal Container Container;
            internal List<string> Tags;
            internal float Distance;

            internal string Label()
            {
                string name = Localization.instance != null ? Localization.instance.Localize(Container.m_name) : Container.m_name;
                string tags = Tags.Count == 0 ? "no tags" : string.Join(", ", Tags.ToArray());
                return name + " (" + Distance.ToString("0") + " m): " + tags;
            }
        }

        /// <summary>An item's tags: the world-wide rule (null when it has none) and the defaults.</summary>
        internal class ItemTags
        {
            internal List<string> User;
            internal List<string> Defaults;

            internal List<string> Effective => User ?? Defaults;
        }

        internal static ItemTags ResolveTags(string prefab)
        {
            List<string> user;
            return new ItemTags
            {
                User = GlobalItemTags.TryGet(prefab, out user) ? user : null,
                Defaults = TagDatabase.GetDefaultTags(prefab).ToList(),
            };
        }

        /// <summary>The Storage chests within the Input chest's range, nearest first.</summary>
        internal static List<Target> FindTargets(Container input)
        {
            return StorageBetween(input, -1f, ChestConfig.GetRange(input));
        }

        /// <summary>Storage chests further than <paramref name="from"/> and at most <paramref name="to"/> metres away.</summary>
        internal static List<Target> StorageBetween(Container input, float from, float to)
        {
            List<Target> result = new List<Target>();
            Vector3 pos = input.transform.position;
            foreach (Container c in ContainerTracker.InRange(pos, to))
            {
                float distance = Vector3.Distance(pos, c.transform.position);
                if (c == input || distance <= from || ChestConfig.GetRole(c) != ChestRole.Storage)
                {
                    continue;
                }
                result.Add(new Target { Container = c, Tags = ChestConfig.GetTags(c), Distance = distance });
            }
            result.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            return result;
        }

        /// <summary>How many Input chests reach this chest.</summary>
        internal static int InputsCovering(Container storage)
        {
            Vector3 pos = storage.transform.position;
            return ContainerTracker.InRange(pos, ChestConfig.MaxRange).Count(c => c != storage
                && ChestConfig.GetRole(c) == ChestRole.Input
                && Vector3.Distance(pos, c.transform.position) <= ChestConfig.GetRange(c));
        }

        /// <summary>What the Storage chests in the Input chest's network hold, by item.</summary>
        internal static List<OverviewEntry> BuildOverview(Container input)
        {
            Dictionary<string, OverviewEntry> entries = new Dictionary<string, OverviewEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (Target target in FindTargets(input))
            {
                ZDOID id;
                Inventory inv = target.Container.GetInventory();
                if (inv == null || !ChestConfig.TryGetId(target.Container, out id))
                {
                    continue;
                }
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    string prefab = TagDatabase.PrefabName(item);
                    OverviewEntry entry;
                    if (!entries.TryGetValue(prefab, out entry))
                    {
                        entries[prefab] = entry = new OverviewEntry { Prefab = prefab, Display = TagDatabase.DisplayName(item) };
                    }
                    entry.Count += item.m_stack;
                    entry.Chests.Add(id);
                }
            }
            return entries.Values.ToList();
        }

        /// <summary>
        /// The chests an item goes to, in order: the matching chests nearest first, or else the
        /// overflow chests (then <paramref name="overflow"/> is set). A chest tag matches one of
        /// the item's tags or its prefab name.
        /// </summary>
        private static List<Target> ChestsFor(List<Target> targets, string prefab, out bool overflow)
        {
            HashSet<string> tags = TagDatabase.NewSet();
            tags.UnionWith(ResolveTags(prefab).Effective);
            tags.Add(prefab);
            List<Target> matching = targets.Where(t => t.Tags.Any(tags.Contains)).ToList();
            overflow = matching.Count == 0;
            if (!overflow)
            {
                return matching;
            }
            string overflowTag = Plugin.OverflowTag.Value;
            return targets.Where(t => t.Tags.Contains(overflowTag, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Where an item put into the Input chest would go.</summary>
        internal static string Preview(Container input, string prefab)
        {
            if (input == null || prefab == null)
            {
                return "";
            }
            bool overflow;
            List<Target> chests = ChestsFor(FindTargets(input), prefab, out overflow);
            if (chests.Count == 0)
            {
                return "No storage chest in range takes this item; it stays in the input chest.";
            }
            return (overflow ? "Matches no tags; goes to the overflow chest " : "Goes to ") + chests[0].Label();
        }

        /// <summary>
        /// Moves each item of the Input chest into its chests as far as they have room. Chests
        /// another player has open, or that can't be owned, are skipped. With preview set nothing
        /// moves. Returns the number of items moved (or that would move).
        /// </summary>
        internal static int SortInput(Container input, bool preview)
        {
            Inventory from = input != null ? input.GetInventory() : null;
            if (from == null || ChestConfig.GetRole(input) != ChestRole.Input || (!preview && !ChestConfig.EnsureOwner(input)))
            {
                return 0;
            }
            List<Target> targets = FindTargets(input);
            int moved = 0;
            foreach (ItemDrop.ItemData item in from.GetAllItems().ToList())
            {
                bool overflow;
                foreach (Target target in ChestsFor(targets, TagDatabase.PrefabName(item), out overflow))
                {
                    Inventory to = target.Container.GetInventory();
                    if (to == null || ChestConfig.IsInUseByOthers(target.Container) || (!preview && !ChestConfig.EnsureOwner(target.Container)))
                    {
                        continue;
                    }
                    int fits = item.m_stack;
                    while (fits > 0 && !to.CanAddItem(item, fits))
                    {
                        fits--;
                    }
                    if (fits == 0)
                    {
                        continue;
                    }
                    moved += fits;
                    if (preview)
                    {
                        break;
                    }
                    ItemDrop.ItemData part = item.Clone();
                    part.m_stack = fits;
                    to.AddItem(part);
                    from.RemoveItem(item, fits);
                    if (item.m_stack == 0)
                    {
                        break;
                    }
                }
            }
            if (moved > 0 && !preview)
            {
                Plugin.Log.LogInfo("Sorted " + moved + " item(s) out of the input chest");
            }
            return moved;
        }
    }
}

/*
 * Stores one chest's storage-network settings (role, tags, range and type lock) as values on the
 * chest's ZDO, keyed by stable hashes of fixed strings. It can also read and clear an older
 * per-chest item tag table. Every accessor goes through GetZDO, so a chest without a valid network
 * view reads as role None, no tags, the default range and unlocked. Each setter first calls
 * EnsureOwner and writes nothing if ownership was not obtained. Describe combines role, range,
 * tags and the lock flag into hover text.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// ZDO-backed config for one chest. ZDOs sync and persist automatically.
    /// All setters claim ZDO ownership first (only the owner's write sticks).
    /// </summary>
    internal static class ChestConfig
    {
        /// <summary>
        /// Values are found by the hash of these strings, so renaming a string leaves values
        /// already saved on existing chests under the old hash.
        /// </summary>
        private static readonly int RoleKey = "SN_Role".GetStableHashCode();
        private static readonly int TagsKey = "SN_Tags".GetStableHashCode();
        private static readonly int RangeKey = "SN_Range".GetStableHashCode();
        private static readonly int LockedKey = "SN_TypeLocked".GetStableHashCode();

        // Legacy: a "prefab=tags" table that used to be saved on each chest. It is kept global now - see GlobalItemTags.
        private static readonly int LegacyItemTagsKey = "SN_ItemTags".GetStableHashCode();

        /// <summary>
        /// In this class it is only read, by IsInUseByOthers, and only the value 1 counts as in
        /// use.
        /// </summary>
        internal static readonly int InUseKey = "InUse".GetStableHashCode(); // the game's own key

        /// <summary>
        /// Bounds for every stored and returned range. A stored value of 0 or less means no custom
        /// range.
        /// </summary>
        internal const float MinRange = 2f;
        internal const float MaxRange = 100f;

        /// <summary>
        /// Returns null for a null container or for a missing or invalid ZNetView, and callers
        /// treat that as a chest outside the network.
        /// </summary>
        internal static ZDO GetZDO(Container c)
        {
            if (c == null)
            {
                return null;
            }
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return null;
            }
            return view.GetZDO();
        }

        internal static bool TryGetId(Container c, out ZDOID id)
        {
            ZDO zdo = GetZDO(c);
            id = zdo != null ? zdo.m_uid : ZDOID.None;
            return zdo != null;
        }

        /// <summary>
        /// A chest qualifies only if it has a valid ZDO and is not a tombstone. Unless
        /// AllowMovingContainers is on, it also needs no Ship or Vagon among its parents.
        /// </summary>
        internal static bool IsEligible(Container c)
        {
            if (GetZDO(c) == null)
            {
                return false;
            }
            if (c.GetComponent<TombStone>() != null)
            {
                return false;
            }
            if (!Plugin.AllowMovingContainers.Value)
            {
                if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The result is the second IsOwner check, made after the claim, so a setter writes only
        /// when the view is owned at that point.
        /// </summary>
        internal static bool EnsureOwner(Container c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            return view.IsOwner();
        }

        internal static bool IsInUseByOthers(Container c)
        {
            ZDO zdo = GetZDO(c);
            return zdo != null && zdo.GetInt(InUseKey, 0) == 1;
        }

        internal static ChestRole GetRole(Container c)
        {
            ZDO zdo = GetZDO(c);
            if (zdo == null)
            {
                return ChestRole.None;
            }
            // Any stored number other than Input or Storage reads as None, so unexpected values do
            // not produce an undeclared enum value.
            switch (zdo.GetInt(RoleKey, 0))
            {
                case (int)ChestRole.Input:   return ChestRole.Input;
                case (int)ChestRole.Storage: return ChestRole.Storage;
                default:                     return ChestRole.None;
            }
        }

        internal static bool SetRole(Container c, ChestRole role)
        {
            // A type-locked chest refuses role changes. The lock is checked before ownership is
            // claimed, so a refused change does not take ownership.
            if (IsLocked(c) || !EnsureOwner(c))
            {
                return false;
            }
            // EnsureOwner has just confirmed a valid view, so GetZDO returns a ZDO here.
            GetZDO(c).Set(RoleKey, (int)role, false);
            return true;
        }

        internal static bool IsLocked(Container c)
        {
            ZDO zdo = GetZDO(c);
            return zdo != null && zdo.GetInt(LockedKey, 0) == 1;
        }

        internal static void SetLocked(Container c, bool locked)
        {
            if (!EnsureOwner(c))
            {
                return;
            }
            GetZDO(c).Set(LockedKey, locked ? 1 : 0, false);
        }

        /// <summary>
        /// The configured network range, clamped. For example, a config value of 250 gives 100 and
        /// 0.5 gives 2.
        /// </summary>
        internal static float DefaultRange => Mathf.Clamp(Plugin.NetworkRange.Value, MinRange, MaxRange);

        internal static bool HasCustomRange(Container c)
        {
            ZDO zdo = GetZDO(c);
            return zdo != null && zdo.GetFloat(RangeKey, 0f) > 0f;
        }

        internal static float GetRange(Container c)
        {
            ZDO zdo = GetZDO(c);
            float r = zdo != null ? zdo.GetFloat(RangeKey, 0f) : 0f;
            // Example: a stored 0 returns DefaultRange, a stored 0.5 returns 2 and a stored 150
            // returns 100.
            return r > 0f ? Mathf.Clamp(r, MinRange, MaxRange) : DefaultRange;
        }

        internal static void SetRange(Container c, float range)
        {
            if (!EnsureOwner(c))
            {
                return;
            }
            // Input of 0 or less stores 0, which clears the custom range so the chest follows
            // DefaultRange again. Positive input is clamped before it is stored.
            GetZDO(c).Set(RangeKey, range > 0f ? Mathf.Clamp(range, MinRange, MaxRange) : 0f);
        }

        internal static List<string> GetTags(Container c)
        {
            ZDO zdo = GetZDO(c);
            // All tags live in one string in TagDatabase's list format. Without a ZDO a new empty
            // list is returned.
            return zdo != null ? TagDatabase.ParseList(zdo.GetString(TagsKey, "")) : new List<string>();
        }

        internal static void SetTags(Container c, IEnumerable<string> tags)
        {
            if (!EnsureOwner(c))
            {
                return;
            }
            GetZDO(c).Set(TagsKey, TagDatabase.JoinList(tags));
        }

        /// <summary>
        /// The per-chest prefab=tags table from older versions. Empty lists are valid entries
        /// ("deliberately untagged" overrides). New versions keep all item tags in GlobalItemTags.
        /// </summary>
        internal static Dictionary<string, List<string>> GetLegacyItemTags(Container c)
        {
            // Prefab keys compare case-insensitively, so entries that differ only in case collapse
            // into one, and the later entry wins.
            Dictionary<string, List<string>> dict = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
            ZDO zdo = GetZDO(c);
            if (zdo == null)
            {
                return dict;
            }
            string raw = zdo.GetString(LegacyItemTagsKey, "");
            if (string.IsNullOrEmpty(raw))
            {
                return dict;
            }
            // Entries are separated by ';' and each has the form prefab=tag list. For example,
            // "Wood=fuel,build;bad;=x" yields only Wood, because "bad" has no '=' and "=x" starts
            // with it.
            string[] entries = raw.Split(';');
            foreach (string entry in entries)
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                // A prefab made only of spaces trims to empty and is skipped.
                string prefab = entry.Substring(0, eq).Trim();
                if (prefab.Length == 0)
                {
                    continue;
                }
                dict[prefab] = TagDatabase.ParseList(entry.Substring(eq + 1));
            }
            return dict;
        }

        internal static void ClearLegacyItemTags(Container c)
        {
            if (!EnsureOwner(c))
            {
                return;
            }
            // An empty string makes GetLegacyItemTags return an empty table, so MigrateLegacy does
            // nothing more for this chest.
            GetZDO(c).Set(LegacyItemTagsKey, "");
        }

        /// <summary>Short human-readable role text, e.g. for the hover prompt.</summary>
        internal static string Describe(Container c)
        {
            string text = DescribeRole(c);
            // A chest without a role returns null even when it is locked, so no lock suffix
            // appears on its own.
            if (text == null || !IsLocked(c))
            {
                return text;
            }
            return text + " (type locked)";
        }

        private static string DescribeRole(Container c)
        {
            ChestRole role = GetRole(c);
            switch (role)
            {
                case ChestRole.Input:
                    // The "0" format rounds to whole meters, so 12.6 shows as "13m".
                    return "Input chest (" + GetRange(c).ToString("0") + "m)";
                case ChestRole.Storage:
                    List<string> tags = GetTags(c);
                    return tags.Count == 0 ? "Storage (no tags)" : "Storage: " + string.Join(", ", tags.ToArray());
                default:
                    return null;
            }
        }
    }
}

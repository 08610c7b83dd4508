/*
 * Holds this client's flash state in two static sets: the ZDOIDs of chests to highlight and the
 * prefab names selected for them. Set replaces both sets and restarts the timeout clock, and Clear
 * empties both. Each frame, Update removes the chest currently open in the inventory and clears
 * everything on timeout or when there is no local player. Every 0.5 s it adds a FlashEffect to
 * tracked chests whose ID is flashing. Each FlashEffect polls IsFlashing and removes itself once
 * its ID is gone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// Per-client state: which storage chests currently receive a given item and should
    /// draw attention to themselves (FlashEffect), and which prefabs (the active
    /// category) are allowed to feed them. Selection is cleared when the last flashing
    /// chest gets opened or the timeout passes.
    /// </summary>
    internal class FlashManager : MonoBehaviour
    {
        private static readonly HashSet<ZDOID> Flashing = new HashSet<ZDOID>();
        // Compared case-insensitively: inventory items may report their prefab
        // name with different casing than the ZNetScene prefab they were made from.
        private static readonly HashSet<string> Selected =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Static, so the timeout counts from the last Set call no matter which instance runs
        /// Update.
        /// </summary>
        private static float _startTime;
        private float _nextAttach;

        internal static int FlashingCount => Flashing.Count;

        internal static bool IsSelected(string prefab)
        {
            return Selected.Contains(prefab);
        }

        internal static IEnumerable<string> SelectedPrefabs => Selected;

        internal static bool IsFlashing(ZDOID id)
        {
            return Flashing.Contains(id);
        }

        internal static bool IsFlashing(Container c)
        {
            ZDOID id;
            return ChestConfig.TryGetId(c, out id) && Flashing.Contains(id);
        }

        internal static void Set(IEnumerable<string> prefabs, IEnumerable<ZDOID> chests)
        {
            Selected.Clear();
            Flashing.Clear();
            if (prefabs != null)
            {
                Selected.UnionWith(prefabs);
            }
            if (chests != null)
            {
                Flashing.UnionWith(chests);
            }
            // A selection with no chests to flash is dropped, so such a call leaves both sets
            // empty.
            if (Flashing.Count == 0)
            {
                Selected.Clear();
            }
            _startTime = Time.time;
        }

        internal static void Clear()
        {
            Selected.Clear();
            Flashing.Clear();
        }

        private void Update()
        {
            if (Player.m_localPlayer == null)
            {
                if (Flashing.Count > 0)
                {
                    Clear();
                }
                return;
            }
            if (Flashing.Count == 0)
            {
                return;
            }

            if (InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                Container c = Patches.CurrentContainer(InventoryGui.instance);
                ZDOID id;
                // Remove runs only when the open chest has an ID. When that chest was the last one
                // flashing, the selection ends too.
                if (c != null && ChestConfig.TryGetId(c, out id) && Flashing.Remove(id) && Flashing.Count == 0)
                {
                    Selected.Clear();
                }
            }

            float timeout = Plugin.FlashTimeout.Value;
            // A timeout of 0 or less disables expiry.
            if (timeout > 0f && Time.time - _startTime > timeout)
            {
                Clear();
                return;
            }

            if (Time.time < _nextAttach)
            {
                return;
            }
            // Rescans all tracked containers at most twice a second.
            _nextAttach = Time.time + 0.5f;
            foreach (Container c in ContainerTracker.All())
            {
                ZDOID id;
                if (!ChestConfig.TryGetId(c, out id) || !Flashing.Contains(id))
                {
                    continue;
                }
                // A chest that already has an effect keeps it rather than getting a second one.
                if (c.GetComponent<FlashEffect>() == null)
                {
                    c.gameObject.AddComponent<FlashEffect>().Init(id);
                }
            }
        }
    }
}

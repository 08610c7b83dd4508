/*
 * Keeps a static set of live containers. Each tracker adds the Container on its own object in
 * Awake and removes it in OnDestroy. All returns every entry that is not null. InRange also
 * filters by distance and by ChestConfig.IsEligible. The set is static, so every tracker instance
 * writes to it and both queries read it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// Adds itself to a small static collection while a Container is alive, so the
    /// storage network can enumerate containers without FindObjectsOfType each time.
    /// </summary>
    internal class ContainerTracker : MonoBehaviour
    {
        private Container _container;
        /// <summary>
        /// Shared by all trackers. A container is added only if one is present on the object at
        /// Awake.
        /// </summary>
        private static readonly HashSet<Container> Tracked = new HashSet<Container>();

        private void Awake()
        {
            _container = GetComponent<Container>();
            if (_container != null)
            {
                Tracked.Add(_container);
            }
        }

        private void OnDestroy()
        {
            if (_container != null)
            {
                Tracked.Remove(_container);
            }
        }

        /// <summary>All currently tracked containers (destroyed entries are skipped).</summary>
        internal static List<Container> All()
        {
            List<Container> list = new List<Container>(Tracked.Count);
            foreach (Container c in Tracked)
            {
                // Unity's null check is also true for destroyed objects, so entries that have not
                // yet been removed are skipped.
                if (c != null)
                {
                    list.Add(c);
                }
            }
            return list;
        }

        internal static List<Container> InRange(Vector3 origin, float range)
        {
            List<Container> result = new List<Container>();
            // Comparing squared distances avoids a square root per container, and a chest exactly
            // at range is included. Example: a range of 10 compares against 100.
            float sq = range * range;
            foreach (Container c in Tracked)
            {
                if (c == null)
                {
                    continue;
                }
                if ((c.transform.position - origin).sqrMagnitude > sq)
                {
                    continue;
                }
                // Eligibility needs component lookups, so it runs after the cheaper distance test.
                if (!ChestConfig.IsEligible(c))
                {
                    continue;
                }
                result.Add(c);
            }
            return result;
        }
    }
}

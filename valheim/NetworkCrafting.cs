using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;

namespace StorageNetwork
{
    /// <summary>
    /// Counts the contents of nearby labelled chests as part of the player's inventory while a
    /// crafting station (or placing from the build menu) is in use, and spends items from the
    /// chests when the game consumes that inventory.
    /// </summary>
    internal static class NetworkCrafting
    {
        private static int _depth;
        private static Source _source;

        /// <summary>Which activity established the network for the current scope.</summary>
        private enum Source { Station, PlayerPosition }

        internal static bool Active { get { return _depth > 0; } }

        /// <summary>
        /// Patched by hand instead of with Harmony attributes so that only methods declared on
        /// the given types are patched, and overloads are picked by their parameters. The
        /// finalizer closes the scope the prefix opens.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            HarmonyMethod exit = new HarmonyMethod(typeof(NetworkCrafting), nameof(ExitFinalizer));

            int craftPatches = 0;
            HarmonyMethod enterRecipe = new HarmonyMethod(typeof(NetworkCrafting), nameof(EnterRecipePrefix));
            foreach (MethodInfo m in Methods(typeof(Player), "HaveRequirementItems", "HaveRequirements").Where(FirstParamIsRecipe))
            {
                craftPatches += TryPatch(harmony, m, enterRecipe, finalizer: exit);
            }

            HarmonyMethod enterPiece = new HarmonyMethod(typeof(NetworkCrafting), nameof(EnterPiecePrefix));
            foreach (MethodInfo m in Methods(typeof(Player), "HaveRequirements").Where(FirstParamIsPiece))
            {
                craftPatches += TryPatch(harmony, m, enterPiece, finalizer: exit);
            }

            HarmonyMethod enterAuto = new HarmonyMethod(typeof(NetworkCrafting), nameof(EnterAutoPrefix));
            foreach (MethodInfo m in Methods(typeof(Player), "ConsumeResources")
                .Concat(Methods(typeof(InventoryGui), "SetupRequirement")))
            {
                craftPatches += TryPatch(harmony, m, enterAuto, finalizer: exit);
            }

            // The per-material counts shown for each requirement.
            HarmonyMethod setupPostfix = new HarmonyMethod(typeof(NetworkCrafting), nameof(SetupRequirementPostfix));
            foreach (MethodInfo m in Methods(typeof(InventoryGui), "SetupRequirement"))
            {
                TryPatch(harmony, m, postfix: setupPostfix);
            }

            int countPatches = 0;
            HarmonyMethod countItems = new HarmonyMethod(typeof(NetworkCrafting), nameof(CountItemsPostfix));
            foreach (MethodInfo m in Methods(typeof(Inventory), "CountItems").Where(FirstParamIsString))
            {
                countPatches += TryPatch(harmony, m, postfix: countItems);
            }

            int removePatches = 0;
            HarmonyMethod removeItem = new HarmonyMethod(typeof(NetworkCrafting), nameof(RemoveItemPrefix));
            foreach (MethodInfo m in Methods(typeof(Inventory), "RemoveItem").Where(m =>
                FirstParamIsString(m) && SecondParamIsInt(m)))
            {
                removePatches += TryPatch(harmony, m, prefix: removeItem);
            }

            // A zero in any group means that part of the feature can't work, since counting
            // without removing, or the reverse, would let crafting show or spend items wrongly.
            if (craftPatches == 0 || countPatches == 0 || removePatches == 0)
            {
                Plugin.Log.LogWarning(string.Format(
                    "Crafting from the network may not work: patched {0} crafting, {1} counting and {2} removing methods.",
                    craftPatches, countPatches, removePatches));
            }
            else
            {
                Plugin.Log.LogInfo(string.Format(
                    "Crafting from the network enabled ({0}/{1}/{2} methods patched)",
                    craftPatches, countPatches, removePatches));
            }
        }

        private static IEnumerable<MethodInfo> Methods(Type type, params string[] names)
        {
            // Abstract methods have no body that Harmony can patch.
            return AccessTools.GetDeclaredMethods(type)
                .Where(m => names.Contains(m.Name) && !m.IsAbstract);
        }

        private static bool FirstParamIsRecipe(MethodInfo m)
        {
            ParameterInfo[] p = m.GetParameters();
            return p.Length >= 1 && p[0].ParameterType == typeof(Recipe);
        }

        private static bool FirstParamIsPiece(MethodInfo m)
        {
            ParameterInfo[] p = m.GetParameters();
            return p.Length >= 1 && p[0].ParameterType == typeof(Piece);
        }

        private static bool FirstParamIsString(MethodInfo m)
        {
            ParameterInfo[] p = m.GetParameters();
            return p.Length >= 1 && p[0].ParameterType == typeof(string);
        }

        private static bool SecondParamIsInt(MethodInfo m)
        {
            ParameterInfo[] p = m.GetParameters();
            return p.Length >= 2 && p[1].ParameterType == typeof(int);
        }

        private static int TryPatch(Harmony harmony, MethodInfo m,
            HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod finalizer = null)
        {
            try
            {
                harmony.Patch(m, prefix: prefix, postfix: postfix, finalizer: finalizer);
                return 1;
            }
            catch (Exception e)
            {
                // One failed patch is logged and counted as zero so the others still get applied.
                Plugin.Log.LogWarning("Could not patch " + m.DeclaringType?.Name + "." + m.Name + ": " + e.Message);
                return 0;
            }
        }

        // __state tells the finalizer whether this call opened or deepened a scope.
        private static void EnterRecipePrefix(out bool __state)
        {
            __state = Enter(Source.Station);
        }

        // Building draws its materials from the area around the player rather than from any
        // particular station.
        private static void EnterPiecePrefix(out bool __state)
        {
            __state = Enter(Source.PlayerPosition);
        }

        // With the inventory window visible the call is treated as coming from a station,
        // otherwise from the player's position.
        private static void EnterAutoPrefix(out bool __state)
        {
            // Both the inventory instance and its visibility are checked, since the instance is
            // missing before the window has been created.
            bool fromStation = InventoryGui.instance != null && InventoryGui.IsVisible();
            __state = Enter(fromStation ? Source.Station : Source.PlayerPosition);
        }

        private static bool Enter(Source source)
        {
            // Calls made while a scope is open, such as a requirement check calling another
            // patched method, keep the outer source and only raise the depth.
            if (_depth > 0)
            {
                // Nested calls stay in the scope that is already open.
                _depth++;
                return true;
            }

            bool wanted = source == Source.Station
                ? Plugin.CraftFromNetwork.Value
                : Plugin.BuildFromNetwork.Value;
            // No scope is opened when the option is off or no chest is in reach, so counting and
            // removing behave exactly as without the mod.
            if (!wanted || ChestsFor(source).Count == 0)
            {
                return false;
            }

            _source = source;
            _depth = 1;
            return true;
        }

        private static Exception ExitFinalizer(bool __state, Exception __exception)
        {
            // Only a call whose prefix returned true took part in the depth count, so only that
            // call may lower it. Without this check an outer call that found no chests would bring
            // down a scope it never opened.
            if (__state && _depth > 0)
            {
                _depth--;
            }
            // The exception is passed back unchanged; the finalizer exists so the depth is
            // restored even when the patched method throws.
            return __exception;
        }

        /// <summary>
        /// Nearby Input containers (and containers they feed), nearest first.
        /// From a crafting station the position it is built at is used, not the player's.
        /// </summary>
        internal static List<Container> NetworkChests()
        {
            return ChestsFor(_source);
        }

        // One lookup per source per frame: while the recipe list is being filled every
        // requirement of every recipe asks, and the sources don't change within a frame.
        // The counts are cached alongside and cleared whenever the lookup is redone.
        private static int _cacheFrame = -1;
        private static Source _cacheSource;
        private static CraftingStation _cacheStation;
        private static List<Container> _cacheChests = new List<Container>();
        private static readonly Dictionary<string, int> CountCache = new Dictionary<string, int>();

        private static List<Container> ChestsFor(Source source)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return new List<Container>();
            }

            CraftingStation station = source == Source.Station ? player.GetCurrentCraftingStation() : null;

            // The station is part of the key because walking between stations within one frame
            // would otherwise reuse the first station's chests.
            if (Time.frameCount == _cacheFrame && source == _cacheSource && station == _cacheStation)
            {
                return _cacheChests;
            }

            _cacheFrame = Time.frameCount;
            _cacheSource = source;
            _cacheStation = station;
            // Counts belong to one chest list, so they are dropped whenever the list is rebuilt; a
            // count from another source or frame must never be served.
            CountCache.Clear();

            if (source == Source.Station)
            {
                _cacheChests = station == null
                    ? new List<Container>()
                    : ChestsFor(station.transform.position);
            }
            else
            {
                _cacheChests = ChestsFor(player.transform.position);
            }

            return _cacheChests;
        }

        internal static List<Container> ChestsFor(Vector3 pos)
        {
            List<Container> result = new List<Container>();
            HashSet<Container> seen = new HashSet<Container>();
            // MaxRange is the outer search radius; each chest's own configured range then decides
            // whether it reaches this position.
            foreach (Container source in ContainerTracker.InRange(pos, ChestConfig.MaxRange))
            {
                if (ChestConfig.GetRole(source) != ChestRole.Input)
                {
                    continue;
                }

                if (Vector3.Distance(pos, source.transform.position) > ChestConfig.GetRange(source))
                {
                    continue;
                }

                if (seen.Add(source))
                {
                    result.Add(source);
                }

                // Chests fed by an Input chest join the network even when they are beyond the
                // range themselves, and the set keeps a chest that is reached twice from appearing
                // twice.
                foreach (SortService.Target target in SortService.FindTargets(source))
                {
                    if (seen.Add(target.Container))
                    {
                        result.Add(target.Container);
                    }
                }
            }

            // Ordered nearest first by squared distance, which gives the same order as true
            // distance without the square root.
            result.Sort((a, b) =>
            {
                Vector3 delta = a.transform.position - pos;
                float da = delta.sqrMagnitude;
                return da.CompareTo((b.transform.position - pos).sqrMagnitude);
            });
            return result;
        }

        /// <summary>Whether any network chests are within reach of this station.</summary>
        internal static bool InNetwork(CraftingStation station)
        {
            return station != null && ChestsFor(station.transform.position).Count > 0;
        }

        private static bool IsPlayerInventory(Inventory inv)
        {
            Player player = Player.m_localPlayer;
            return player != null && inv == player.GetInventory();
        }

        private static bool Matches(ItemDrop.ItemData item, string name, int quality)
        {
            // A quality below zero matches any quality.
            return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);
        }

        private static int CountIn(Inventory inv, string name, int quality)
        {
            if (inv == null)
            {
                return 0;
            }

            int total = 0;
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                if (!Matches(items[i], name, quality))
                {
                    continue;
                }

                total += items[i].m_stack;
            }
            return total;
        }

        /// <summary>How many matching items the network's chests hold, cached per item and quality.</summary>
        internal static int NetworkCount(string name, int quality)
        {
            List<Container> chests = NetworkChests();
            // Items with the same name but different quality are cached apart; -1 is a key of its
            // own for "any quality".
            string key = name + "#" + quality;
            int cached;
            if (CountCache.TryGetValue(key, out cached))
            {
                return cached;
            }

            int total = 0;
            foreach (Container chest in chests)
            {
                // Chests another player has open are skipped here as TakeFromNetwork skips them,
                // so a craft is never allowed on items it then can't take.
                if (ChestConfig.IsInUseByOthers(chest)) continue;
                total += CountIn(chest.GetInventory(), name, quality);
            }
            CountCache[key] = total;
            return total;
        }

        /// <summary>
        /// Rewrites the requirement's amount text as "needed / have", where "have" counts the
        /// player's inventory and the network together. The number text is looked up by name
        /// first and otherwise found as the first child text holding a number.
        /// </summary>
        private static void SetupRequirementPostfix(object[] __args)
        {
            if (!Active || !Plugin.ShowNetworkAmounts.Value)
            {
                return;
            }

            Transform element = null;
            Piece.Requirement requirement = null;
            // Arguments are matched by type rather than position so differently ordered overloads
            // are all handled; the first of each type wins.
            foreach (object arg in __args)
            {
                Transform t = arg as Transform;
                if (t != null && element == null)
                {
                    element = t;
                    continue;
                }
                Piece.Requirement r = arg as Piece.Requirement;
                if (r != null && requirement == null)
                {
                    requirement = r;
                }
            }

            if (element == null || requirement == null || requirement.m_resItem == null)
            {
                return;
            }

            TMP_Text amountText = FindAmountText(element);
            if (amountText == null)
            {
                return;
            }

            string clean = StripTags(amountText.text).Trim();
            int needed;
            // Text that isn't a plain number after removing tags is left alone, which also skips
            // text this postfix already rewrote.
            if (!int.TryParse(clean, out needed))
            {
                return;
            }

            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            Player player = Player.m_localPlayer;
            // The quality is -1 so that every quality counts, matching a requirement that names
            // only the item.
            int have = (player != null ? CountIn(player.GetInventory(), name, -1) : 0) + NetworkCount(name, -1);

            // The longer text must not wrap or be cut off inside the fixed-size requirement slot.
            amountText.textWrappingMode = TextWrappingModes.NoWrap;
            amountText.overflowMode = TextOverflowModes.Overflow;
            // The have count is rendered smaller. With 5 needed and 3 carried plus 9 in chests
            // this reads "5 / 12".
            amountText.text = string.Format("{0}<size=80%> / {1}</size>", needed, have);
        }

        private static TMP_Text FindAmountText(Transform root)
        {
            Transform named = root.Find("res_amount");
            if (named != null)
            {
                TMP_Text text = named.GetComponent<TMP_Text>();
                if (text != null)
                {
                    return text;
                }
            }

            // Inactive children are included. The first child whose text parses as a number is
            // taken, which may be a different label if the layout changes.
            TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                int value;
                if (int.TryParse(StripTags(texts[i].text).Trim(), out value))
                {
                    return texts[i];
                }
            }
            return null;
        }

        private static string StripTags(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0)
            {
                return text ?? "";
            }

            StringBuilder sb = new StringBuilder(text.Length);
            bool inTag = false;
            foreach (char c in text)
            {
                // Everything from '<' to the next '>' is dropped; a '>' with no '<' before it is
                // dropped too.
                if (c == '<')
                {
                    inTag = true;
                    continue;
                }
                if (c == '>')
                {
                    inTag = false;
                    continue;
                }
                if (!inTag)
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>CountItems now sees the network's items as well as the player's.</summary>
        private static void CountItemsPostfix(Inventory __instance, object[] __args, ref int __result)
        {
            // Only the local player's inventory is widened; chest inventories and other players'
            // are counted as usual.
            if (!Active || !IsPlayerInventory(__instance))
            {
                return;
            }

            string name = __args[0] as string;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            int quality = -1;
            // Without a second int argument every quality is counted.
            if (__args.Length > 1 && __args[1] is int)
            {
                quality = (int)__args[1];
            }

            __result += NetworkCount(name, quality);
        }

        /// <summary>
        /// When the player's inventory holds less than the game is about to remove, the
        /// shortfall is taken from the network and the game removes only what the inventory holds.
        /// </summary>
        private static void RemoveItemPrefix(Inventory __instance, object[] __args)
        {
            if (!Active || !IsPlayerInventory(__instance))
            {
                return;
            }

            string name = __args[0] as string;
            if (string.IsNullOrEmpty(name) || !(__args[1] is int))
            {
                return;
            }
            int amount = (int)__args[1];
            if (amount <= 0)
            {
                return;
            }

            int quality = -1;
            if (__args.Length > 2 && __args[2] is int)
            {
                quality = (int)__args[2];
            }

            // The inventory is counted directly rather than through CountItems, which inside a
            // scope would add the network and hide the shortfall.
            int inInventory = CountIn(__instance, name, quality);
            if (inInventory >= amount)
            {
                return;
            }

            // The game then removes only what the inventory holds, and the shortfall is drawn from
            // the chests below. Changing the argument in place relies on Harmony passing the
            // original's argument array, so the new amount reaches the original call.
            __args[1] = inInventory;
            int missing = TakeFromNetwork(name, quality, amount - inInventory);
            if (missing > 0)
            {
                Plugin.Log.LogWarning(string.Format(
                    "Crafting took {0} of {1} missing '{2}' from the network; {3} could not be found.",
                    amount - inInventory - missing, amount - inInventory, name, missing));
            }
        }

        /// <summary>Draws the amount needed from the network, nearest chests first.</summary>
        private static int TakeFromNetwork(string name, int quality, int amount)
        {
            var chests = NetworkChests();
            for (int i = 0; i < chests.Count && amount > 0; i++)
            {
                Inventory inv = chests[i].GetInventory();
                if (inv == null || CountIn(inv, name, quality) == 0)
                {
                    continue;
                }

                // Chests another player has open, or that can't be owned, are skipped.
                if (ChestConfig.IsInUseByOthers(chests[i]) || !ChestConfig.EnsureOwner(chests[i]))
                {
                    continue;
                }

                // The matches are copied into a list first because RemoveItem changes the
                // inventory while it is being walked.
                var items = inv.GetAllItems().Where(it => Matches(it, name, quality)).ToList();
                for (int j = 0; j < items.Count && amount > 0; j++)
                {
                    // Never more than a stack holds, so a stack of 7 with 10 still needed gives 7
                    // and leaves 3 for the next stack or chest.
                    int take = Math.Min(amount, items[j].m_stack);
                    inv.RemoveItem(items[j], take);
                    amount -= take;
                }
            }
            // Counts are stale once items leave a chest; clearing here keeps a later CountItems in
            // the same frame from reporting items already spent.
            CountCache.Clear();
            return amount;
        }
    }
}

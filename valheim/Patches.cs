using HarmonyLib;

namespace StorageNetwork
{
    /// <summary>
    /// The attribute patches that join the plugin to the game: chests are tracked, an Input chest is
    /// sorted when it closes, the hotkeys wait while the panel is typed into, and the hover text
    /// names the chest's role.
    /// </summary>
    internal static class Patches
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainerRef =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>The container open in the inventory, or null.</summary>
        internal static Container CurrentContainer(InventoryGui gui)
        {
            return gui != null ? CurrentContainerRef(gui) : null;
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        private static class ContainerAwake
        {
            private static void Postfix(Container __instance)
            {
                if (__instance.GetComponent<ContainerTracker>() == null)
                {
                    __instance.gameObject.AddComponent<ContainerTracker>();
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
        private static class CloseContainer
        {
            // A prefix, since the game forgets the container once it is closed. SortInput leaves
            // any chest that is not an Input chest alone.
            private static void Prefix(InventoryGui __instance)
            {
                SortService.SortInput(CurrentContainer(__instance), preview: false);
            }
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
        private static class BlockHotkeys
        {
            private static bool Prefix(ref bool __result)
            {
                if (!NetworkPanel.IsTyping)
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        private static class HoverText
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                string text = ChestConfig.Describe(__instance);
                if (text != null)
                {
                    __result += "\n" + text;
                }
            }
        }
    }
}

/*
 * The terminal's storage settings window: a priority button that opens a menu of storage
 * priorities, one checkbox per top-level item category that allows or disallows all of its defs
 * in the terminal's filter, and the allowAnimals toggle that CanPawnUseTerminal reads.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace StorageNetwork
{
    /// <summary>
    /// A window for one storage terminal that edits its StorageSettings and its allowAnimals field;
    /// each control reads the current values every frame and writes changes straight back, with no
    /// apply step.
    /// </summary>
    public class Window_TerminalSettings : Window
    {
        private const float RowHeight = 28f;

        private readonly Building_StorageTerminal terminal;

        public Window_TerminalSettings(Building_StorageTerminal terminal)
        {
            this.terminal = terminal;
            doCloseX = true;
            draggable = true;
            // With no pause and no input absorbed around it, the game keeps running and the map
            // keeps taking clicks while the window is open.
            forcePause = false;
            absorbInputAroundWindow = false;
        }

        public override Vector2 InitialSize => new Vector2(360f, 480f);

        public override void DoWindowContents(Rect inRect)
        {
            StorageSettings settings = terminal.GetStoreSettings();
            float y = inRect.y;
            using (new TextBlock(GameFont.Medium))
                Widgets.Label(new Rect(inRect.x, y, inRect.width, 32f), "StorageNetwork_TerminalSettings".Translate());
            y += 36f;
            // A terminal without settings shows only the title.
            if (settings == null) return;

            if (Widgets.ButtonText(new Rect(inRect.x, y, inRect.width, RowHeight),
                    "StorageNetwork_SettingsPriority".Translate(settings.Priority.ToString())))
            {
                var options = new List<FloatMenuOption>();
                foreach (StoragePriority p in System.Enum.GetValues(typeof(StoragePriority)))
                {
                    // Unstored is left out, so the menu can't give the terminal that priority;
                    // each option sets Priority through its setter only when it is picked.
                    if (p == StoragePriority.Unstored) continue;
                    StoragePriority captured = p;
                    options.Add(new FloatMenuOption(p.ToString(), () => settings.Priority = captured));
                }
                Find.WindowStack.Add(new FloatMenu(options));
            }
            y += RowHeight + 8f;

            // Read into a local every frame; the checkbox flips it on a click and the value is
            // written back each time.
            bool allowAnimals = terminal.allowAnimals;
            Widgets.CheckboxLabeled(new Rect(inRect.x, y, inRect.width, RowHeight), "StorageNetwork_SettingsAllowAnimals".Translate(), ref allowAnimals);
            terminal.allowAnimals = allowAnimals;
            y += RowHeight + 8f;

            Widgets.Label(new Rect(inRect.x, y, inRect.width, RowHeight), "StorageNetwork_SettingsCategories".Translate());
            y += RowHeight;
            // A category shows as allowed when every def under it is allowed; toggling it sets all
            // of them at once.
            foreach (ThingCategoryDef cat in DefDatabase<ThingCategoryDef>.AllDefs.Where(c => c.parent != null && c.parent.parent == null))
            {
                // Listed once because it is used twice below; parent.parent == null keeps the
                // direct children of a category that has no parent, and a category with no defs
                // gets no row.
                List<ThingDef> defs = cat.DescendantThingDefs.ToList();
                if (defs.Count == 0) continue;
                // With three defs of which two are allowed, the box shows unchecked; a click
                // checks it and SetAllow allows all three.
                bool allowed = defs.All(d => settings.filter.Allows(d));
                bool now = allowed;
                Widgets.CheckboxLabeled(new Rect(inRect.x, y, inRect.width, RowHeight), cat.LabelCap, ref now);
                // Writing and notifying only on a change keeps this from firing every frame.
                if (now != allowed)
                {
                    settings.filter.SetAllow(cat, now);
                    settings.owner?.Notify_SettingsChanged();
                }
                y += RowHeight;
            }
        }
    }
}

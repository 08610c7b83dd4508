/*
 * Checks the tag, range and target rules through the game host. Each test starts the game from the
 * shared config folder, drives it with text commands, and reads results back through SortService,
 * ChestConfig and GlobalItemTags. Tests that change a world rule or a config entry set it back at
 * the end, mostly in a finally block, because the other tests share the same world and config
 * file.
 */
using System.Linq;
using Xunit;

namespace StorageNetwork.Tests
{
    /// <summary>The rules the sort and the panel rest on: tag lists, tag resolution, ranges and target choice.</summary>
    public class RuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts the game again from the
        /// same folder.
        /// </summary>
        public RuleTests() { Program.Start(StartupTests.ConfigPath); }

        [Fact]
        public void TagListsAreSanitisedDeduplicatedAndJoined()
        {
            // Sanitize drops the space, comma, pipe and newline, so " a,b|c\n" comes back as
            // "abc".
            Assert.Equal("abc", TagDatabase.Sanitize(" a,b|c\n"));
            // ParseList splits on commas and semicolons, trims each piece, skips empty ones and
            // keeps only the first of names that differ by case, so "Wood, wood ,,Fuel;" gives
            // Wood then Fuel.
            Assert.Equal(new[] { "Wood", "Fuel" }, TagDatabase.ParseList("Wood, wood ,,Fuel;"));
            // JoinList likewise skips blank and case-duplicate names and joins the rest with a
            // bare comma.
            Assert.Equal("Wood,Fuel", TagDatabase.JoinList(new[] { "Wood", "WOOD", " ", "Fuel" }));
        }

        [Fact]
        public void AUserRuleReplacesTheDefaultTagsAndAnEmptyRuleUntagsTheItem()
        {
            Assert.Contains("Material", SortService.ResolveTags("Wood").Defaults);
            GlobalItemTags.Set("Wood", TagDatabase.ParseList("Special"));
            Program.Run("frames 2");
            var tags = SortService.ResolveTags("Wood");
            Assert.Equal(new[] { "Special" }, tags.User);
            // An empty list is still a rule. User comes back empty rather than null, and Effective
            // takes User over Defaults, so Wood then sorts with no tags at all.
            GlobalItemTags.Set("Wood", new System.Collections.Generic.List<string>());
            Program.Run("frames 2");
            Assert.Empty(SortService.ResolveTags("Wood").User);
            // Null removes the rule, so Wood falls back to its default tags for the later tests.
            GlobalItemTags.Set("Wood", null);
        }

        [Fact]
        public void TheWorldTagsFileIsReadBackWhenTheWorldLoadsAgain()
        {
            GlobalItemTags.Set("Flint", TagDatabase.ParseList("Tools"));
            Program.Run("frames 2");
            // Rules are kept per world in a prefab=tags text file. The test edits the line on
            // disk, so the new value can only arrive by reading the file again.
            string file = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "StorageNetwork", "worlds", "Midgard.itemtags.txt");
            System.IO.File.WriteAllText(file, System.IO.File.ReadAllText(file).Replace("Flint=Tools", "Flint=Knapped"));
            // Starting the game again loads the world anew, and the edited Knapped rule must
            // replace the Tools rule set earlier.
            Program.Start(StartupTests.ConfigPath);
            Program.Run("frames 2");
            Assert.Equal(new[] { "Knapped" }, SortService.ResolveTags("Flint").User);
            GlobalItemTags.Set("Flint", null);
        }

        [Fact]
        public void CraftingAndBuildingFromTheNetworkFollowTheirConfigEntries()
        {
            // Chests a and b become Storage and c the Input chest, so craft and build have a
            // network to draw from.
            foreach (string name in new[] { "a", "b" }) ChestConfig.SetRole(Program.chests[name], ChestRole.Storage);
            ChestConfig.SetRole(Program.chests["c"], ChestRole.Input);
            try
            {
                Program.Run("config CraftFromNetwork false");
                Program.Run("craft Recipe_Club");
                // With CraftFromNetwork off, crafting the club takes nothing from chest a, which
                // keeps all 30 wood.
                Assert.Equal(30, Program.chests["a"].GetInventory().CountItems("$item_wood"));
                Program.Run("config BuildFromNetwork false");
                Program.Run("build fire_pit");
                // With BuildFromNetwork off, building the fire pit leaves chest b's 20 stone
                // untouched. Once it is on, the same build takes 5, leaving 15.
                Assert.Equal(20, Program.chests["b"].GetInventory().CountItems("$item_stone"));
                Program.Run("config BuildFromNetwork true");
                Program.Run("build fire_pit");
                Assert.Equal(15, Program.chests["b"].GetInventory().CountItems("$item_stone"));
                // With ShowNetworkAmounts off, the captured requirement line must end right after
                // "Wood: 6".
                Program.Run("config ShowNetworkAmounts false");
                var shown = new System.IO.StringWriter();
                System.IO.TextWriter previous = System.Console.Out;
                System.Console.SetOut(shown);
                try { Program.Run("requirements Recipe_Club"); }
                finally { System.Console.SetOut(previous); }
                Assert.Contains("Wood: 6" + System.Environment.NewLine, shown.ToString());
            }
            finally
            {
                // The finally block restores the defaults the plugin binds, which are true for all
                // three entries.
                Program.Run("config CraftFromNetwork true");
                Program.Run("config BuildFromNetwork true");
                Program.Run("config ShowNetworkAmounts true");
            }
        }

        [Fact]
        public void RangesAreClampedAndZeroMeansTheDefault()
        {
            var c = Program.chests["c"];
            // Ranges are clamped to 2 to 100 metres: 150 reads back as 100, and 0.5 reads back as
            // 2.
            ChestConfig.SetRange(c, 150f);
            Assert.Equal(100f, ChestConfig.GetRange(c));
            ChestConfig.SetRange(c, 0.5f);
            Assert.Equal(2f, ChestConfig.GetRange(c));
            // Zero is not clamped up to 2. It clears the custom range, and the chest then reports
            // the 20 m default.
            ChestConfig.SetRange(c, 0f);
            Assert.False(ChestConfig.HasCustomRange(c));
            Assert.Equal(20f, ChestConfig.GetRange(c));
        }

        [Fact]
        public void TargetsAreStorageChestsInRangeNearestFirstSkippingOnesInUse()
        {
            foreach (string name in new[] { "a", "b", "far" }) ChestConfig.SetRole(Program.chests[name], ChestRole.Storage);
            ChestConfig.SetRole(Program.chests["c"], ChestRole.Input);
            // Only a and b come back. b is first because StorageBetween sorts by distance, and far
            // lies beyond c's range.
            var targets = SortService.FindTargets(Program.chests["c"]).Select(t => t.Container).ToList();
            Assert.Equal(new[] { Program.chests["b"], Program.chests["a"] }, targets);

            // Tagging a with Stone makes it the stone's match. The inuse command then marks it as
            // open, and SortInput skips chests that IsInUseByOthers reports, so a keeps its one
            // item and the stone stays in c.
            ChestConfig.SetTags(Program.chests["a"], new[] { "Stone" });
            Program.Run("inuse a on");
            Program.chests["c"].GetInventory().AddItem(Program.chests["b"].GetInventory().GetAllItems()
                .First(i => i.m_dropPrefab.name == "Stone").Clone());
            SortService.SortInput(Program.chests["c"], false);
            Assert.Single(Program.chests["a"].GetInventory().GetAllItems());
            Assert.Single(Program.chests["c"].GetInventory().GetAllItems());

            // A tombstone never joins; a chest on a cart joins only while moving containers are allowed.
            foreach (string name in new[] { "cart", "tomb" }) ChestConfig.SetRole(Program.chests[name], ChestRole.Storage);
            // Both chests are now Storage chests, yet neither becomes a target while
            // AllowMovingContainers is off.
            Assert.DoesNotContain(SortService.FindTargets(Program.chests["c"]), t => t.Container == Program.chests["cart"] || t.Container == Program.chests["tomb"]);
            Program.Run("config AllowMovingContainers true");
            try
            {
                var joined = SortService.FindTargets(Program.chests["c"]).Select(t => t.Container).ToList();
                Assert.Contains(Program.chests["cart"], joined);
                Assert.DoesNotContain(Program.chests["tomb"], joined);
            }
            finally { Program.Run("config AllowMovingContainers false"); }
        }

        /// <summary>
        /// Default tags describe where an item drops and in which biome, such as MeadowsMobDrop for
        /// Resin. Flint must not get the plain MobDrop tag.
        /// </summary>
        [Fact]
        public void DefaultTagsNameWhereTheWorldDropsEachItemAndItsBiome()
        {
            Assert.Contains("MeadowsMobDrop", SortService.ResolveTags("Resin").Defaults);
            Assert.Contains("Mined", SortService.ResolveTags("Stone").Defaults);
            Assert.Contains("TreeDrop", SortService.ResolveTags("Wood").Defaults);
            Assert.Contains("Harvest", SortService.ResolveTags("Raspberry").Defaults);
            Assert.DoesNotContain("MobDrop", SortService.ResolveTags("Flint").Defaults);
        }

        [Fact]
        public void AnOldChestTagTableMovesIntoTheWorldTableWithoutOverwritingARule()
        {
            // A world rule for Stone exists before chest b is given an old table that also names
            // Stone.
            GlobalItemTags.Set("Stone", TagDatabase.ParseList("Kept"));
            Program.Run("frames 2");
            Program.Run("legacy b Wood=Fuel;Stone=Mined");
            // Opening and closing b moves the old table. Wood=Fuel becomes a world rule, Stone
            // keeps its existing Kept rule, and b's old table is left empty.
            Program.Run("open b");
            Program.Run("close");
            try
            {
                Assert.Equal(new[] { "Fuel" }, SortService.ResolveTags("Wood").User);
                Assert.Equal(new[] { "Kept" }, SortService.ResolveTags("Stone").User);
                Assert.Empty(ChestConfig.GetLegacyItemTags(Program.chests["b"]));
            }
            finally { GlobalItemTags.Set("Wood", null); GlobalItemTags.Set("Stone", null); }
        }

        [Fact]
        public void ThePanelBackdropIsTheConfiguredSpriteElseTheInventorysOwn()
        {
            // Sets the sprite, then picks out the panel backdrop line, skipping lines that list
            // candidates.
            string Backdrop(string sprite)
            {
                Program.Run("config BackdropSprite " + sprite);
                return JobTests.Shown("reload", "open a").Split('\n').First(l => l.Contains("Panel backdrop: ") && !l.Contains("candidate"));
            }
            try
            {
                Assert.Contains("using sprite 'woodpanel_trophys' from the config", Backdrop("woodpanel_trophys"));
                Assert.Contains("sprite 'nothing' from the config was not found", Backdrop("nothing"));
                // A blank sprite name falls back to copying the inventory's own Bkg image.
                Assert.Contains("copied 'Bkg' (sprite 'woodpanel_playerinventory')", Backdrop(""));
            }
            finally { Program.Run("config BackdropSprite "); }
        }
    }
}
